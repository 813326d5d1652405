@{
    RootModule        = 'Microsoft.Exchange.Management.PowerShell.Admin.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = '6f0c2a3e-2d51-4b7e-9a43-1c8e5b7d9f20'
    Author            = 'Tests'
    Description       = 'Stand-in for an Exchange server''s management cmdlets, backed by a JSON file named by $env:EXCHANGE_STANDIN_DATA.'
    PowerShellVersion = '7.0'
    FunctionsToExport = @(
        'Get-Mailbox'
        'Get-MailboxPermission'
        'Get-AdminAuditLogConfig'
        'Set-AdminAuditLogConfig'
        'Get-MailboxDatabase'
        'Search-MailboxAuditLog'
        'Search-AdminAuditLog'
        'Add-MailboxFolderPermission'
        'Add-MailboxPermission'
        'Add-ADPermission'
        'Get-ADPermission'
        'New-ManagementRoleAssignment'
        'Get-ManagementRoleAssignment'
        'New-Mailbox'
        'Get-MailboxStatistics'
        'Get-CalendarProcessing'
        'Get-MailboxCalendarSettings'
        'Get-InboxRule'
        'Get-MailboxFolderPermission'
        'Get-PublicFolder'
        'Get-PublicFolderStatistics'
        'Get-PublicFolderAdministrativePermission'
        'Get-PublicFolderClientPermission'
    )
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
