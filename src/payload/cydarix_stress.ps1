# Temperatures and stress: loads the CPU and the graphics card, shows the temperatures and cuts the
# load off at 90 °C, after 10 minutes or when the window is closed.
Add-Type -AssemblyName PresentationFramework
$limite = 90
$duracion = [TimeSpan]::FromMinutes(10)
$inicio = Get-Date
$maximos = @{}
$script:cortado = $false

# One busy loop for each logical processor.
$trabajos = 1..[Environment]::ProcessorCount | ForEach-Object { Start-Job { while ($true) { } } }

# A hardware-rendered window whose large blurred shapes keep the graphics card busy.
$ventana = [Windows.Markup.XamlReader]::Parse(@'
<Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" Title="Temperaturas y estrés"
        WindowState="Maximized" Background="#0B1220">
  <Grid>
    <Canvas Name="Lienzo"/>
    <StackPanel VerticalAlignment="Center" HorizontalAlignment="Center">
      <TextBlock Name="Lectura" Foreground="#F1F5F9" FontSize="30" TextAlignment="Center" Text="Leyendo sensores..."/>
      <TextBlock Name="Aviso" Foreground="#FB7185" FontSize="22" TextAlignment="Center"/>
    </StackPanel>
  </Grid>
</Window>
'@)
$lienzo = $ventana.FindName('Lienzo'); $lectura = $ventana.FindName('Lectura'); $aviso = $ventana.FindName('Aviso')
$colores = '#5EC4B6', '#A78BFA', '#FB7185', '#38BDF8'
for ($i = 0; $i -lt 16; $i++) {
    $forma = New-Object Windows.Shapes.Ellipse -Property @{ Width = 500; Height = 500; Opacity = 0.5
        Fill = (New-Object Windows.Media.BrushConverter).ConvertFromString($colores[$i % 4])
        Effect = New-Object Windows.Media.Effects.BlurEffect -Property @{ Radius = 120 } }
    [void]$lienzo.Children.Add($forma)
    foreach ($eje in @([Windows.Controls.Canvas]::LeftProperty, 1600), @([Windows.Controls.Canvas]::TopProperty, 900)) {
        $animacion = New-Object Windows.Media.Animation.DoubleAnimation -Property @{ From = -300; To = $eje[1]
            Duration = [TimeSpan]::FromSeconds((Get-Random -Minimum 2.0 -Maximum 6.0)); AutoReverse = $true
            RepeatBehavior = [Windows.Media.Animation.RepeatBehavior]::Forever }
        $forma.BeginAnimation($eje[0], $animacion)
    }
}

# Readings in °C by name: the CPU from ACPI (tenths of kelvin), the graphics card from nvidia-smi.
function Leer {
    $t = @{}
    $zonas = Get-CimInstance -Namespace root/wmi MSAcpi_ThermalZoneTemperature -ErrorAction SilentlyContinue
    if ($zonas) { $t['CPU'] = ($zonas | ForEach-Object { $_.CurrentTemperature / 10 - 273.15 } | Measure-Object -Maximum).Maximum }
    if (Get-Command nvidia-smi -ErrorAction SilentlyContinue) {
        $gpu = @(nvidia-smi --query-gpu=temperature.gpu --format=csv,noheader,nounits 2>$null)
        if ($LASTEXITCODE -eq 0 -and $gpu) { $t['Placa de video'] = [double]$gpu[0] }
    }
    $t
}

function Cortar($motivo) {
    if ($script:cortado) { return }
    $script:cortado = $true
    $reloj.Stop()
    $trabajos | Stop-Job -PassThru | Remove-Job
    $lienzo.Children.Clear()
    $aviso.Text = "Carga detenida. $motivo"
    Write-Host $aviso.Text
}

$reloj = New-Object Windows.Threading.DispatcherTimer -Property @{ Interval = [TimeSpan]::FromSeconds(2) }
$reloj.Add_Tick({
    $t = Leer
    foreach ($k in $t.Keys) { if (-not $maximos.ContainsKey($k) -or $t[$k] -gt $maximos[$k]) { $maximos[$k] = $t[$k] } }
    $pasado = (Get-Date) - $inicio
    $lineas = @($maximos.Keys | Sort-Object | ForEach-Object { '{0}: {1:N0} °C (máx. {2:N0} °C)' -f $_, $t[$_], $maximos[$_] })
    $lectura.Text = (@($lineas) + ('Tiempo {0:mm\:ss} de {1:mm\:ss}' -f $pasado, $duracion)) -join "`n"
    if (@($t.Values | Where-Object { $_ -ge $limite }).Count) { Cortar "Se alcanzaron $limite °C." }
    elseif ($pasado -ge $duracion) { Cortar $(if ($maximos.Count) { 'Pasaron 10 minutos.' } else { 'Pasaron 10 minutos; ningún sensor respondió.' }) }
})
$ventana.Add_Closed({ Cortar 'Se cerró la ventana.' })
$reloj.Start()
[void]$ventana.ShowDialog()
