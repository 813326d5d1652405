# Stand-in for Windows servers' WMI (Get-WmiObject), used by the InvokeCmd jobs.
# It answers from the "Servers" key of the Exchange stand-in's JSON file, named by
# $env:EXCHANGE_STANDIN_DATA (its shape is defined at the top of the Exchange module's .psm1).
# An unknown server fails as an unreachable one does on Windows.

$WmiClasses = @{ Win32_Volume = 'Volumes'; Win32_OperatingSystem = 'OperatingSystem'; Win32_Processor = 'Processors' }

function Get-WmiObject {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)] [string] $Class,
        [string] $ComputerName,
        [pscredential] $Credential,
        [string] $Filter
    )
    $data = Get-Content -LiteralPath $env:EXCHANGE_STANDIN_DATA -Raw | ConvertFrom-Json -DateKind String
    $server = $data.PSObject.Properties['Servers'].Value | Where-Object { $_.Name -eq $ComputerName }
    if (-not $server) {
        $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new(
                [System.Runtime.InteropServices.COMException]::new('The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)', -2147023174),
                'GetWMICOMException', [System.Management.Automation.ErrorCategory]::InvalidOperation, $ComputerName))
        return
    }
    if (-not $WmiClasses.ContainsKey($Class)) { throw "Invalid class `"$Class`"" }
    foreach ($object in @($server.PSObject.Properties[$WmiClasses[$Class]].Value)) {
        if ($null -eq $object) { continue }
        # WQL -Filter: equality terms joined by OR, e.g. "DriveLetter = 'C:' OR DriveLetter = 'E:'".
        $match = -not $Filter
        foreach ($term in $(if ($Filter) { $Filter -split '\s+OR\s+' })) {
            if ($term -notmatch "^\s*(\w+)\s*=\s*'([^']*)'\s*$") { throw 'Invalid query' }
            if ([string]$object.PSObject.Properties[$Matches[1]]?.Value -eq $Matches[2]) { $match = $true }
        }
        if ($match) { $object }
    }
}
