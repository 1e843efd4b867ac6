/*
 * Tests the startup menu end to end by running the program's entry point on a separate STA thread
 * and inspecting the live form through reflection and cross-thread Invoke. Each test gets a fresh
 * temporary folder. The constructor creates it, and Dispose removes it after closing every open
 * form and waiting for the menu thread. Tests poll with Esperar because a card click works
 * asynchronously: it shows the loading layer, runs cmd.exe through PATH, then restores the status
 * text and minimizes the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs Programa.Main on its own thread, as the program starts, with LocalApplicationData
// (XDG_DATA_HOME under Mono) and PATH pointed at a temporary folder.
public class MenuTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test instance keeps runs from sharing a folder.
    /// </summary>
    readonly string tmp = Path.Combine(Path.GetTempPath(), "cydarix-" + Guid.NewGuid().ToString("N"));
    const string LineaVersion = "v1.2 · Nada sale del equipo · Sin grabaciones";
    /// <summary>
    /// PATH is captured at construction so CmdQueRegistra can prepend to it and Dispose can restore
    /// it.
    /// </summary>
    readonly string registro, dir, pathOriginal = Environment.GetEnvironmentVariable("PATH");
    Thread hilo;
    Exception error;

    public MenuTests()
    {
        Directory.CreateDirectory(Path.Combine(tmp, "bin"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", tmp);
        registro = Path.Combine(tmp, "cmd.log");
        dir = Path.Combine(tmp, "Cydarix", "Herramientas", "1.2.0");
    }

    public void Dispose()
    {
        // Close must run on each form's own thread. ToArray copies the collection first because
        // closing changes OpenForms.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Invoke((Action)f.Close);
        // Waits up to five seconds for Main to return. hilo is null when a test never opened the
        // menu.
        Assert.True(hilo == null || hilo.Join(5000));
        Environment.SetEnvironmentVariable("PATH", pathOriginal);
        Directory.Delete(tmp, true);
    }

    // A cmd.exe that records its arguments, folder and CYDARIX_EXE_DIR, first on PATH.
    void CmdQueRegistra()
    {
        string cmd = Path.Combine(tmp, "bin", "cmd.exe");
        // Each run appends one line, "arguments|working folder|CYDARIX_EXE_DIR", which the card
        // test compares field by field.
        File.WriteAllText(cmd, "#!/bin/sh\necho \"$*|$(pwd)|$CYDARIX_EXE_DIR\" >> '" + registro + "'\n");
        Process.Start("chmod", "+x " + cmd).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(tmp, "bin") + ":" + pathOriginal);
    }

    Form Abrir()
    {
        // Main is non-public, so it is found by reflection. Any exception is kept in error so that
        // Abrir fails the test instead of losing it on another thread.
        hilo = new Thread(() => { try { typeof(Programa).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); } catch (Exception e) { error = e; } });
        hilo.SetApartmentState(ApartmentState.STA); hilo.Start();
        // Stops early if Main threw; otherwise waits until the first form is visible.
        Esperar(() => error != null || Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible, 10000);
        Assert.Null(error);
        return Application.OpenForms[0];
    }

    // Reads or calls on the menu's own thread.
    static T En<T>(Form f, Func<T> leer) { return (T)f.Invoke(leer); }
    /// <summary>
    /// Reads a private Menu field by name, so renaming estado or capa breaks these helpers.
    /// </summary>
    static T Campo<T>(Form f, string nombre) { return (T)typeof(global::Menu).GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f); }
    static string Estado(Form f) { return En(f, () => Campo<Label>(f, "estado").Text); }
    static bool Cargando(Form f) { return En(f, () => Campo<Panel>(f, "capa").Visible); }
    /// <summary>
    /// Calls a protected On* handler directly to simulate input without a real mouse.
    /// </summary>
    static void Llamar(Form f, Control c, string metodo, EventArgs e) { En(f, () => typeof(Control).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e })); }
    /// <summary>
    /// Cards are panels with a hand cursor, sorted top to bottom so index 0 is the first card.
    /// </summary>
    static Panel[] Tarjetas(Form f) { return f.Controls.OfType<Panel>().Where(p => p.Cursor == Cursors.Hand).OrderBy(p => p.Top).ToArray(); }

    static void Esperar(Func<bool> listo, int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Checks the deadline before each 50 ms sleep, so a condition that is never met fails with
        // a timeout.
        while (!listo()) { Assert.True(sw.ElapsedMilliseconds < ms, "tiempo agotado"); Thread.Sleep(50); }
    }

    [Fact]
    public void ElMenuAbreConLogoYDosTarjetas()
    {
        Form f = Abrir();
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        PictureBox logo = f.Controls.OfType<PictureBox>().Single();
        Assert.Equal(200, logo.Image.Width);
        Assert.Equal(2, Tarjetas(f).Length);
        Assert.Equal(LineaVersion, Estado(f));
    }

    [Fact]
    public void CadaTarjetaExtraeYEjecutaSuScript()
    {
        CmdQueRegistra();
        Form f = Abrir();
        string[] bats = { "obvivel.bat", "cydarix_stress.bat" };
        // The loading layer must keep each card busy at least this long: 3200 ms for the first
        // card and 6500 ms for the second.
        int[] minimos = { 3200, 6500 };
        for (int i = 0; i < 2; i++)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Llamar(f, Tarjetas(f)[i], "OnClick", EventArgs.Empty);
            // Waiting for exactly i + 1 log lines ensures this click, not an earlier one, ran cmd.
            Esperar(() => File.Exists(registro) && File.ReadAllLines(registro).Length == i + 1, 5000);
            Assert.True(Cargando(f));
            Esperar(() => !Cargando(f), 10000);
            Assert.True(sw.ElapsedMilliseconds >= minimos[i]);
            Assert.Equal(LineaVersion, Estado(f));
            Esperar(() => En(f, () => f.WindowState) == FormWindowState.Minimized, 2000);
            // For i = 0 the expected line is "/c <dir>/obvivel.bat|<dir>|<executable folder>".
            Assert.Equal("/c " + Path.Combine(dir, bats[i]) + "|" + dir + "|" + Path.GetDirectoryName(Application.ExecutablePath), File.ReadAllLines(registro)[i]);
        }
        Assert.True(bats.Concat(new[] { ".ok" }).All(b => File.Exists(Path.Combine(dir, b))));
    }

    [Fact]
    public void SinCmdLaLineaDeEstadoMuestraElError()
    {
        // PATH holds only the empty bin folder, so starting cmd fails.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(tmp, "bin"));
        Form f = Abrir();
        Stopwatch sw = Stopwatch.StartNew();
        Llamar(f, Tarjetas(f)[0], "OnClick", EventArgs.Empty);
        Esperar(() => Estado(f).StartsWith("No se pudo abrir: "), 2500);
        // The error must appear before the first card's 3200 ms minimum.
        Assert.True(sw.ElapsedMilliseconds < 3200);
        Assert.False(Cargando(f));
    }

    [Fact]
    public void PrepararRespetaLaMarcaYRehaceSinElla()
    {
        // While the .ok marker exists, Preparar leaves the folder alone. Once the marker is
        // deleted, Preparar wipes stale files and extracts again.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "viejo.txt"), "x");
        File.WriteAllText(Path.Combine(dir, ".ok"), "1.2.0");
        Assert.Equal(dir, Programa.Preparar());
        Assert.True(File.Exists(Path.Combine(dir, "viejo.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "obvivel.bat")));

        File.Delete(Path.Combine(dir, ".ok"));
        Programa.Preparar();
        Assert.False(File.Exists(Path.Combine(dir, "viejo.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "obvivel.bat")) && File.Exists(Path.Combine(dir, ".ok")));
    }

    // Needs stubs/libuser32.so on LD_LIBRARY_PATH, as the program is started here.
    [Fact]
    public void ArrastrarDesdeFormularioLogoYSubtituloSigueAbierto()
    {
        Form f = Abrir();
        foreach (Control c in new Control[] { f, f.Controls.OfType<PictureBox>().Single(), f.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Herramientas")) })
            Llamar(f, c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        // A press on each drag area must not close the form or end the menu thread.
        Assert.True(f.Visible && hilo.IsAlive);
    }

    [Fact]
    public void LaCruzCierraElMenu()
    {
        Form f = Abrir();
        Llamar(f, f.Controls.OfType<Label>().Single(l => l.Text == "✕"), "OnClick", EventArgs.Empty);
        // Clicking the cross makes Main return, so the thread exits.
        Assert.True(hilo.Join(5000));
        Assert.True(f.IsDisposed);
    }
}
