/*
 * Shows a borderless, DPI-scaled menu window with two cards, and each card launches a batch
 * script. The first click extracts an embedded zip into a versioned folder under local app data. A
 * marker file is written once extraction finishes, so later runs reuse that folder. A click shows
 * a spinner overlay and runs extraction and launch on a background thread. After a minimum display
 * time it returns to the UI thread to hide the overlay and either minimize the window or show the
 * error in the status label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Programa
{
    /// <summary>
    /// Version names the extraction subfolder and is written into the marker, so changing it makes
    /// the next run extract into a fresh folder.
    /// </summary>
    const string Version = "1.2.0";
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main()
    {
        // A failure of the DPI call is ignored so the window still opens.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Menu());
    }

    /// <summary>
    /// Returns at once when the marker exists. Otherwise it deletes any partial folder (ignoring
    /// deletion errors), extracts every entry and writes the marker last, so an interrupted
    /// extraction is redone on the next call.
    /// </summary>
    public static string Preparar()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydarix", "Herramientas", Version);
        string marca = Path.Combine(dir, ".ok");
        if (File.Exists(marca)) return dir;
        if (Directory.Exists(dir)) { try { Directory.Delete(dir, true); } catch { } }
        Directory.CreateDirectory(dir);
        using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive za = new ZipArchive(src, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry e in za.Entries)
            {
                string destino = Path.GetFullPath(Path.Combine(dir, e.FullName));
                // Entries whose resolved path lands outside dir, such as a name containing "..\",
                // are skipped; the prefix test ignores case.
                if (!destino.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry with an empty Name is a folder entry in the zip, so only the directory
                // is created.
                if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(destino); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // Overwrite is on so files left behind by a failed delete are replaced rather than
                // causing an exception.
                e.ExtractToFile(destino, true);
            }
        }
        // Reached only if every entry succeeded; an exception above propagates to Abrir and leaves
        // no marker.
        File.WriteAllText(marca, Version);
        return dir;
    }

    public static void Ejecutar(string carpeta, string bat)
    {
        string ruta = Path.Combine(carpeta, bat);
        // The path sits inside an extra pair of quotes so cmd /c keeps paths with spaces intact;
        // the script runs windowless with the extraction folder as its working directory.
        ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c \"\"" + ruta + "\"\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = carpeta };
        // Gives the script the folder of the running executable through an environment variable.
        si.EnvironmentVariables["CYDARIX_EXE_DIR"] = Path.GetDirectoryName(Application.ExecutablePath);
        // Does not wait for the script, so success here means only that cmd started.
        Process.Start(si);
    }
}

internal class Menu : Form
{
    static readonly Color Fondo = Color.FromArgb(11, 18, 32), Tarjeta = Color.FromArgb(17, 26, 43), TarjetaHover = Color.FromArgb(22, 34, 56),
        Borde = Color.FromArgb(31, 42, 64), Texto = Color.FromArgb(241, 245, 249), Suave = Color.FromArgb(148, 163, 184),
        Teal = Color.FromArgb(94, 196, 182), Violeta = Color.FromArgb(167, 139, 250);
    /// <summary>
    /// DPI scale factor relative to 96; at 144 dpi k is 1.5.
    /// </summary>
    float k;
    Label estado;
    string cargaTitulo = string.Empty;
    /// <summary>
    /// Null until the first successful Preparar; assigned from the worker thread and reused by
    /// later clicks.
    /// </summary>
    string carpeta;
    Panel capa;
    System.Windows.Forms.Timer spin;
    /// <summary>
    /// Spinner angle in radians, advanced 0.16 per timer tick.
    /// </summary>
    float ang;

    public Menu()
    {
        // k must be set before any call to S in the rest of the constructor.
        using (Graphics g = CreateGraphics()) { k = g.DpiX / 96f; }
        Text = "ObviVel"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Fondo; ClientSize = new Size(S(560), S(390)); DoubleBuffered = true;
        Font = new Font("Segoe UI", 10f);
        MouseDown += Arrastrar;

        PictureBox logo = new PictureBox { BackColor = Color.Transparent };
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) { logo.Image = Image.FromStream(s); }
        logo.SizeMode = PictureBoxSizeMode.StretchImage;
        // Width keeps the image's aspect ratio: a 200x100 image at 36 logical pixels high becomes
        // 72 wide.
        logo.Bounds = new Rectangle(S(30), S(30), S(36f * logo.Image.Width / logo.Image.Height), S(36));
        logo.MouseDown += Arrastrar;
        Controls.Add(logo);

        Label sub = new Label { Text = "Herramientas de servicio técnico", ForeColor = Suave, AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.5f), Location = new Point(S(31), S(74)) };
        sub.MouseDown += Arrastrar; Controls.Add(sub);

        Label cerrar = new Label { Text = "✕", ForeColor = Suave, Font = new Font("Segoe UI", 11f), TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(ClientSize.Width - S(46), S(10), S(36), S(32)), Cursor = Cursors.Hand };
        cerrar.Click += (a, b) => Close();
        cerrar.MouseEnter += (a, b) => { cerrar.BackColor = Color.FromArgb(220, 38, 38); cerrar.ForeColor = Color.White; };
        cerrar.MouseLeave += (a, b) => { cerrar.BackColor = Fondo; cerrar.ForeColor = Suave; };
        Controls.Add(cerrar);

        Controls.Add(NuevaTarjeta(S(118), Teal, "✓", "Test post-formateo", "Licencias, batería, disco, video, webcam, audio y teclado.", "obvivel.bat"));
        Controls.Add(NuevaTarjeta(S(222), Violeta, "🌡", "Temperaturas y estrés", "CPU y placa de video bajo carga, con corte de seguridad.", "cydarix_stress.bat"));

        estado = new Label { ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 8.5f), AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(S(30), S(340), S(500), S(28)), Text = "v1.2 · Nada sale del equipo · Sin grabaciones" };
        Controls.Add(estado);

        // The overlay is inset one pixel so the border drawn by the form's Paint handler stays
        // visible around it.
        capa = new Panel { Bounds = new Rectangle(1, 1, ClientSize.Width - 2, ClientSize.Height - 2), BackColor = Fondo, Visible = false };
        capa.Paint += DibujarLoader;
        Controls.Add(capa); capa.BringToFront();

        // 33 ms gives roughly 30 redraws per second.
        spin = new System.Windows.Forms.Timer { Interval = 33 };
        spin.Tick += (a, b) => { ang += 0.16f; capa.Invalidate(); };

        // Borde fino alrededor del formulario
        Paint += (a, e) => { using (Pen p = new Pen(Borde)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
    }

    /// <summary>
    /// Converts a logical pixel value to device pixels; at k = 1.25, S(560) = 700.
    /// </summary>
    int S(float v) { return (int)Math.Round(v * k); }

    void DibujarLoader(object s, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int cx = capa.Width / 2, cy = capa.Height / 2 - S(10), r = S(26);
        using (Pen track = new Pen(Color.FromArgb(40, Teal), S(5))) g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
        using (Pen arco = new Pen(Teal, S(5)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            g.DrawArc(arco, cx - r, cy - r, r * 2, r * 2, ang * 180f / (float)Math.PI, 90f);
        // The dot count cycles from 0 to 3; at ang = 1.6, 1.6 × 1.4 = 2.24 gives two dots.
        string puntos = new string('.', (int)(ang * 1.4f) % 4);
        using (Font f = new Font("Segoe UI Semibold", 12f)) TextRenderer.DrawText(g, "Abriendo " + cargaTitulo + puntos, f, new Rectangle(0, cy + S(34), capa.Width, S(28)), Texto, TextFormatFlags.HorizontalCenter);
        using (Font f = new Font("Segoe UI", 9f)) TextRenderer.DrawText(g, "Esto puede tardar unos segundos", f, new Rectangle(0, cy + S(60), capa.Width, S(22)), Suave, TextFormatFlags.HorizontalCenter);
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    /// <summary>
    /// Reacts only to the left button, releasing mouse capture and then sending a message to the
    /// form's handle; it is wired to the form, the logo and the subtitle.
    /// </summary>
    void Arrastrar(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, 0x2, 0); } }

    Control NuevaTarjeta(int y, Color acento, string icono, string titulo, string detalle, string bat)
    {
        Panel t = new Panel { Bounds = new Rectangle(S(30), y, S(500), S(90)), BackColor = Tarjeta, Cursor = Cursors.Hand };
        t.Paint += (a, e) =>
        {
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Borde)) g.DrawRectangle(p, 0, 0, t.Width - 1, t.Height - 1);
            Rectangle circulo = new Rectangle(S(18), S(21), S(48), S(48));
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(40, acento))) g.FillEllipse(sb, circulo);
            using (Font f = new Font("Segoe UI Symbol", 17f)) TextRenderer.DrawText(g, icono, f, circulo, acento, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (Font f = new Font("Segoe UI Semibold", 12.5f)) TextRenderer.DrawText(g, titulo, f, new Point(S(82), S(20)), Texto);
            using (Font f = new Font("Segoe UI", 9.5f)) TextRenderer.DrawText(g, detalle, f, new Point(S(83), S(50)), Suave);
            using (Font f = new Font("Segoe UI", 20f)) TextRenderer.DrawText(g, "›", f, new Rectangle(t.Width - S(50), 0, S(36), t.Height), Suave, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        t.MouseEnter += (a, b) => { t.BackColor = TarjetaHover; };
        // The normal color is restored only when the cursor is really outside the card's client
        // area.
        t.MouseLeave += (a, b) => { if (!t.ClientRectangle.Contains(t.PointToClient(Cursor.Position))) t.BackColor = Tarjeta; };
        // Each card captures its own title and script name for the click.
        t.Click += (a, b) => Abrir(titulo, bat);
        return t;
    }

    void Abrir(string titulo, string bat)
    {
        // The overlay and spinner start before any work so feedback appears immediately.
        cargaTitulo = titulo; ang = 0; capa.Visible = true; capa.BringToFront(); spin.Start();
        bool esStress = bat.Contains("stress");
        // The overlay stays up for at least 6.5 s for a script whose name contains "stress" and
        // 3.2 s otherwise; if extraction alone takes 5000 ms, resto for the second case is
        // negative and there is no sleep.
        int esperaMs = esStress ? 6500 : 3200;
        Thread t = new Thread(() =>
        {
            Exception err = null;
            Stopwatch sw = Stopwatch.StartNew();
            // Any exception from extraction or launch is kept in err instead of ending the thread.
            try { if (carpeta == null) carpeta = Programa.Preparar(); Programa.Ejecutar(carpeta, bat); } catch (Exception ex) { err = ex; }
            int resto = esperaMs - (int)sw.ElapsedMilliseconds;
            // On error the overlay is removed without waiting out the minimum time.
            if (err == null && resto > 0) Thread.Sleep(resto);
            // BeginInvoke moves the result back to the UI thread; the outer catch drops the
            // exception it throws when the form's handle is gone, for example after the window
            // closed.
            try { this.BeginInvoke((Action)(() =>
            {
                spin.Stop(); capa.Visible = false;
                // On success the status text is reset and the window is minimized.
                if (err == null) { estado.ForeColor = Color.FromArgb(100, 116, 139); estado.Text = "v1.2 · Nada sale del equipo · Sin grabaciones"; WindowState = FormWindowState.Minimized; }
                else { estado.ForeColor = Color.FromArgb(251, 113, 133); estado.Text = "No se pudo abrir: " + err.Message; }
            })); } catch { }
        });
        // A background thread does not keep the process alive after the window closes.
        t.IsBackground = true; t.SetApartmentState(ApartmentState.STA); t.Start();
    }
}
