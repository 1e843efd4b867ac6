# Post-format test: one section for each item of the menu's card, then the summary is saved.
$ErrorActionPreference = 'Stop'
$Host.UI.RawUI.WindowTitle = 'Test post-formateo'
$resumen = New-Object System.Collections.Generic.List[string]
$resumen.Add("Test post-formateo - $env:COMPUTERNAME - $(Get-Date -Format 'yyyy-MM-dd HH:mm')")

function Seccion($titulo) { Write-Host "`n== $titulo ==" -ForegroundColor Cyan }
function Resultado($seccion, $ok, $detalle) {
    $linea = '[{0}] {1}: {2}' -f $(if ($ok) { 'OK' } else { 'FALLA' }), $seccion, $detalle
    Write-Host $linea -ForegroundColor $(if ($ok) { 'Green' } else { 'Red' })
    $resumen.Add($linea)
}
function Pregunta($texto) {
    $Host.UI.RawUI.FlushInputBuffer()
    do { $r = (Read-Host "$texto (S/N)").Trim().ToUpper() } until ($r -eq 'S' -or $r -eq 'N')
    $r -eq 'S'
}
# An error in one section is reported as its FALLA and the test goes on.
function Probar($seccion, [scriptblock]$bloque) {
    Seccion $seccion
    try { & $bloque } catch { Resultado $seccion $false $_.Exception.Message }
}

Probar 'Licencias' {
    $productos = @(Get-CimInstance SoftwareLicensingProduct -Filter 'PartialProductKey IS NOT NULL' | Sort-Object { $_.Name -notlike 'Windows*' })
    if (-not $productos) { Resultado 'Licencias' $false 'Ningún producto con clave' }
    # LicenseStatus 1 is activated.
    foreach ($p in $productos) { Resultado 'Licencias' ($p.LicenseStatus -eq 1) ('{0} (estado {1})' -f $p.Name, $p.LicenseStatus) }
}

Probar 'Batería' {
    $bateria = Get-CimInstance Win32_Battery | Select-Object -First 1
    if (-not $bateria) { Resultado 'Batería' $true 'Sin batería'; return }
    $detalle = "carga $($bateria.EstimatedChargeRemaining) %"
    $diseno = (Get-CimInstance -Namespace root/wmi BatteryStaticData -ErrorAction SilentlyContinue | Select-Object -First 1).DesignedCapacity
    $plena = (Get-CimInstance -Namespace root/wmi BatteryFullChargedCapacity -ErrorAction SilentlyContinue | Select-Object -First 1).FullChargedCapacity
    if (-not ($diseno -and $plena)) { Resultado 'Batería' $true "$detalle, desgaste sin datos"; return }
    # A battery that holds less than 60 % of its design capacity is worn out.
    $desgaste = [math]::Round(100 - 100 * $plena / $diseno)
    Resultado 'Batería' ($desgaste -lt 40) "$detalle, desgaste $desgaste % ($plena de $diseno mWh)"
}

Probar 'Disco' {
    foreach ($d in Get-PhysicalDisk) {
        Resultado 'Disco' ("$($d.HealthStatus)" -eq 'Healthy') ('{0}, {1}, {2:N0} GB, salud {3}' -f $d.FriendlyName, $d.MediaType, ($d.Size / 1GB), $d.HealthStatus)
    }
}

Probar 'Video' {
    foreach ($v in Get-CimInstance Win32_VideoController) {
        # display.inf is Windows' basic display driver: no driver of the card is installed.
        Resultado 'Video' ($v.InfFilename -ne 'display.inf') ('{0}, controlador {1}, {2}x{3}' -f $v.Name, $v.DriverVersion, $v.CurrentHorizontalResolution, $v.CurrentVerticalResolution)
    }
}

Probar 'Webcam' {
    $camaras = @(Get-PnpDevice -PresentOnly | Where-Object { $_.Class -eq 'Camera' -or $_.Class -eq 'Image' })
    if (-not $camaras) { Resultado 'Webcam' $false 'No se encontró ninguna cámara'; return }
    $camaras | ForEach-Object { Write-Host "  $($_.FriendlyName)" }
    Start-Process 'microsoft.windows.camera:'
    Resultado 'Webcam' (Pregunta '¿Se ve la imagen de la cámara?') (($camaras | ForEach-Object { $_.FriendlyName }) -join ', ')
}

Probar 'Audio' {
    $wav = Join-Path $env:SystemRoot 'Media\tada.wav'
    (New-Object System.Media.SoundPlayer $wav).PlaySync()
    Resultado 'Audio' (Pregunta '¿Se escuchó el sonido?') $wav
}

Probar 'Teclado' {
    Write-Host 'Presione cada tecla; Esc termina.'
    $Host.UI.RawUI.FlushInputBuffer()
    while (($tecla = [Console]::ReadKey($true)).Key -ne 'Escape') { Write-Host "  $($tecla.Key)" }
    Resultado 'Teclado' (Pregunta '¿Respondieron todas las teclas?') 'teclas mostradas por nombre'
}

Seccion 'Resumen'
try {
    $archivo = Join-Path $env:CYDARIX_EXE_DIR ('{0}_{1:yyyy-MM-dd_HHmm}.txt' -f $env:COMPUTERNAME, (Get-Date))
    $resumen | Set-Content -Path $archivo -Encoding UTF8; Write-Host "Guardado en $archivo"
} catch { Write-Host "No se pudo guardar: $($_.Exception.Message)" -ForegroundColor Red }
Write-Host 'Presione una tecla para cerrar.'
[void][Console]::ReadKey($true)
