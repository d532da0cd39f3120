# Makes Windows trust CastScreen.cer, the certificate beside this script that signs CastScreen.msix,
# so that the package installs. It needs an administrator: Install-CastScreen.ps1 starts it elevated.
$ErrorActionPreference = 'Stop'
try {
    Import-Certificate -FilePath (Join-Path $PSScriptRoot 'CastScreen.cer') -CertStoreLocation 'Cert:\LocalMachine\TrustedPeople' | Out-Null
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
