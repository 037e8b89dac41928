# Stand-in for the Windows-only Microsoft.PowerShell.LocalAccounts module. Users are kept in the JSON
# file that $env:LOCAL_USERS_FILE names: never the password, only when it was last set.

function Read-LocalUsers {
  if (Test-Path $env:LOCAL_USERS_FILE) { @(Get-Content $env:LOCAL_USERS_FILE -Raw | ConvertFrom-Json -DateKind String) } else { @() }
}

function Get-LocalUser {
  [CmdletBinding()]
  param([string]$Name)
  $user = Read-LocalUsers | Where-Object Name -eq $Name
  if ($null -eq $user) { Write-Error "User $Name was not found." } else { $user }
}

function New-LocalUser {
  [CmdletBinding()]
  param([string]$Name, [securestring]$Password, [string]$FullName, [string]$Description, [switch]$AccountNeverExpires)
  $users = @(Read-LocalUsers)
  if ($users | Where-Object Name -eq $Name) { throw "User $Name already exists." }
  $user = [pscustomobject]@{ Name = $Name; FullName = $FullName; Description = $Description
    PasswordLastSet = (Get-Date).ToString('o'); AccountExpires = -not $AccountNeverExpires }
  ConvertTo-Json @($users + $user) | Set-Content $env:LOCAL_USERS_FILE
  $user
}

function Set-LocalUser {
  [CmdletBinding()]
  param([string]$Name, [securestring]$Password, [string]$FullName, [string]$Description)
  $users = @(Read-LocalUsers)
  $user = $users | Where-Object Name -eq $Name
  if ($null -eq $user) { throw "User $Name was not found." }
  if ($PSBoundParameters.ContainsKey('Password')) { $user.PasswordLastSet = (Get-Date).ToString('o') }
  if ($PSBoundParameters.ContainsKey('FullName')) { $user.FullName = $FullName }
  if ($PSBoundParameters.ContainsKey('Description')) { $user.Description = $Description }
  ConvertTo-Json $users | Set-Content $env:LOCAL_USERS_FILE
}

Export-ModuleMember -Function Get-LocalUser, New-LocalUser, Set-LocalUser
