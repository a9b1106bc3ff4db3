# Stands in for IIS and its WebAdministration module, which are not on these machines. It offers
# only what the agent's IIS scripts call, and keeps IIS's state in plain files under
# $env:IIS_STUB_STATE, by default the folder "state" beside this file, which the IIS: drive maps:
#   AppPools/<pool>/                   one folder a pool
#   Sites/<site>/                      one folder a site, with a file a property: physicalPath,
#                                      applicationPool, state (Stopped or Started), bindings (a
#                                      line each: protocol bindingInformation [thumbprint store])
#                                      and each authentication section's enabled flag
#   Sites/<site>/<path>/               an application or virtual directory: type, physicalPath,
#                                      applicationPool
# A call on a site that does not exist, or New-Item on an item that exists without -Force, writes
# an error, as IIS does.

$script:StateRoot = if ($env:IIS_STUB_STATE) { $env:IIS_STUB_STATE } else { Join-Path $PSScriptRoot 'state' }
$null = Microsoft.PowerShell.Management\New-Item -ItemType Directory -Force -Path (Join-Path $script:StateRoot 'AppPools'), (Join-Path $script:StateRoot 'Sites')
if (-not (Get-PSDrive -Name IIS -ErrorAction SilentlyContinue)) {
    $null = New-PSDrive -Name IIS -PSProvider FileSystem -Root $script:StateRoot -Scope Global
}

function Get-StatePath([string]$IisPath) {
    $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($IisPath)
}

function Get-SitePath([string]$Name) {
    $site = Join-Path $script:StateRoot 'Sites' $Name
    if (Test-Path -LiteralPath $site) { return $site }
    Write-Error "Cannot find site '$Name'." -Category ObjectNotFound
}

function New-Item {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [string]$Name, [string]$Type, [string]$PhysicalPath, [switch]$Force)
    if ($Name) { $Path = "$Path\$Name" }
    $item = Get-StatePath $Path
    if (-not (Test-Path -LiteralPath (Split-Path $item -Parent))) {
        Write-Error "Cannot find the parent of '$Path'." -Category ObjectNotFound
        return
    }
    # As IIS does, an item that exists is only replaced with -Force.
    if ((Test-Path -LiteralPath $item) -and -not $Force) {
        Write-Error "'$Path' already exists; use -Force to replace it." -Category ResourceExists
        return
    }
    $null = Microsoft.PowerShell.Management\New-Item -ItemType Directory -Force -Path $item
    Set-Content -LiteralPath (Join-Path $item 'type') -Value $Type
    if ($PhysicalPath) { Set-Content -LiteralPath (Join-Path $item 'physicalPath') -Value $PhysicalPath }
}

function Set-ItemProperty {
    [CmdletBinding()]
    param([string]$Path, [string]$Name, [string]$Value)
    $item = Get-StatePath $Path
    if (-not (Test-Path -LiteralPath $item)) {
        Write-Error "Cannot find path '$Path' because it does not exist." -Category ObjectNotFound
        return
    }
    # IIS attribute names are camelCase; ApplicationPool and applicationPool name one property.
    Set-Content -LiteralPath (Join-Path $item ($Name.Substring(0, 1).ToLowerInvariant() + $Name.Substring(1))) -Value $Value
}

function New-Website {
    [CmdletBinding()]
    param([string]$Name, [int]$Port, [string]$IPAddress, [string]$HostHeader, [string]$PhysicalPath, [string]$ApplicationPool)
    $site = Join-Path $script:StateRoot 'Sites' $Name
    $null = Microsoft.PowerShell.Management\New-Item -ItemType Directory -Force -Path $site
    Set-Content -LiteralPath (Join-Path $site 'physicalPath') -Value $PhysicalPath
    Set-Content -LiteralPath (Join-Path $site 'applicationPool') -Value $ApplicationPool
    Set-Content -LiteralPath (Join-Path $site 'bindings') -Value "http ${IPAddress}:${Port}:$HostHeader"
    Set-Content -LiteralPath (Join-Path $site 'state') -Value 'Stopped'
}

function Get-WebBinding {
    [CmdletBinding()]
    param([string]$Name, [int]$Port, [string]$Protocol)
    $site = Get-SitePath $Name
    if (-not $site) { return }
    $file = Join-Path $site 'bindings'
    foreach ($line in @(Get-Content -LiteralPath $file -ErrorAction SilentlyContinue)) {
        $fields = $line -split ' '
        if ($Protocol -and $fields[0] -ne $Protocol) { continue }
        if ($Port -and ($fields[1] -split ':')[1] -ne "$Port") { continue }
        $binding = [pscustomobject]@{ protocol = $fields[0]; bindingInformation = $fields[1]; bindingsFile = $file }
        $binding | Add-Member -MemberType ScriptMethod -Name AddSslCertificate -Value {
            param([string]$Thumbprint, [string]$StoreName)
            $binding = $this
            $lines = @(Get-Content -LiteralPath $binding.bindingsFile) | ForEach-Object {
                $fields = $_ -split ' '
                if ($fields[0] -eq $binding.protocol -and $fields[1] -eq $binding.bindingInformation) {
                    "$($fields[0]) $($fields[1]) $Thumbprint $StoreName"
                } else { $_ }
            }
            Set-Content -LiteralPath $binding.bindingsFile -Value $lines
        }
        $binding
    }
}

function Remove-WebBinding {
    [CmdletBinding()]
    param([string]$Name, [string]$BindingInformation, [string]$Protocol)
    $site = Get-SitePath $Name
    if (-not $site) { return }
    $file = Join-Path $site 'bindings'
    $kept = @(Get-Content -LiteralPath $file -ErrorAction SilentlyContinue) | Where-Object {
        $fields = $_ -split ' '
        -not ($fields[0] -eq $Protocol -and $fields[1] -eq $BindingInformation)
    }
    Set-Content -LiteralPath $file -Value @($kept)
}

function New-WebBinding {
    [CmdletBinding()]
    param([string]$Name, [string]$Protocol, [string]$IPAddress, [int]$Port, [string]$HostHeader)
    $site = Get-SitePath $Name
    if (-not $site) { return }
    Add-Content -LiteralPath (Join-Path $site 'bindings') -Value "$Protocol ${IPAddress}:${Port}:$HostHeader"
}

function Set-WebConfigurationProperty {
    [CmdletBinding()]
    param([string]$Filter, [string]$Name, [object]$Value, [string]$PSPath, [string]$Location)
    $site = Get-SitePath $Location
    if (-not $site) { return }
    # The section's last segment names the file, e.g. anonymousAuthentication.
    Set-Content -LiteralPath (Join-Path $site ($Filter -split '/')[-1]) -Value "$Value".ToLowerInvariant()
}

function Start-Website {
    [CmdletBinding()]
    param([string]$Name)
    $site = Get-SitePath $Name
    if (-not $site) { return }
    Set-Content -LiteralPath (Join-Path $site 'state') -Value 'Started'
}

Export-ModuleMember -Function New-Item, Set-ItemProperty, New-Website, Get-WebBinding, Remove-WebBinding, New-WebBinding, Set-WebConfigurationProperty, Start-Website
