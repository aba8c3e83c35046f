using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// SELDELOR Studio. Instalador pequeño que puede hacer de desinstalador.
//
//   BGStudio-v1.0.0.exe                 lo instala y lo abre
//   BGStudio-v1.0.0.exe --desinstalar   lo quita

namespace BGStudioApp
{
    static class Program
    {
        public const string Version = "1.0.0";
        const string Nombre  = "SELDELOR Studio";
        const string Url     = "https://editor-hub.example/studio/?app=exe";
        const string ClaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorroVoBGStudio";

        static string Local    { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        static string Carpeta  { get { return Path.Combine(Local, "Programs", Nombre); } }
        static string ExeInstalado { get { return Path.Combine(Carpeta, "SELDELOR Studio.exe"); } }
        // Aquí guarda sus datos la ventana del navegador (la caché del editor, la sesión del panel).
        static string Datos    { get { return Path.Combine(Local, Nombre); } }
        static string AccesoEscritorio { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SELDELOR Studio.lnk"); } }
        static string AccesoInicio     { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),     "SELDELOR Studio.lnk"); } }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            // Checked before anything else, so uninstalling never installs first. The flag may
            // appear anywhere in args.
            if (Array.IndexOf(args, "--desinstalar") >= 0) { Desinstalar(); return; }

            string yo = Assembly.GetExecutingAssembly().Location;
            // Compares full paths case-insensitively, so launching the copy under Carpeta skips
            // the install step; copying that exe onto itself would fail.
            bool yaInstalado = string.Equals(Path.GetFullPath(yo), Path.GetFullPath(ExeInstalado), StringComparison.OrdinalIgnoreCase);

            if (!yaInstalado)
            {
                string error = Instalar(yo);
                // A failed install is not fatal. The program still opens from wherever it was
                // started.
                if (error != null)
                    MessageBox.Show("No se pudo instalar SELDELOR Studio en este PC (" + error + ").\n\nSe abre igualmente desde aquí.",
                        Nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // Ya está instalado: que se siga abriendo desde el menú Inicio.
                try { if (!File.Exists(AccesoInicio)) CrearAcceso(AccesoInicio, ExeInstalado); } catch { }
            }

            Abrir();
        }

        // Edge y Chrome dibujan su propia ventana si se les pide (--app=).
        static void Abrir()
        {
            string navegador = BuscarNavegador();
            if (navegador == null)
            {
                DialogResult r = MessageBox.Show("SELDELOR Studio usa Microsoft Edge (o Google Chrome) para dibujar su ventana y no encuentro ninguno en este PC.\n\n¿Abrir SELDELOR Studio en tu navegador?",
                    Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) { try { Process.Start(Url); } catch { } }
                return;
            }

            Directory.CreateDirectory(Datos);

            // A separate --user-data-dir keeps this window's session and cache apart from the
            // user's normal browser profile, under Datos, which the uninstall removes. Paths are
            // quoted because Nombre contains a space.
            var psi = new ProcessStartInfo(navegador,
                "--app=\"" + Url + "\" --user-data-dir=\"" + Path.Combine(Datos, "ventana") + "\" " +
                "--window-size=1440,900 --no-first-run --no-default-browser-check " +
                "--disable-features=Translate,msEdgeStartupBoost --hide-crash-restore-bubble --disable-background-mode");
            psi.UseShellExecute = false;
            try { Process.Start(psi); }
            catch (Exception e) { MessageBox.Show("No se pudo abrir la ventana de SELDELOR Studio: " + e.Message, Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // Busca Edge y luego Chrome en las carpetas de programas habituales.
        static string BuscarNavegador()
        {
            string[] bases = {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Local
            };
            string[] rutas = {
                @"Microsoft\Edge\Application\msedge.exe",
                @"Google\Chrome\Application\chrome.exe"
            };
            // Browsers form the outer loop, so Edge in any base folder wins over Chrome in any
            // base folder.
            foreach (string r in rutas)
                foreach (string b in bases)
                    if (!string.IsNullOrEmpty(b))
                    {
                        string p = Path.Combine(b, r);
                        if (File.Exists(p)) return p;
                    }
            return null;
        }

        // Instalar en Programs de LocalAppData, crear los accesos y anotarse en
        // "Aplicaciones y características". Sin derechos de administrador.
        static string Instalar(string yo)
        {
            try
            {
                Directory.CreateDirectory(Carpeta);
                // Overwrites, so running a newer download replaces the installed exe.
                File.Copy(yo, ExeInstalado, true);

                string leeme = Path.Combine(Path.GetDirectoryName(yo), "LEEME.txt");
                if (File.Exists(leeme)) { try { File.Copy(leeme, Path.Combine(Carpeta, "LEEME.txt"), true); } catch { } }

                CrearAcceso(AccesoEscritorio, ExeInstalado);
                CrearAcceso(AccesoInicio, ExeInstalado);

                // Under HKCU, so no administrator rights are needed.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar))
                {
                    k.SetValue("DisplayName", Nombre);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", "LorroVo");
                    k.SetValue("DisplayIcon", ExeInstalado);
                    k.SetValue("InstallLocation", Carpeta);
                    k.SetValue("URLInfoAbout", "https://editor-hub.example/studio/");
                    // Quoted because the path contains spaces.
                    k.SetValue("UninstallString", "\"" + ExeInstalado + "\" --desinstalar");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in KB, with a floor of 1. A 300,000-byte exe gives 292.
                    k.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(ExeInstalado).Length / 1024), RegistryValueKind.DWord);
                }
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        // Crear un acceso directo con WScript.Shell
        static void CrearAcceso(string lnk, string destino)
        {
            // If WScript.Shell is not registered, or there is no COM at all (GetTypeFromProgID
            // throws NotImplementedException), no shortcut is made and no error is raised.
            Type t = null;
            try { t = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { }
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t);
            dynamic acceso = shell.CreateShortcut(lnk);
            acceso.TargetPath = destino;
            acceso.WorkingDirectory = Path.GetDirectoryName(destino);
            // ",0" picks the first icon inside the exe.
            acceso.IconLocation = destino + ",0";
            acceso.Description = "SELDELOR Studio: los editores de LorroVo para tu servidor de MU Online";
            acceso.Save();
        }

        // Quitar del PC: --desinstalar borra los accesos, la entrada de desinstalación y las carpetas.
        static void Desinstalar()
        {
            if (MessageBox.Show("¿Quitar SELDELOR Studio de este PC?\n\nSe borran el programa, sus iconos y lo guardado en su ventana (sesión y editores para usar sin internet). Tus archivos del servidor no se tocan.",
                Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try { if (File.Exists(AccesoEscritorio)) File.Delete(AccesoEscritorio); } catch { }
            try { if (File.Exists(AccesoInicio)) File.Delete(AccesoInicio); } catch { }
            // false means a missing key raises no exception.
            try { Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false); } catch { }

            // Shown before cmd.exe is started, so the exe is no longer in use when the delayed
            // deletion runs, and whether or not it succeeds.
            MessageBox.Show("SELDELOR Studio se ha quitado de este PC.\n\nSi su ventana sigue abierta, ciérrala.", Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // El exe en uso no se puede borrar: cmd.exe espera unos segundos con ping
            // y borra después, oculto y aparte de este proceso.
            string orden = "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"" + Carpeta + "\" & rmdir /s /q \"" + Datos + "\"";
            // Each step joined by & runs even if the one before fails, so Datos is still removed
            // when Carpeta can't be.
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", orden);
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            }
            catch { }
        }
    }
}
