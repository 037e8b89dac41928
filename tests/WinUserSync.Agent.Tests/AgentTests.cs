/*
 * These tests build the agent's services as the application would, but with one FakeHandler in
 * place of the network, so every request is recorded and given a scripted answer. The worker test
 * checks four things: the worker retries a rejected heartbeat, pulls a task, and reports its
 * failure, and every request carries a valid v1 signature. The client test checks how a rejected
 * request and a null body are surfaced. The executor test checks that a second task for the same
 * user changes only the fields it sets.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace WinUserSync.Agent.Tests
{
    public sealed class AgentTests
    {
        private const string NodeKey = "node-test";
        private const string NodeSecret = "secret-test";
        /// <summary>
        /// This is a success envelope with empty data, the same shape the stub server sends for
        /// heartbeat and report.
        /// </summary>
        private const string EmptyAnswer = """{"ok":true,"message":"","data":{}}""";

        [Theory]
        [InlineData("""{"id":7,"account_type":"ad","payload":{"username":"bob"}}""", "Unsupported account_type: ad")]
        [InlineData("""{"id":7}""", "Task payload is empty")]
        public async Task WorkerRetriesARejectedHeartbeatThenPullsRunsAndReportsATask(string task, string message)
        {
            // The source completes when the first report is sent, and TrySetResult keeps later
            // reports from throwing.
            var reported = new TaskCompletionSource();
            var handler = new FakeHandler((path, index) =>
            {
                if (path == "/agent/u1/report")
                {
                    reported.TrySetResult();
                }

                // Answers go by request index. Request 0 (a heartbeat) is refused with 401,
                // request 2 (the pull) gets the task, and every other request gets an empty
                // success.
                return index switch
                {
                    0 => (HttpStatusCode.Unauthorized, """{"ok":false,"message":"bad signature"}"""),
                    2 => (HttpStatusCode.OK, """{"ok":true,"message":"","data":{"task":""" + task + "}}"),
                    _ => (HttpStatusCode.OK, EmptyAnswer)
                };
            });
            // The only hosted service registered by Services is the Worker.
            var worker = Services(handler).GetServices<IHostedService>().Single();

            await worker.StartAsync(CancellationToken.None);
            // If no report arrives within 30 seconds, WaitAsync throws and the test fails.
            await reported.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await worker.StopAsync(CancellationToken.None);

            // Only the first four requests are compared, since the worker may keep polling until
            // StopAsync. Trace: 0 heartbeat gets 401, 1 heartbeat retry succeeds, 2 pull receives
            // task 7, 3 report.
            Assert.Equal(
                ["/agent/u1/heartbeat", "/agent/u1/heartbeat", "/agent/u1/pull", "/agent/u1/report"],
                handler.Requests.Take(4).Select(r => r.Request.RequestUri!.AbsolutePath));
            var report = JsonNode.Parse(handler.Requests[3].Body)!;
            Assert.Equal(7, (long)report["task_id"]!);
            Assert.False((bool)report["success"]!);
            Assert.Equal(message, (string?)report["message"]);
            // Every recorded request is checked, the refused first heartbeat included. Each
            // request's signature is rebuilt from its own headers, method, path and body hash,
            // then compared with X-Sign.
            foreach (var (request, body) in handler.Requests)
            {
                // Single makes each header required to appear exactly once.
                string Header(string name) => request.Headers.GetValues(name).Single();
                var signed = string.Join(
                    "\n",
                    "v1",
                    NodeKey,
                    Header("X-Timestamp"),
                    Header("X-Nonce"),
                    request.Method.Method,
                    request.RequestUri!.AbsolutePath,
                    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body))));
                Assert.Equal(NodeKey, Header("X-Node-Key"));
                Assert.Equal("v1", Header("X-Sign-Version"));
                Assert.Equal(
                    Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(NodeSecret), Encoding.UTF8.GetBytes(signed))),
                    Header("X-Sign"));
            }
        }

        [Fact]
        public async Task ClientThrowsOnARejectedRequestAndFailsOnANullBody()
        {
            // Request 0 answers 401 with a non-JSON body. Every later request answers 200 with the
            // JSON literal null.
            var client = Services(new FakeHandler((_, index) => index == 0
                    ? (HttpStatusCode.Unauthorized, "denied")
                    : (HttpStatusCode.OK, "null")))
                .GetRequiredService<SignedAgentClient>();

            // A non-success status must throw, and the exception message must include the status
            // code.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.HeartbeatAsync(CancellationToken.None));
            Assert.Contains("401", error.Message);

            // A null body must not throw. It must come back as a failed envelope instead.
            var envelope = await client.PullAsync(CancellationToken.None);
            Assert.False(envelope.Ok);
            Assert.Equal("empty response", envelope.Message);
        }

        [Fact]
        public async Task LocalTasksCreateTheUserThenUpdateOnlyTheGivenFields()
        {
            // A fresh file name for each run, passed through LOCAL_USERS_FILE. The test then reads
            // it back as a JSON array holding one user.
            var usersFile = Path.Combine(Path.GetTempPath(), $"users-{Guid.NewGuid():N}.json");
            Environment.SetEnvironmentVariable("LOCAL_USERS_FILE", usersFile);
            var executor = Services(new FakeHandler((_, _) => (HttpStatusCode.OK, EmptyAnswer)))
                .GetRequiredService<PowerShellUserExecutor>();
            JsonNode ReadUser() => JsonNode.Parse(File.ReadAllText(usersFile))!.AsArray().Single()!;

            var created = await executor.ExecuteAsync(
                new AgentTask
                {
                    Id = 1,
                    Payload = new UserPayload { Username = "pobrien", FullName = "Pat O'Brien", Description = "Sales", Password = "Start-2026!" }
                },
                CancellationToken.None);
            Assert.True(created.Success, created.Message);
            var before = ReadUser();
            Assert.Equal("Pat O'Brien", (string?)before["FullName"]);

            // Only Username and Description are set here, so FullName must keep its earlier value
            // and the password must not be set again.
            var updated = await executor.ExecuteAsync(
                new AgentTask { Id = 2, Payload = new UserPayload { Username = "pobrien", Description = "Sales lead" } },
                CancellationToken.None);
            Assert.True(updated.Success, updated.Message);
            var after = ReadUser();
            Assert.Equal("Sales lead", (string?)after["Description"]);
            Assert.Equal("Pat O'Brien", (string?)after["FullName"]);
            // PasswordLastSet staying equal shows that a missing Password leaves the password
            // untouched.
            Assert.Equal((string?)before["PasswordLastSet"], (string?)after["PasswordLastSet"]);
        }

        /// <summary>
        /// This builds the services as Program.cs does, with the fake handler in place of the network.
        /// </summary>
        private static ServiceProvider Services(FakeHandler handler)
        {
            var services = new ServiceCollection();
            services.AddOptions<AgentOptions>().Configure(options =>
            {
                options.ApiBaseUrl = "http://server.test/";
                options.NodeKey = NodeKey;
                options.NodeSecret = NodeSecret;
                // A one-second poll keeps the worker's loop well inside the test's 30-second wait.
                options.PollIntervalSeconds = 1;
            });
            services.AddHttpClient();
            // Every client made by the factory sends through this one handler, so all of the
            // worker's and client's requests end up in its Requests list.
            services.ConfigureHttpClientDefaults(builder => builder.ConfigurePrimaryHttpMessageHandler(() => handler));
            services.AddSingleton<SignedAgentClient>();
            services.AddSingleton<PowerShellUserExecutor>();
            services.AddHostedService<Worker>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// This records each request with its body and answers by the request's path and index.
        /// </summary>
        private sealed class FakeHandler : HttpMessageHandler
        {
            private readonly Func<string, int, (HttpStatusCode Status, string Body)> _answer;

            public FakeHandler(Func<string, int, (HttpStatusCode Status, string Body)> answer)
            {
                _answer = answer;
            }

            public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                // The body is read before the answer is chosen, so the signature check can hash
                // it. The null-forgiving operator expects every request to carry content.
                var body = await request.Content!.ReadAsStringAsync(cancellationToken);
                Requests.Add((request, body));
                // The index is zero-based and counts requests across all paths, in the order they
                // were sent.
                var (status, answer) = _answer(request.RequestUri!.AbsolutePath, Requests.Count - 1);
                return new HttpResponseMessage(status) { Content = new StringContent(answer) };
            }
        }
    }
}
