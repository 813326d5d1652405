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
#       "AuditLog": [ {               # mailbox audit log entries (Search-MailboxAuditLog)
#           "Identity", "LastAccessed" (ISO 8601, emitted as [datetime]), "Operation",
#           "LogonUserDisplayName", "FolderPathName", ... further keys passed through } ]
#       "Statistics": { "ItemCount", "TotalItemSize", ... },        # Get-MailboxStatistics
#       "ArchiveStatistics": { ... },   # the archive's, for -Archive; no key: no archive
#       "CalendarProcessing": { "AutomateProcessing", "BookingWindowInDays", ... },  # booking
#       "CalendarSettings": { ... },    # settings, as Get-CalendarProcessing and as Exchange
#                                       # 2007's Get-MailboxCalendarSettings show them
#       "InboxRules": [ { "Name", "ForwardTo": [string], "ForwardAsAttachmentTo": [string],
#                         "RedirectTo": [string], ... } ]             # Get-InboxRule
#       ... any further mailbox properties are passed through as-is
#   } ],
#   "AdminAuditLogConfig": {          # missing keys take the defaults in $AuditDefaults
#       "AdminAuditLogEnabled": bool, "AdminAuditLogCmdlets": [string],
#       "AdminAuditLogParameters": [string], "AdminAuditLogExcludedCmdlets": [string],
#       "AdminAuditLogAgeLimit": "90.00:00:00", "LogLevel": "None|Verbose",
#       "TestCmdletLoggingEnabled": bool
#   }
#   "AdminAuditLogs": [ {             # admin audit log entries (Search-AdminAuditLog)
#       "Identity", "RunDate" (ISO 8601, emitted as [datetime]), "CmdletName", "ObjectModified",
#       "Caller", "Succeeded": bool, "CmdletParameters": [string], ... further keys passed through
#   } ],
#   "Databases": [ {                   # mailbox databases
#       "Name", "Server", "Mounted": bool, "DatabaseSize",   # the last two shown with -Status
#       "Permissions": [ { "User", "AccessRights": [string],   # Add-/Get-ADPermission
#                          "ExtendedRights": [string] } ]     # e.g. ["Receive-As"]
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
#   #     with, for the public folder cmdlets: "ParentPath" "\" for a top-level folder, else
#   #     the parent's path ("\Sales"), which with Name gives the folder's path ("\Sales\East");
#   #     "Replicas" as "SERVER\Database"; "ItemCount": int; "TotalItemSize" as text
#   #     ("48 KB (49,152 bytes)"); "LastModificationTime" (ISO 8601, emitted as [datetime]);
#   #     "AdministrativePermissions": [ { "User", "AccessRights": [string], "InheritanceType",
#   #       "IsInherited": bool, "Deny": bool } ]; "ClientPermissions": [ { "User", "AccessRights": [string] } ]
#   # EWS (stubs/EwsManagedApi.cs) reads these keys as well:
#   #   Folders[].Items and PublicFolders[].Items: [ item ]; a folder's size is the sum of its
#   #   items' Size. Its items' ids are counted from 0 in this order.
#   #   item (all keys optional): "Subject", "Body" (text), "Size" (bytes), "IsRead" (default
#   #     false), "ItemClass" (default IPM.Appointment in "/Calendar", else IPM.Note),
#   #     "DateTimeReceived", "DateTimeSent" (ISO 8601; each defaults to the other),
#   #     a message's "From", "To": [address], "ReceivedBy", "InternetMessageId", "InReplyTo",
#   #     "Attachments": [ { "Name", "Size" (bytes) } ];
#   #     a meeting's "Start", "End" (ISO 8601), "Organizer", "RequiredAttendees": [address],
#   #     "OptionalAttendees": [address], "Location".
#   #   EWS finds a mailbox by PrimarySmtpAddress or LegacyExchangeDN.
#   #   EWS finds a public folder by its EntryID (a hex entry id).
#   #   "EwsCredentials": { "UserName", "Password", "Domain" } (optional): the only account
#   #     that EWS accepts; without it any account is accepted.
#   # Later cmdlets add further top-level keys (e.g. "Servers", "AdminAuditLogs",
#   # "RoleAssignments") and document them here.
#   "RoleAssignments": [ {             # New-/Get-ManagementRoleAssignment
#       "Name",                        # "<Role>-<user>" unless given
#       "Role", "RoleAssigneeName"     # the role and the user as given, e.g. "CONTOSO\\svc"
#   } ],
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

# Writes a non-terminating error through the calling cmdlet ($Cmdlet = caller's $PSCmdlet), as
# Exchange does when it refuses a change or can't find an object.
function Write-StandInError($Cmdlet, [string] $Message, $Target, [string] $Category = 'ResourceExists') {
    $Cmdlet.WriteError([System.Management.Automation.ErrorRecord]::new(
            [System.InvalidOperationException]::new($Message), $Category, $Category, $Target))
}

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
                Write-StandInError $PSCmdlet "The operation couldn't be performed because object '$Identity' couldn't be found." $Identity 'ObjectNotFound'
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

# --- permission and provisioning -------------------------------------------------------

# Whether an entry of $Permissions already gives $User every right of $Rights (listed under $Key).
function Test-StandInGrant($Permissions, [string] $User, [string[]] $Rights, [string] $Key) {
    foreach ($perm in $Permissions) {
        $held = @(Get-Prop $perm $Key)
        if ((Get-Prop $perm 'User') -eq $User -and -not (Get-Prop $perm 'Deny') -and -not @($Rights | Where-Object { $_ -and $_ -notin $held })) { return $true }
    }
    $false
}

function Add-MailboxFolderPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)] [string] $Identity,
        [Parameter(Mandatory)] [string] $User,
        [Parameter(Mandatory)] [string[]] $AccessRights
    )
    $data = Read-StandInData
    $mailbox, $path = $Identity -split ':\\', 2
    $mbx = Resolve-StandInMailbox $PSCmdlet $data $mailbox
    if (-not $mbx) { return }
    $folder = @(Get-Prop $mbx 'Folders' | Where-Object { $null -ne $_ -and (Get-Prop $_ 'FolderPath') -eq '/' + ($path -replace '\\', '/') })
    if (-not $folder) {
        return Write-StandInError $PSCmdlet "The operation couldn't be performed because '$Identity' couldn't be found." $Identity 'ObjectNotFound'
    }
    $perms = @(Get-Prop $folder[0] 'Permissions' | Where-Object { $null -ne $_ })
    # A user holds one entry per folder: Exchange refuses a second one whatever its rights.
    if ($perms | Where-Object { (Get-Prop $_ 'User') -eq $User }) {
        return Write-StandInError $PSCmdlet "An existing permission entry was found for user: $User." $Identity
    }
    $perm = [pscustomobject][ordered]@{ User = $User; AccessRights = [string[]]$AccessRights }
    Set-Prop $folder[0] 'Permissions' @($perms + $perm)
    Save-StandInData $data
    [pscustomobject][ordered]@{ Identity = $Identity; FolderName = Get-Prop $folder[0] 'Name'; User = $User; AccessRights = [string[]]$AccessRights }
}

function Add-MailboxPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)] [string] $Identity,
        [Parameter(Mandatory)] [string] $User,
        [Parameter(Mandatory)] [string[]] $AccessRights
    )
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Identity
        if (-not $mbx) { return }
        $perms = @(Get-Prop $mbx 'Permissions' | Where-Object { $null -ne $_ })
        if (Test-StandInGrant $perms $User $AccessRights 'AccessRights') {
            return Write-StandInError $PSCmdlet "An existing permission entry was found for user: $User." $Identity
        }
        $perm = [pscustomobject][ordered]@{ User = $User; AccessRights = [string[]]$AccessRights; IsInherited = $false; Deny = $false }
        Set-Prop $mbx 'Permissions' @($perms + $perm)
        Save-StandInData $data
        [pscustomobject][ordered]@{ Identity = Get-Prop $mbx 'Name'; User = $User; AccessRights = [string[]]$AccessRights; IsInherited = $false; Deny = $false }
    }
}

# Permissions on a mailbox database (the only directory objects that the stand-in holds).
function Find-StandInDatabase($Cmdlet, $Data, [string] $Identity) {
    $db = @(Get-Prop $Data 'Databases' | Where-Object { $null -ne $_ -and (Get-Prop $_ 'Name') -eq $Identity })
    if ($db) { return $db[0] }
    Write-StandInError $Cmdlet "The operation couldn't be performed because object '$Identity' couldn't be found." $Identity 'ObjectNotFound'
}

function Add-ADPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)] [string] $Identity,
        [Parameter(Mandatory)] [string] $User,
        [string[]] $AccessRights,
        [string[]] $ExtendedRights
    )
    begin { $data = Read-StandInData }
    process {
        $db = Find-StandInDatabase $PSCmdlet $data $Identity
        if (-not $db) { return }
        # Extended rights are granted as the ExtendedRight access right, as Exchange shows them.
        $rights = [string[]]@(if ($AccessRights) { $AccessRights } elseif ($ExtendedRights) { 'ExtendedRight' })
        $perms = @(Get-Prop $db 'Permissions' | Where-Object { $null -ne $_ })
        if ((Test-StandInGrant $perms $User $rights 'AccessRights') -and (Test-StandInGrant $perms $User $ExtendedRights 'ExtendedRights')) {
            return Write-StandInError $PSCmdlet "The permission for user '$User' already exists on '$Identity'." $Identity
        }
        $perm = [pscustomobject][ordered]@{ User = $User; AccessRights = $rights; ExtendedRights = [string[]]@($ExtendedRights | Where-Object { $_ }) }
        Set-Prop $db 'Permissions' @($perms + $perm)
        Save-StandInData $data
        [pscustomobject][ordered]@{ Identity = $Identity; User = $User; AccessRights = $rights; ExtendedRights = $perm.ExtendedRights }
    }
}

function Get-ADPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $User
    )
    begin { $data = Read-StandInData }
    process {
        $db = Find-StandInDatabase $PSCmdlet $data $Identity
        if (-not $db) { return }
        foreach ($perm in @(Get-Prop $db 'Permissions' | Where-Object { $null -ne $_ -and (-not $User -or (Get-Prop $_ 'User') -eq $User) })) {
            [pscustomobject][ordered]@{
                Identity       = $Identity
                User           = Get-Prop $perm 'User'
                AccessRights   = [string[]]@(Get-Prop $perm 'AccessRights')
                ExtendedRights = [string[]]@(Get-Prop $perm 'ExtendedRights')
            }
        }
    }
}

function New-ManagementRoleAssignment {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)] [string] $Name,
        [Parameter(Mandatory)] [string] $Role,
        [Parameter(Mandatory)] [string] $User
    )
    $data = Read-StandInData
    # Exchange names an assignment after the role and the user, unless -Name is given.
    if (-not $Name) { $Name = $Role + '-' + ($User -split '\\')[-1] }
    $assignments = @(Get-Prop $data 'RoleAssignments' | Where-Object { $null -ne $_ })
    if ($assignments | Where-Object { (Get-Prop $_ 'Name') -eq $Name -or ((Get-Prop $_ 'Role') -eq $Role -and (Get-Prop $_ 'RoleAssigneeName') -eq $User) }) {
        return Write-StandInError $PSCmdlet "The role assignment couldn't be created because '$User' is already assigned the role '$Role' as '$Name'." $Name
    }
    $assignment = [pscustomobject][ordered]@{ Name = $Name; Role = $Role; RoleAssigneeName = $User }
    Set-Prop $data 'RoleAssignments' @($assignments + $assignment)
    Save-StandInData $data
    $assignment
}

function Get-ManagementRoleAssignment {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)] [string] $Identity,
        [string] $Role,
        [string] $RoleAssignee
    )
    Get-Prop (Read-StandInData) 'RoleAssignments' | Where-Object {
        $null -ne $_ -and (-not $Identity -or (Get-Prop $_ 'Name') -eq $Identity) -and
        (-not $Role -or (Get-Prop $_ 'Role') -eq $Role) -and (-not $RoleAssignee -or (Get-Prop $_ 'RoleAssigneeName') -eq $RoleAssignee) }
}

function New-Mailbox {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)] [string] $Name,
        [Parameter(Mandatory)] [string] $UserPrincipalName,
        [Parameter(Mandatory)] [securestring] $Password,
        [string] $OrganizationalUnit
    )
    $data = Read-StandInData
    $mailboxes = Get-StandInMailboxes $data
    if ($mailboxes | Where-Object { (Get-Prop $_ 'Name') -eq $Name }) {
        return Write-StandInError $PSCmdlet "The name '$Name' is already being used. Please try another name." $Name
    }
    if ($mailboxes | Where-Object { (Get-Prop $_ 'UserPrincipalName') -eq $UserPrincipalName }) {
        return Write-StandInError $PSCmdlet "The user principal name '$UserPrincipalName' is already being used. Please try another one." $UserPrincipalName
    }
    # The password only creates the account; the stand-in keeps none.
    $mbx = [pscustomobject][ordered]@{
        Name = $Name; Alias = ($UserPrincipalName -split '@')[0]; DisplayName = $Name; UserPrincipalName = $UserPrincipalName
        OrganizationalUnit = $OrganizationalUnit; RecipientTypeDetails = 'UserMailbox'; WhenCreated = (Get-Date).ToString('s')
    }
    Set-Prop $data 'Mailboxes' @($mailboxes + $mbx)
    Save-StandInData $data
    ConvertTo-MailboxOutput $mbx
}

# --- mailbox data jobs -----------------------------------------------------------------

# Output form of one record of a mailbox (its statistics, its booking settings): Identity, the
# mailbox's $MailboxKeys, then the record's own properties.
function ConvertTo-MailboxRecord($Mailbox, $Record, [string[]] $MailboxKeys = @()) {
    $o = [ordered]@{ Identity = Get-Prop $Mailbox 'Name' }
    foreach ($key in $MailboxKeys) { $o[$key] = Get-Prop $Mailbox $key }
    if ($Record) { foreach ($p in $Record.PSObject.Properties) { $o[$p.Name] = $p.Value } }
    [pscustomobject]$o
}

function Get-MailboxStatistics {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [switch] $Archive
    )
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Identity
        if (-not $mbx) { return }
        $stats = Get-Prop $mbx ($Archive ? 'ArchiveStatistics' : 'Statistics')
        if ($Archive -and -not $stats) {
            Write-StandInError $PSCmdlet "The mailbox '$Identity' doesn't have an archive." $Identity 'InvalidOperation'
            return
        }
        ConvertTo-MailboxRecord $mbx $stats 'DisplayName', 'Database', 'ServerName'
    }
}

function Get-CalendarProcessing {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity)
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Identity
        if ($mbx) { ConvertTo-MailboxRecord $mbx (Get-Prop $mbx 'CalendarProcessing') }
    }
}

# Exchange 2007's form of Get-CalendarProcessing.
function Get-MailboxCalendarSettings {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity)
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Identity
        if ($mbx) { ConvertTo-MailboxRecord $mbx (Get-Prop $mbx 'CalendarSettings') }
    }
}

function Get-InboxRule {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)] [string] $Mailbox)
    begin { $data = Read-StandInData }
    process {
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $Mailbox
        if (-not $mbx) { return }
        $priority = 0
        foreach ($rule in @(Get-Prop $mbx 'InboxRules' | Where-Object { $null -ne $_ })) {
            $priority++
            $o = [ordered]@{ MailboxOwnerId = Get-Prop $mbx 'Name'; Identity = "$(Get-Prop $mbx 'Name')\$(Get-Prop $rule 'Name')"
                Enabled = $true; Priority = $priority }
            foreach ($p in $rule.PSObject.Properties) { $o[$p.Name] = $p.Value }
            foreach ($key in 'ForwardTo', 'ForwardAsAttachmentTo', 'RedirectTo') { $o[$key] = [string[]]@(Get-Prop $rule $key | Where-Object { $null -ne $_ }) }
            [pscustomobject]$o
        }
    }
}

# -Identity is 'mailbox:\folder\subfolder', the folder being Folders[].FolderPath "/folder/subfolder".
function Get-MailboxFolderPermission {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity)
    begin { $data = Read-StandInData }
    process {
        $mailboxId, $path = $Identity -split ':\\', 2
        $mbx = Resolve-StandInMailbox $PSCmdlet $data $mailboxId
        if (-not $mbx) { return }
        $folderPath = '/' + ("$path" -replace '\\', '/').Trim('/')
        $folder = @(Get-Prop $mbx 'Folders' | Where-Object { $null -ne $_ -and (Get-Prop $_ 'FolderPath') -eq $folderPath }) | Select-Object -First 1
        if (-not $folder) {
            Write-StandInError $PSCmdlet "The operation couldn't be performed because '$Identity' couldn't be found." $Identity 'ObjectNotFound'
            return
        }
        foreach ($perm in @(Get-Prop $folder 'Permissions' | Where-Object { $null -ne $_ })) {
            [pscustomobject][ordered]@{
                Identity     = "$(Get-Prop $mbx 'Name'):$($folderPath -replace '/', '\')"
                FolderName   = Get-Prop $folder 'Name'
                User         = Get-Prop $perm 'User'
                AccessRights = [string[]]@(Get-Prop $perm 'AccessRights')
                IsValid      = $true
            }
        }
    }
}

# --- audit log searches ----------------------------------------------------------------

# Entries of $Entries whose $DateKey falls between StartDate and EndDate (either may be absent),
# newest first, with that date as [datetime].
function Select-StandInAuditEntries($Entries, [string] $DateKey, $StartDate, $EndDate) {
    @($Entries | Where-Object { $null -ne $_ -and (Get-Prop $_ $DateKey) } | ForEach-Object {
            $o = [ordered]@{}
            foreach ($p in $_.PSObject.Properties) { $o[$p.Name] = $p.Value }
            $o[$DateKey] = [datetime](Get-Prop $_ $DateKey)
            [pscustomobject]$o
        } | Where-Object { ($null -eq $StartDate -or $_.$DateKey -ge $StartDate) -and ($null -eq $EndDate -or $_.$DateKey -le $EndDate) } |
        Sort-Object $DateKey -Descending)
}

function Search-MailboxAuditLog {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)] [string] $Identity,
        [Nullable[datetime]] $StartDate,
        [Nullable[datetime]] $EndDate,
        [switch] $ShowDetails
    )
    $data = Read-StandInData
    $mailboxes = if ($Identity) { Resolve-StandInMailbox $PSCmdlet $data $Identity } else { Get-StandInMailboxes $data }
    foreach ($mbx in @($mailboxes)) {
        $entries = Select-StandInAuditEntries (Get-Prop $mbx 'AuditLog') 'LastAccessed' $StartDate $EndDate
        $owner = [ordered]@{ MailboxIdentity = Get-Prop $mbx 'Name'; MailboxResolvedOwnerName = Get-Prop $mbx 'DisplayName'
            MailboxOwnerUPN = Get-Prop $mbx 'UserPrincipalName' }
        if ($ShowDetails) {
            # One record per entry, carrying its mailbox's owner.
            foreach ($e in $entries) {
                $o = [ordered]@{} + $owner
                foreach ($p in $e.PSObject.Properties) { $o[$p.Name] = $p.Value }
                [pscustomobject]$o
            }
        } elseif ($entries.Count -gt 0) {
            # Without -ShowDetails, one summary per mailbox: its latest access.
            $owner.LastAccessed = $entries[0].LastAccessed
            [pscustomobject]$owner
        }
    }
}

function Search-AdminAuditLog {
    [CmdletBinding()]
    param(
        [Nullable[datetime]] $StartDate,
        [Nullable[datetime]] $EndDate
    )
    foreach ($e in (Select-StandInAuditEntries (Get-Prop (Read-StandInData) 'AdminAuditLogs') 'RunDate' $StartDate $EndDate)) {
        Set-Prop $e 'CmdletParameters' ([string[]]@(Get-Prop $e 'CmdletParameters' | Where-Object { $null -ne $_ }))
        $e
    }
}

# --- public folders --------------------------------------------------------------------

# A public folder's path: its ParentPath and Name, e.g. "\Sales\East".
function Get-StandInPublicFolderPath($Folder) {
    ([string](Get-Prop $Folder 'ParentPath')).TrimEnd('\') + '\' + (Get-Prop $Folder 'Name')
}

# The public folder that -Identity names (its EntryID or path) and, with -Recurse, the folders
# below it; the root '\' (or no identity) holds them all. An unknown identity is written as a
# non-terminating error through the calling cmdlet.
function Resolve-StandInPublicFolder($Cmdlet, $Data, [string] $Identity, [switch] $Recurse) {
    $folders = @(Get-Prop $Data 'PublicFolders' | Where-Object { $null -ne $_ })
    if (-not $Identity -or $Identity -eq '\') { if ($Recurse) { $folders }; return }
    $found = @($folders | Where-Object { (Get-Prop $_ 'EntryID') -eq $Identity -or (Get-StandInPublicFolderPath $_) -eq $Identity })
    if ($found.Count -eq 0) {
        Write-StandInError $Cmdlet "The operation couldn't be performed because object '$Identity' couldn't be found." $Identity 'ObjectNotFound'
        return
    }
    $path = Get-StandInPublicFolderPath $found[0]
    $found[0]
    if ($Recurse) { $folders | Where-Object { (Get-StandInPublicFolderPath $_).StartsWith($path + '\') } }
}

function Get-PublicFolder {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [switch] $Recurse,
        [string] $Server    # every server holds the whole hierarchy
    )
    begin { $data = Read-StandInData }
    process {
        foreach ($f in @(Resolve-StandInPublicFolder $PSCmdlet $data $Identity -Recurse:$Recurse)) {
            [pscustomobject][ordered]@{
                Identity   = Get-StandInPublicFolderPath $f
                Name       = Get-Prop $f 'Name'
                ParentPath = Get-Prop $f 'ParentPath'
                EntryID    = Get-Prop $f 'EntryID'
                Replicas   = [string[]]@(Get-Prop $f 'Replicas' | Where-Object { $null -ne $_ })
            }
        }
    }
}

function Get-PublicFolderStatistics {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $Server,
        [object] $ResultSize
    )
    begin { $data = Read-StandInData }
    process {
        $folders = @(Resolve-StandInPublicFolder $PSCmdlet $data $Identity -Recurse:(-not $Identity))
        # Statistics come from the replicas on -Server.
        if ($Server) { $folders = @($folders | Where-Object { @(Get-Prop $_ 'Replicas') | Where-Object { "$_".Split('\')[0] -eq $Server } }) }
        if ($null -ne $ResultSize -and "$ResultSize" -ne 'Unlimited') { $folders = @($folders | Select-Object -First ([int]"$ResultSize")) }
        foreach ($f in $folders) {
            $time = Get-Prop $f 'LastModificationTime'
            [pscustomobject][ordered]@{
                Name                 = Get-Prop $f 'Name'
                FolderPath           = Get-StandInPublicFolderPath $f
                EntryID              = Get-Prop $f 'EntryID'
                ItemCount            = [int](Get-Prop $f 'ItemCount')
                TotalItemSize        = [string](Get-Prop $f 'TotalItemSize')
                LastModificationTime = if ($time) { [datetime]$time } else { $null }
            }
        }
    }
}

# Rows of one permission list of the folder that -Identity names: $Key is
# AdministrativePermissions or ClientPermissions.
function Get-StandInPublicFolderPermission($Cmdlet, $Data, [string] $Identity, [string] $Key) {
    foreach ($f in @(Resolve-StandInPublicFolder $Cmdlet $Data $Identity)) {
        foreach ($perm in @(Get-Prop $f $Key | Where-Object { $null -ne $_ })) {
            $o = [ordered]@{ Identity = Get-StandInPublicFolderPath $f; User = [string](Get-Prop $perm 'User'); AccessRights = [string[]]@(Get-Prop $perm 'AccessRights') }
            if ($Key -eq 'AdministrativePermissions') {
                $o.InheritanceType = [string](Get-Prop $perm 'InheritanceType')
                $o.IsInherited = [bool](Get-Prop $perm 'IsInherited')
                $o.Deny = [bool](Get-Prop $perm 'Deny')
            }
            [pscustomobject]$o
        }
    }
}

function Get-PublicFolderAdministrativePermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $Server    # the server read from; each holds the whole hierarchy
    )
    begin { $data = Read-StandInData }
    process { Get-StandInPublicFolderPermission $PSCmdlet $data $Identity 'AdministrativePermissions' }
}

function Get-PublicFolderClientPermission {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)] [string] $Identity,
        [string] $Server    # the server read from; each holds the whole hierarchy
    )
    begin { $data = Read-StandInData }
    process { Get-StandInPublicFolderPermission $PSCmdlet $data $Identity 'ClientPermissions' }
}
