/*
 * Polls an HTTP API for user-account tasks and applies them to local Windows accounts through
 * PowerShell. Worker drives the loop: a heartbeat, then a pull, and any returned task goes to
 * PowerShellUserExecutor, whose success flag and output are reported back under the task's id.
 * Every request passes through SignedAgentClient, which signs method, path and JSON body with
 * SignedValueBuilder and sends the results as headers. All three classes share one AgentOptions
 * instance bound from configuration.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace WinUserSync.Agent
{
    /// <summary>
    /// Any key the Agent configuration section leaves out keeps these defaults.
    /// </summary>
    public sealed class AgentOptions
    {
        public string ApiBaseUrl { get; set; } = "";
        public string NodeKey { get; set; } = "";
        public string NodeSecret { get; set; } = "";
        public string[] Capabilities { get; set; } = ["local_users"];
        /// <summary>
        /// Seconds the worker sleeps when no task comes back or a pass throws; back-to-back tasks
        /// are not delayed.
        /// </summary>
        public int PollIntervalSeconds { get; set; } = 3;
        /// <summary>
        /// Upper bound in seconds for one PowerShell run; when it passes, the process tree is
        /// killed and the run throws a cancellation exception.
        /// </summary>
        public int CommandTimeoutSeconds { get; set; } = 120;
    }

    /// <summary>
    /// Worker reads only Data of a pull response; heartbeat and report responses are discarded.
    /// </summary>
    public sealed class ApiEnvelope<T>
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    public sealed class PullData
    {
        /// <summary>
        /// Null when there is no work, which sends the worker to sleep for the poll interval.
        /// </summary>
        [JsonPropertyName("task")]
        public AgentTask? Task { get; set; }
    }

    public sealed class EmptyData
    {
    }

    public sealed class AgentTask
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        /// <summary>
        /// Used only when the payload carries no account_type of its own.
        /// </summary>
        [JsonPropertyName("account_type")]
        public string AccountType { get; set; } = "local";

        [JsonPropertyName("payload")]
        public UserPayload? Payload { get; set; }
    }

    public sealed class UserPayload
    {
        [JsonPropertyName("account_type")]
        public string? AccountType { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [JsonPropertyName("full_name")]
        public string? FullName { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("domain_name")]
        public string? DomainName { get; set; }

        [JsonPropertyName("ou_path")]
        public string? OuPath { get; set; }

        [JsonPropertyName("groups")]
        public string[] Groups { get; set; } = [];

        [JsonPropertyName("must_change_password")]
        public bool MustChangePassword { get; set; }

        [JsonPropertyName("account_expires_at")]
        public string? AccountExpiresAt { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }
    }

    public sealed class PowerShellUserExecutor
    {
        private readonly AgentOptions _options;

        public PowerShellUserExecutor(IOptions<AgentOptions> options)
        {
            _options = options.Value;
        }

        public async Task<(bool Success, string Message)> ExecuteAsync(
            AgentTask task,
            CancellationToken cancellationToken)
        {
            // A missing payload fails without starting PowerShell, and the message is reported
            // like any other result.
            if (task.Payload is null)
            {
                return (false, "Task payload is empty");
            }

            // The payload's type wins and case is ignored: a payload of "Local" on a task of
            // "domain" gives "local".
            var accountType = (task.Payload.AccountType ?? task.AccountType).ToLowerInvariant();

            // Any other type maps to null and is reported, not thrown; "domain" yields
            // "Unsupported account_type: domain".
            var script = accountType switch
            {
                "local" => BuildLocalUserScript(task.Payload),
                _ => null
            };

            if (script is null)
            {
                return (false, $"Unsupported account_type: {accountType}");
            }

            return await RunPowerShellAsync(script, cancellationToken);
        }

        /// <summary>
        /// Creates the user when Get-LocalUser finds none; otherwise only non-empty values are
        /// applied, so an empty password, full name or description leaves the existing one alone.
        /// Braces are doubled because the text is interpolated.
        /// </summary>
        private static string BuildLocalUserScript(UserPayload payload)
        {
            // Each value lands inside a single-quoted PowerShell literal, so it is escaped first
            // to keep it from closing the quote.
            var username = EscapePs(payload.Username);
            var fullName = EscapePs(payload.FullName ?? "");
            var description = EscapePs(payload.Description ?? "");
            var password = EscapePs(payload.Password ?? "");

            return $@"
Import-Module Microsoft.PowerShell.LocalAccounts
$u = Get-LocalUser -Name '{username}' -ErrorAction SilentlyContinue
if ($null -eq $u) {{
  $secure = ConvertTo-SecureString '{password}' -AsPlainText -Force
  New-LocalUser -Name '{username}' -Password $secure -FullName '{fullName}' -Description '{description}' -AccountNeverExpires
}} else {{
  if ('{password}' -ne '') {{
    $secure = ConvertTo-SecureString '{password}' -AsPlainText -Force
    Set-LocalUser -Name '{username}' -Password $secure
  }}
  if ('{fullName}' -ne '') {{
    Set-LocalUser -Name '{username}' -FullName '{fullName}'
  }}
  if ('{description}' -ne '') {{
    Set-LocalUser -Name '{username}' -Description '{description}'
  }}
}}
";
        }

        /// <summary>
        /// Doubles every single quote, including the curly forms PowerShell also accepts as quote
        /// marks, since a doubled quote is a literal quote inside single quotes; $0$0 repeats the
        /// match, so O'Brien becomes O''Brien.
        /// </summary>
        private static string EscapePs(string value) => Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");

        private async Task<(bool Success, string Message)> RunPowerShellAsync(
            string script,
            CancellationToken cancellationToken)
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

            var start = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = start };
            process.Start();

            // The timeout and the caller's token are linked so that either one cancels the reads
            // and the wait below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_options.CommandTimeoutSeconds));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // Cancellation also kills the script with its child processes. Both streams are read at
            // once, so a script that fills one pipe can't block on it.
            using var kill = linked.Token.Register(() => process.Kill(entireProcessTree: true));
            var stderrRead = process.StandardError.ReadToEndAsync(linked.Token);
            var stdout = await process.StandardOutput.ReadToEndAsync(linked.Token);
            var stderr = await stderrRead;
            // On cancellation these awaits throw OperationCanceledException, so no result is
            // returned; Worker's catch logs it and sends no report.
            await process.WaitForExitAsync(linked.Token);

            // Success depends on the exit code alone.
            if (process.ExitCode == 0)
            {
                return (true, stdout);
            }

            // Failures prefer stderr, falling back to stdout when stderr holds only whitespace.
            return (false, string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
        }
    }

    /// <summary>
    /// This builds the signature headers. The signature is an HMAC-SHA256, keyed with the node
    /// secret, of the sign version, node key, timestamp, nonce, method, path and the SHA-256 of the
    /// JSON body, joined by newlines.
    /// </summary>
    public static class SignedValueBuilder
    {
        /// <summary>
        /// Web defaults use camel case, which leaves lower-case snake names such as task_id
        /// unchanged; SignedAgentClient serializes the body again with the same defaults, and the
        /// hash only matches the sent body if both produce identical text.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

        public static (string Timestamp, string Nonce, string SignVersion, string Signature) Create(
            string nodeKey,
            string nodeSecret,
            string method,
            string path,
            object? body)
        {
            const string signVersion = "v1";
            // Whole Unix seconds as decimal text, the same string sent in X-Timestamp.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // 16 random bytes become 32 lower-case hex characters, fresh for each request.
            var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            // A null body hashes the empty string, matching a request sent with no content.
            var json = body is null ? "" : JsonSerializer.Serialize(body, _jsonOptions);
            var bodyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            // Upper-casing means "post" and "POST" sign the same; the path is signed without the
            // base URL.
            var signed = string.Join("\n", signVersion, nodeKey, timestamp, nonce, method.ToUpperInvariant(), path, bodyHash);
            var signature = Convert.ToHexStringLower(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(nodeSecret), Encoding.UTF8.GetBytes(signed)));
            return (timestamp, nonce, signVersion, signature);
        }
    }

    public sealed class SignedAgentClient
    {
        private readonly HttpClient _httpClient;
        private readonly AgentOptions _options;
        private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

        public SignedAgentClient(IHttpClientFactory httpClientFactory, IOptions<AgentOptions> options)
        {
            _httpClient = httpClientFactory.CreateClient();
            // A request slower than 100 seconds throws, and the worker logs it and retries after
            // the poll interval.
            _httpClient.Timeout = TimeSpan.FromSeconds(100);
            _options = options.Value;
        }

        /// <summary>
        /// Sends the configured capabilities; a response holds at most one task.
        /// </summary>
        public Task<ApiEnvelope<PullData>> PullAsync(CancellationToken cancellationToken)
        {
            return SendSignedAsync<PullData>(
                "POST",
                "/agent/u1/pull",
                new { capabilities = _options.Capabilities },
                cancellationToken);
        }

        public Task<ApiEnvelope<EmptyData>> ReportResultAsync(
            long taskId,
            bool success,
            string message,
            CancellationToken cancellationToken)
        {
            return SendSignedAsync<EmptyData>(
                "POST",
                "/agent/u1/report",
                new { task_id = taskId, success, message },
                cancellationToken);
        }

        public Task<ApiEnvelope<EmptyData>> HeartbeatAsync(CancellationToken cancellationToken)
        {
            return SendSignedAsync<EmptyData>(
                "POST",
                "/agent/u1/heartbeat",
                new { announced_capabilities = _options.Capabilities },
                cancellationToken);
        }

        private async Task<ApiEnvelope<T>> SendSignedAsync<T>(
            string method,
            string path,
            object? body,
            CancellationToken cancellationToken)
        {
            // Signing comes first so the same timestamp and nonce go into both the signature and
            // the headers.
            var crypto = SignedValueBuilder.Create(
                _options.NodeKey,
                _options.NodeSecret,
                method,
                path,
                body);

            // Trimming avoids a doubled slash when a base URL ending in "/" is joined with a path
            // that starts with "/".
            var baseUrl = _options.ApiBaseUrl.TrimEnd('/');
            using var request = new HttpRequestMessage(new HttpMethod(method), $"{baseUrl}{path}");

            if (body is not null)
            {
                var json = JsonSerializer.Serialize(body, _jsonOptions);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            request.Headers.TryAddWithoutValidation("X-Node-Key", _options.NodeKey);
            request.Headers.TryAddWithoutValidation("X-Timestamp", crypto.Timestamp);
            request.Headers.TryAddWithoutValidation("X-Nonce", crypto.Nonce);
            request.Headers.TryAddWithoutValidation("X-Sign-Version", crypto.SignVersion);
            request.Headers.TryAddWithoutValidation("X-Sign", crypto.Signature);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            // Any non-2xx status throws with the status code and raw body, so callers never get an
            // envelope for it.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Signed request failed: {(int)response.StatusCode} {responseBody}");
            }

            // A body of JSON null becomes a failed envelope; text that is not valid JSON throws
            // instead.
            var envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(responseBody, _jsonOptions);
            return envelope ?? new ApiEnvelope<T>
            {
                Ok = false,
                Message = "empty response",
                Data = default
            };
        }
    }

    /// <summary>
    /// Handles at most one task per pass until the host stops.
    /// </summary>
    public sealed class Worker : BackgroundService
    {
        private readonly SignedAgentClient _apiClient;
        private readonly PowerShellUserExecutor _executor;
        private readonly AgentOptions _options;

        public Worker(
            SignedAgentClient apiClient,
            PowerShellUserExecutor executor,
            IOptions<AgentOptions> options)
        {
            _apiClient = apiClient;
            _executor = executor;
            _options = options.Value;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The heartbeat precedes every pull, so it is sent even when there is no work.
                    await _apiClient.HeartbeatAsync(stoppingToken);

                    var pulled = await _apiClient.PullAsync(stoppingToken);
                    // Only Data decides whether there is work; an envelope without data counts as
                    // no task.
                    var task = pulled.Data?.Task;

                    if (task is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), stoppingToken);
                        continue;
                    }

                    // Failures the executor returns are reported like successes; only exceptions
                    // skip the report.
                    var execution = await _executor.ExecuteAsync(task, stoppingToken);
                    await _apiClient.ReportResultAsync(task.Id, execution.Success, execution.Message, stoppingToken);
                }
                catch (Exception ex)
                {
                    // Any exception, such as a rejected request or a timed-out script, is logged
                    // and the loop retries after the poll interval.
                    Console.WriteLine($"[agent] error: {ex}");
                    // When the host is stopping, this delay throws, which ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), stoppingToken);
                }
            }
        }
    }
}
