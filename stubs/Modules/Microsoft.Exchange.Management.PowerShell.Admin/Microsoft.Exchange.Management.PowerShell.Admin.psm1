# Stand-in for an Exchange server's management cmdlets, used by the tests and examples.
# Every cmdlet works over ONE JSON file named by $env:EXCHANGE_STANDIN_DATA, read fresh on
# each call; Set-/Add-/New- cmdlets write their change back to it. This header DEFINES THE
# FILE'S SHAPE; later cmdlets (folders, statistics, public folders, audit logs, rules, role
# assignments, calendar settings, servers for a WMI stand-in, mailbox items for an EWS
# stand-in) extend the same file. Property names are Exchange's own (PascalCase).
#
# {
#   "Mailboxes": [ {                  # one per mailbox
#       "Name", "Alias", "DisplayName", "PrimarySmtpAddress", "UserPrincipalName",
#       "LegacyExchangeDN", "Guid", "Database", "ServerName", "OrganizationalUnit",
#       "RecipientTypeDetails",       # e.g. UserMailbox, SharedMailbox, RoomMailbox
#       "WhenCreated",                # ISO 8601 string; emitted as [datetime]
#       "Permissions": [ { "User", "AccessRights": [string], "IsInherited": bool, "Deny": bool } ]
#       ... any further mailbox properties are passed through as-is
#   } ],
#   "AdminAuditLogConfig": {          # missing keys take the defaults in $AuditDefaults
#       "AdminAuditLogEnabled": bool, "AdminAuditLogCmdlets": [string],
#       "AdminAuditLogParameters": [string], "AdminAuditLogExcludedCmdlets": [string],
#       "AdminAuditLogAgeLimit": "90.00:00:00", "LogLevel": "None|Verbose",
#       "TestCmdletLoggingEnabled": bool
#   }
#   "Databases": [ {                   # mailbox databases
#       "Name", "Server", "Mounted": bool, "DatabaseSize",   # the last two shown with -Status
#       "Permissions": [ { "User", "AccessRights": [string] } ]
#   } ],
#   "Servers": [ {                     # Windows servers, for the WMI stand-in (WindowsServerWmi)
#       "Name",                        # Get-WmiObject -ComputerName; other names are unreachable
#       "Volumes": [ { "DriveLetter" ("C:"), "Label", "Capacity", "FreeSpace" } ],  # Win32_Volume
#       "OperatingSystem": { "Locale" ("0409"), "TotalVisibleMemorySize", "FreePhysicalMemory",
#           "TotalVirtualMemorySize", "FreeVirtualMemory" },    # Win32_OperatingSystem, in KB
#       "Processors": [ { "DeviceID", "Name", "LoadPercentage" } ]                   # Win32_Processor
#       ... each object's further properties are passed through as-is
#   } ],
#   # Shared by several cmdlets (document their further keys here):
#   #   Mailboxes[].Folders: [ { "Name", "FolderPath" ("/Inbox/Projects", from the mailbox
#   #     root), "FolderClass" ("IPF.Note", "IPF.Appointment" ...),
#   #     "Permissions": [ { "User", "AccessRights": [string] } ], "Items": [ item ] } ]
#   #   "PublicFolders": [ { "Name", "ParentPath", "EntryID", "Replicas": [string], ... } ]
#   # Later cmdlets add further top-level keys (e.g. "Servers", "AdminAuditLogs",
#   # "RoleAssignments") and document them here.
# }

Set-StrictMode -Version 3.0

$AuditDefaults = [ordered]@{
    AdminAuditLogEnabled         = $true
    AdminAuditLogCmdlets         = [string[]]@('*')
    AdminAuditLogParameters      = [string[]]@('*')
    AdminAuditLogExcludedCmdlets = [string[]]@()
    AdminAuditLogAgeLimit        = '90.00:00:00'
    LogLevel                     = 'None'
    TestCmdletLoggingEnabled     = $false
}

# --- private helpers -------------------------------------------------------------------

function Read-StandInData {
    $path = $env:EXCHANGE_STANDIN_DATA
    if ([string]::IsNullOrWhiteSpace($path)) {
        throw 'EXCHANGE_STANDIN_DATA is not set; it must name the JSON file describing the organisation.'
    }
    try {
        # -DateKind String keeps dates as written, so a save does not rewrite them.
        $data = Get-Content -LiteralPath $path -Raw -ErrorAction Stop | ConvertFrom-Json -DateKind String -ErrorAction Stop
    } catch {
        throw "Cannot read the stand-in data file '$path': $($_.Exception.Message)"
    }
    if ($null -eq $data) { throw "The stand-in data file '$path' is empty." }
    $data
}

function Save-StandInData([Parameter(Mandatory)] $Data) {
    $Data | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath $env:EXCHANGE_STANDIN_DATA -Encoding utf8
}

# Property of $Object, or $null when absent (StrictMode-safe).
function Get-Prop($Object, [string] $Name) {
    $p = $Object.PSObject.Properties[$Name]
    if ($p) { $p.Value } else { $null }
}

# Adds or replaces a note property.
function Set-Prop($Object, [string] $Name, $Value) {
    $Object | Add-Member -NotePropertyName $Name -NotePropertyValue $Value -Force
}

function Get-StandInMailboxes($Data) { @(Get-Prop $Data 'Mailboxes' | Where-Object { $null -ne $_ }) }

# Resolves -Identity to one mailbox of $Data; on failure writes a non-terminating error
# through the calling cmdlet ($Cmdlet = caller's $PSCmdlet) and returns nothing.
function Resolve-StandInMailbox($Cmdlet, $Data, [string] $Identity) {
    $keys = 'Name', 'Alias', 'DisplayName', 'PrimarySmtpAddress', 'UserPrincipalName', 'LegacyExchangeDN', 'Guid'
    $found = @(Get-StandInMailboxes $Data | Where-Object {
            $mbx = $_; $keys | Where-Object { [string](Get-Prop $mbx $_) -eq $Identity } })
    if ($found.Count -eq 1) { return $found[0] }
    if ($found.Count -eq 0) {
        $msg = "The operation couldn't be performed because object '$Identity' couldn't be found."
        $category = [System.Management.Automation.ErrorCategory]::ObjectNotFound
    } else {
        $msg = "The operation couldn't be performed because '$Identity' matches multiple entries."
        $category = [System.Management.Automation.ErrorCategory]::InvalidArgument
    }
    $record = [System.Management.Automation.ErrorRecord]::new(
        [System.Management.Automation.ItemNotFoundException]::new($msg), 'ManagementObjectNotFound', $category, $Identity)
    $Cmdlet.WriteError($record)
}

# Output form of a mailbox: Identity first, the nested Permissions left out.
function ConvertTo-MailboxOutput($Mailbox) {
    $o = [ordered]@{ Identity = Get-Prop $Mailbox 'Name' }
    foreach ($p in $Mailbox.PSObject.Properties) {
        if ($p.Name -in 'Identity', 'Permissions') { continue }
        $o[$p.Name] = $p.Value
        if ($p.Name -eq 'WhenCreated' -and $p.Value) { $o[$p.Name] = [datetime]$p.Value }
    }
    [pscustomobject]$o
}

# --- cmdlets ---------------------------------------------------------------------------

function Get-Mailbox {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [object] $ResultSize,
        [string] $Server,
        [string] $Database,
        [string] $OrganizationalUnit,
        [string[]] $RecipientTypeDetails
    )
    begin { $data = Read-StandInData }
    process {
        $mailboxes = if ($Identity) { Resolve-StandInMailbox $PSCmdlet $data $Identity } else { Get-StandInMailboxes $data }
        $mailboxes = @($mailboxes | Where-Object {
                (-not $Server -or (Get-Prop $_ 'ServerName') -eq $Server) -and
                (-not $Database -or (Get-Prop $_ 'Database') -eq $Database) -and
                (-not $OrganizationalUnit -or (Get-Prop $_ 'OrganizationalUnit') -eq $OrganizationalUnit) -and
                (-not $RecipientTypeDetails -or (Get-Prop $_ 'RecipientTypeDetails') -in $RecipientTypeDetails) })
        if ($null -ne $ResultSize -and "$ResultSize" -ne 'Unlimited') {
            $mailboxes = @($mailboxes | Select-Object -First ([int]"$ResultSize"))
        }
        foreach ($m in $mailboxes) { ConvertTo-MailboxOutput $m }
    }
}

function Get-MailboxPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $User
    )
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Identity
        if (-not $mbx) { return }
        foreach ($perm in @(Get-Prop $mbx 'Permissions' | Where-Object { $null -ne $_ })) {
            $who = [string](Get-Prop $perm 'User')
            # -User matches the whole name or the account part after "DOMAIN\".
            if ($User -and $who -ne $User -and ($who -split '\\')[-1] -ne $User) { continue }
            [pscustomobject][ordered]@{
                Identity     = Get-Prop $mbx 'Name'
                User         = $who
                AccessRights = [string[]]@(Get-Prop $perm 'AccessRights')
                IsInherited  = [bool](Get-Prop $perm 'IsInherited')
                Deny         = [bool](Get-Prop $perm 'Deny')
            }
        }
    }
}

function Get-AdminAuditLogConfig {
    [CmdletBinding()]
    param()
    $config = Get-Prop (Read-StandInData) 'AdminAuditLogConfig'
    $o = [ordered]@{ Name = 'Admin Audit Log Settings' }
    foreach ($key in $AuditDefaults.Keys) {
        $p = if ($config) { $config.PSObject.Properties[$key] } else { $null }
        $o[$key] = if ($p) { $p.Value } else { $AuditDefaults[$key] }
        # Direct assignment: an if-expression would unroll arrays.
        if ($AuditDefaults[$key] -is [array]) { $o[$key] = [string[]]@($o[$key] | Where-Object { $null -ne $_ }) }
    }
    [pscustomobject]$o
}

function Set-AdminAuditLogConfig {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'Low')]
    param(
        [bool] $AdminAuditLogEnabled,
        [string[]] $AdminAuditLogCmdlets,
        [string[]] $AdminAuditLogParameters,
        [string[]] $AdminAuditLogExcludedCmdlets,
        [string] $AdminAuditLogAgeLimit,
        [ValidateSet('None', 'Verbose')] [string] $LogLevel,
        [bool] $TestCmdletLoggingEnabled,
        [switch] $Force
    )
    $span = [timespan]::Zero
    if ($PSBoundParameters.ContainsKey('AdminAuditLogAgeLimit') -and -not [timespan]::TryParse($AdminAuditLogAgeLimit, [ref]$span)) {
        throw "Cannot convert '$AdminAuditLogAgeLimit' to a time span such as '90.00:00:00'."
    }
    $data = Read-StandInData
    $config = Get-Prop $data 'AdminAuditLogConfig'
    if (-not $config) { $config = [pscustomobject]@{}; Set-Prop $data 'AdminAuditLogConfig' $config }
    foreach ($key in @($PSBoundParameters.Keys)) {
        if (-not $AuditDefaults.Contains($key)) { continue }   # Force, Confirm, WhatIf, common parameters
        $value = $PSBoundParameters[$key]
        if ($key -eq 'AdminAuditLogAgeLimit') { $value = $span.ToString() }
        Set-Prop $config $key $value
    }
    if ($PSCmdlet.ShouldProcess('Admin Audit Log Settings', 'Set-AdminAuditLogConfig')) { Save-StandInData $data }
}

function Get-MailboxDatabase {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $Server,
        [switch] $Status
    )
    begin { $data = Read-StandInData }
    process {
        $databases = @(Get-Prop $data 'Databases' | Where-Object { $null -ne $_ })
        if ($Identity) {
            $databases = @($databases | Where-Object { (Get-Prop $_ 'Name') -eq $Identity })
            if ($databases.Count -eq 0) {
                $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new(
                        [System.Management.Automation.ItemNotFoundException]::new("The operation couldn't be performed because object '$Identity' couldn't be found."),
                        'ManagementObjectNotFound', [System.Management.Automation.ErrorCategory]::ObjectNotFound, $Identity))
            }
        }
        foreach ($db in @($databases | Where-Object { -not $Server -or (Get-Prop $_ 'Server') -eq $Server })) {
            $o = [ordered]@{ Name = Get-Prop $db 'Name'; Identity = Get-Prop $db 'Name'; Server = Get-Prop $db 'Server' }
            # Mounted and DatabaseSize are only known with -Status, as on Exchange.
            $o.Mounted = if ($Status) { [bool](Get-Prop $db 'Mounted') } else { $null }
            $o.DatabaseSize = if ($Status) { Get-Prop $db 'DatabaseSize' } else { $null }
            [pscustomobject]$o
        }
    }
}
