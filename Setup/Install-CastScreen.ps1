# Installs CastScreen from the files that the setup extracts beside this script. Each step writes
# a line PROGRESS|<percent>|<text> to standard output for the setup's progress bar; a failure exits
# with code 1 and the reason on standard error.
param([int]$Desktop = 1, [int]$Startup = 1)

$ErrorActionPreference = 'Stop'
$Name = 'SampleStudio.SecondScreen'
$App = 'shell:AppsFolder\SampleStudio.SecondScreen_0000000000000!SecondScreen'
$Extensions = '.jpg', '.jpeg', '.png', '.bmp', '.gif', '.tif', '.tiff', '.mp4', '.mov', '.wmv', '.avi', '.m4v', '.mpg', '.mpeg', '.mkv', '.webm'

function Run([string]$File, [string]$Arguments, [string]$Verb = 'Open') {
    $process = Start-Process -FilePath $File -ArgumentList $Arguments -Verb $Verb -Wait -PassThru
    if ($process.ExitCode -ne 0) { throw "$File $Arguments exited with code $($process.ExitCode)." }
}

try {
    Write-Output 'PROGRESS|20|Verifying installation files...'
    $package = Join-Path $PSScriptRoot 'CastScreen.msix'
    $certificate = Join-Path $PSScriptRoot 'CastScreen.cer'
    $trust = Join-Path $PSScriptRoot 'Trust-Certificate.ps1'
    foreach ($file in $package, $certificate, $trust) {
        if (-not (Test-Path -LiteralPath $file)) { throw "Missing installation file: $file" }
    }
    $thumbprint = (New-Object System.Security.Cryptography.X509Certificates.X509Certificate2 $certificate).Thumbprint
    if (-not (Test-Path "Cert:\LocalMachine\TrustedPeople\$thumbprint")) {
        # Only trusting the certificate for the machine needs an administrator.
        Run (Join-Path $PSHOME 'powershell.exe') "-NoProfile -ExecutionPolicy Bypass -File `"$trust`"" 'RunAs'
    }

    Write-Output 'PROGRESS|35|Closing the previous version...'
    $previous = Get-AppxPackage -Name $Name
    if ($previous) { Run (Join-Path $previous.InstallLocation 'CastScreen.exe') '--quit' }

    Write-Output 'PROGRESS|50|Installing CastScreen...'
    Add-AppxPackage -Path $package -ForceApplicationShutdown
    $exe = Join-Path (Get-AppxPackage -Name $Name).InstallLocation 'CastScreen.exe'

    Write-Output 'PROGRESS|75|Registering the context menu...'
    # --register removes the program's context menus too, so it runs before they are written.
    if ($Startup -eq 1) { Run $exe '--register' }
    else { Remove-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'CastScreen', 'SecondScreenAV' -ErrorAction SilentlyContinue }
    foreach ($extension in $Extensions) {
        $verb = "HKCU:\Software\Classes\SystemFileAssociations\$extension\shell\SecondScreenAV"
        New-Item -Path "$verb\command" -Force | Out-Null
        Set-Item -LiteralPath $verb -Value 'แสดงในจอเสริม'
        Set-Item -LiteralPath "$verb\command" -Value "`"$exe`" --show auto `"%1`""
    }

    Write-Output 'PROGRESS|90|Creating shortcuts...'
    if ($Desktop -eq 1) {
        $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path ([Environment]::GetFolderPath('Desktop')) 'CastScreen.lnk'))
        $shortcut.TargetPath = 'explorer.exe'
        $shortcut.Arguments = $App
        $shortcut.Save()
    }

    Write-Output 'PROGRESS|100|Installation complete.'
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
