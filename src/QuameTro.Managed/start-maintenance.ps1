<#
 Starts the maintenance program the way its Main accepts, for the SYSTEM tasks that run this script
 from the maintenance folder: a copy of the installed maintenance\QuameTro.Managed.exe in a new
 maintenance-state\run-<GUID> folder, run with DOTNET_BUNDLE_EXTRACT_BASE_DIR set to
 maintenance-state\bundle. -Health runs the bundle health probe (--bundle-health); without it the
 copy runs scheduled maintenance. The copy's exit code is this script's, and its folder is removed
 once it has exited.
#>
param([switch]$Health)
$ErrorActionPreference = 'Stop'
$Root = Join-Path ([Environment]::GetFolderPath('ProgramFiles')) 'QuameTro'
$Private = Join-Path $Root 'maintenance-state'
$Bundle = Join-Path $Private 'bundle'
$Run = Join-Path $Private ('run-' + [guid]::NewGuid().ToString('N'))
$Exe = Join-Path $Run 'QuameTro.Managed.exe'
# Both folders inherit the SYSTEM-only access of maintenance-state, which Main checks.
New-Item -ItemType Directory -Force -Path $Bundle, $Run | Out-Null
try {
    Copy-Item -LiteralPath (Join-Path $Root 'maintenance\QuameTro.Managed.exe') -Destination $Exe
    $env:DOTNET_BUNDLE_EXTRACT_BASE_DIR = $Bundle
    $Arguments = if ($Health) { @('--bundle-health') } else { @() }
    & $Exe @Arguments
    $Code = $LASTEXITCODE
}
finally {
    Remove-Item -LiteralPath $Run -Recurse -Force -ErrorAction SilentlyContinue
}
exit $Code
