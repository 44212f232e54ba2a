# Run elevated by the tray's Uninstall (as -EncodedCommand): hands removal to the maintenance
# program, which has every tray report and exit, then removes the product. It does not wait.
$maintenance = Join-Path $env:ProgramFiles 'QuameTro\maintenance\QuameTro.Managed.exe'
# The elevated program unpacks its parts into the SYSTEM-only folder, not this user's temp folder.
$env:DOTNET_BUNDLE_EXTRACT_BASE_DIR = Join-Path $env:ProgramFiles 'QuameTro\maintenance-state\bundle'
Start-Process -FilePath $maintenance -ArgumentList '--uninstall' -WindowStyle Hidden
