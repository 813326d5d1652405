@{
    RootModule        = 'WindowsServerWmi.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = '3b7d9e41-8c25-4f0a-b6d2-5e1f7a9c2d84'
    Author            = 'Tests'
    Description       = 'Stand-in for Windows servers'' WMI (Get-WmiObject), backed by the Servers key of the JSON file named by $env:EXCHANGE_STANDIN_DATA.'
    PowerShellVersion = '7.0'
    FunctionsToExport = @('Get-WmiObject')
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
