/*
 * Runs the built program under Mono as a user would and checks what it leaves on disk and what it
 * launches. Each test first sets up a temporary home: it copies the exe into the download or
 * install folder and places a browser stub under the local data folder. It then starts the program
 * with Iniciar and answers its dialogs with Pulsar through xdotool. Terminar reads back standard
 * output, where the launched stub writes its own path first and then its arguments one per line.
 * Dispose kills whatever is still running and deletes the home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// Cada prueba arranca el exe compilado como un usuario, `mono <exe> [args]`, con un HOME
// nuevo (ahí guarda Mono LocalApplicationData, el Escritorio y el registro), stubs/ delante
// en PATH y MONO_IOMAP=all para las rutas con barras invertidas.
public class ProgramTests : IDisposable
{
    const string Url = "https://editor-hub.example/studio/?app=exe";
    const string Chrome = "Google/Chrome/Application/chrome.exe";
    const string Edge = "Microsoft/Edge/Application/msedge.exe";
    /// <summary>
    /// Goes four levels above the test output directory to reach the folder that holds src and
    /// stubs.
    /// </summary>
    static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The parent of the output directory is the build configuration folder, so the tests run the
    /// program built in the same configuration.
    /// </summary>
    static readonly string Exe = Path.Combine(Raiz, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/BGStudio-v1.0.0.exe");

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty home.
    /// </summary>
    readonly string Home = Directory.CreateTempSubdirectory("bgstudio").FullName;
    Process programa;
    string Local => Path.Combine(Home, ".local/share");
    string Carpeta => Path.Combine(Local, "Programs/SELDELOR Studio");
    string Instalado => Path.Combine(Carpeta, "SELDELOR Studio.exe");
    string Datos => Path.Combine(Local, "SELDELOR Studio");
    /// <summary>
    /// The file where Mono keeps the current user's uninstall key; the path is all lowercase.
    /// </summary>
    string Registro => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/lorrovobgstudio/values.xml");

    public void Dispose()
    {
        // Kill(true) also ends child processes, such as a browser stub the program started.
        if (programa != null && !programa.HasExited) programa.Kill(true);
        Directory.Delete(Home, true);
    }

    Process Iniciar(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Home, RedirectStandardOutput = true };
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["PATH"] = Path.Combine(Raiz, "stubs") + ":" + psi.Environment["PATH"];
        psi.Environment["MONO_IOMAP"] = "all";
        // Stored in programa so Dispose can kill the process if an assertion fails before
        // Terminar.
        return programa = Process.Start(psi);
    }

    // Lo que el programa (y lo que arrancó) escribió, cuando ha terminado bien.
    static string Terminar(Process p)
    {
        // Starts reading before waiting so a full output pipe cannot block the child while it is
        // waited on.
        var salida = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "el programa no terminó");
        Assert.Equal(0, p.ExitCode);
        return salida.Result;
    }

    // Espera el cuadro del programa (su título es Nombre) y pulsa: "Return" el primer botón
    // (Sí, Aceptar), "Tab Return" No; luego espera a que el cuadro desaparezca.
    static void Pulsar(string teclas)
    {
        // If no matching window appears within 60 seconds, the chain stops and the test continues
        // to its assertions without pressing anything.
        Process.Start("sh", new[] { "-c", "W=$(timeout 60 xdotool search --sync --onlyvisible --name 'SELDELOR Studio' | head -1) && xdotool windowfocus $W key " + teclas +
            " && while xdotool getwindowname $W >/dev/null 2>&1; do sleep .1; done" }).WaitForExit();
    }

    void PonerNavegador(string ruta)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Local, ruta)));
        // Puts the stub where the program looks for an installed browser.
        File.Copy(Path.Combine(Raiz, "stubs/navegador"), Path.Combine(Local, ruta));
    }

    void CopiarInstalado()
    {
        Directory.CreateDirectory(Carpeta);
        File.Copy(Exe, Instalado);
    }

    string InstalarDescargado()
    {
        string descarga = Directory.CreateDirectory(Path.Combine(Home, "Descargas")).FullName;
        File.Copy(Exe, Path.Combine(descarga, "BGStudio-v1.0.0.exe"));
        // A neighbouring file in the download folder; the install test checks that it is copied
        // too.
        File.WriteAllText(Path.Combine(descarga, "LEEME.txt"), "léeme");
        PonerNavegador(Chrome);
        return Terminar(Iniciar(Path.Combine(descarga, "BGStudio-v1.0.0.exe")));
    }

    [Fact]
    public void SinNavegadorPreguntaYAlDecirNoTermina()
    {
        CopiarInstalado();
        var p = Iniciar(Instalado);
        Pulsar("Tab Return");
        // Empty output means no browser was started.
        Assert.Equal("", Terminar(p));
        Assert.False(Directory.Exists(Datos));
    }

    [Fact]
    public void DescargadoSeInstalaYAbreLaVentana()
    {
        string[] salida = InstalarDescargado().Split('\n');

        Assert.True(File.Exists(Instalado));
        Assert.Equal("léeme", File.ReadAllText(Path.Combine(Carpeta, "LEEME.txt")));
        var v = XDocument.Load(Registro).Root.Elements().ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
        Assert.Equal("SELDELOR Studio", v["DisplayName"]);
        Assert.Equal("1.0.0", v["DisplayVersion"]);
        Assert.Equal("\"" + Instalado + "\" --desinstalar", v["UninstallString"]);
        // Integer division, so a 2,500-byte exe is recorded as "2".
        Assert.Equal((new FileInfo(Exe).Length / 1024).ToString(), v["EstimatedSize"]);
        // The first line is the stub's own path, so it shows which browser was chosen.
        Assert.Equal(Path.Combine(Local, Chrome), salida[0]);
        Assert.Contains("--app=" + Url, salida);
        Assert.Contains(salida, a => a.StartsWith("--user-data-dir=" + Datos + "/"));
    }

    [Fact]
    public void DesdeLaCopiaInstaladaAbreEdgeAntesQueChrome()
    {
        CopiarInstalado();
        PonerNavegador(Chrome);
        PonerNavegador(Edge);
        string salida = Terminar(Iniciar(Instalado));
        Assert.StartsWith(Path.Combine(Local, Edge) + "\n", salida);
        // Running the installed copy does not write the uninstall key.
        Assert.False(File.Exists(Registro));
    }

    [Fact]
    public void SiNoSePuedeInstalarAvisaYAbreIgualmente()
    {
        Directory.CreateDirectory(Local);
        // A plain file named Programs blocks creation of the install folder, so installing fails.
        File.WriteAllText(Path.Combine(Local, "Programs"), "");
        PonerNavegador(Chrome);
        var p = Iniciar(Exe);
        Pulsar("Return");
        Assert.Contains("--app=" + Url + "\n", Terminar(p));
    }

    [Fact]
    public void DesinstalarPreguntaYLoQuitaTodo()
    {
        InstalarDescargado();
        string acceso = Path.Combine(Home, "Desktop/SELDELOR Studio.lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(acceso));
        File.WriteAllText(acceso, "");

        var p = Iniciar(Instalado, "--desinstalar");
        Pulsar("Tab Return");
        Terminar(p);
        // After answering No, nothing is removed.
        Assert.True(File.Exists(acceso) && File.Exists(Registro) && File.Exists(Instalado) && Directory.Exists(Datos));

        p = Iniciar(Instalado, "--desinstalar");
        Pulsar("Return");
        // Mientras el aviso final sigue abierto más que la espera de cmd.exe, el exe sigue en uso.
        System.Threading.Thread.Sleep(4000);
        Assert.True(File.Exists(Instalado));
        Pulsar("Return");
        Terminar(p);
        // After both dialogs close and the program exits, the shortcut, uninstall key, install
        // folder and data folder are all gone.
        Assert.False(File.Exists(acceso) || File.Exists(Registro) || Directory.Exists(Carpeta) || Directory.Exists(Datos));
    }
}
