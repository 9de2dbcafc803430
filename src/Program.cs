/*
 * A per-user Windows installer. With no arguments it copies its own executable and an embedded
 * icon into a folder under local application data, creates Start Menu and desktop shortcuts that
 * open Edge or Chrome in app mode on a fixed address, and registers an uninstall entry in the
 * current user's hive. That entry runs the copied executable with /desinstalar, which removes the
 * shortcuts, the registry key and the icon, then leaves folder removal to a delayed cmd process.
 * The /abrir argument just opens the address, and /silencioso hides the dialogs that go through
 * Aviso.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// Instalador do Peplo — leve, sem dependências (.NET Framework do Windows).
internal static class Instalador {
    const string NOME = "Peplo";
    const string ID = "peplo";
    const string URL = "https://zalvano-store.example/app/peplo/";
    const string EDITOR = "ZalvaNo Express";

    /// <summary>
    /// Set once in Main before dispatch, so Aviso, Instalar and Desinstalar all read the same
    /// value.
    /// </summary>
    static bool Silencioso;

    /// <summary>
    /// Per-user folder under LocalApplicationData, so writing it needs no administrator rights.
    /// </summary>
    static string Pasta { get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaNo", NOME);
    } }
    /// <summary>
    /// Relative to HKCU; Instalar creates it and Desinstalar deletes it, so both must build the
    /// same name.
    /// </summary>
    static string ChaveDesinstalar {
        get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvaNo-" + ID; }
    }

    static void Aviso(string t, MessageBoxIcon i) {
        if (!Silencioso) MessageBox.Show(t, NOME, MessageBoxButtons.OK, i);
    }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // /silencioso and /desinstalar match at any position, /abrir only as the first argument;
        // /desinstalar wins when both it and /abrir appear.
        Silencioso = Array.IndexOf(args, "/silencioso") >= 0;
        try {
            if (Array.IndexOf(args, "/desinstalar") >= 0) return Desinstalar();
            if (args.Length > 0 && args[0] == "/abrir") { Abrir(); return 0; }
            return Instalar();
        } catch (Exception e) {
            MessageBox.Show("Não foi possível concluir: " + e.Message, NOME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Caminho do executável do Edge ou do Chrome (App Paths e locais comuns).
    static string Navegador() {
        // Order sets preference: every Edge lookup runs before Chrome, and HKCU before HKLM.
        string[] exes = { "msedge.exe", "chrome.exe" };
        foreach (string exe in exes) {
            foreach (RegistryKey raiz in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                using (RegistryKey k = raiz.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                    // App Paths stores the executable in the key's default value, read with the
                    // empty name; it may be quoted, hence the Trim before File.Exists.
                    string caminho = k == null ? null : k.GetValue("") as string;
                    if (!String.IsNullOrEmpty(caminho) && File.Exists(caminho.Trim('"'))) return caminho.Trim('"');
                }
            }
        }
        // Fallback when no App Paths entry points to an existing file; the first existing path
        // wins, Edge first.
        string[] locais = {
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"),
            Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Google\Chrome\Application\chrome.exe"),
        };
        foreach (string c in locais) if (File.Exists(c)) return c;
        return null;   // sem navegador compatível
    }

    // App nativo OCULTO (sem barra de rotas): Chrome/Edge em modo aplicativo.
    static string Argumentos { get { return "--app=" + URL + " --start-maximized"; } }

    static void Abrir() {
        string navegador = Navegador();
        // With no Edge or Chrome, the address goes to Process.Start with shell execution, so the
        // default handler opens it.
        if (navegador == null) { Process.Start(URL); return; }
        ProcessStartInfo ps = new ProcessStartInfo(navegador, Argumentos);
        ps.UseShellExecute = false;
        Process.Start(ps);
    }

    // Sempre por perfil: não pede administrador.
    static int Instalar() {
        string navegador = Navegador();
        // No supported browser means nothing is installed; the site opens instead and the exit
        // code is still 0.
        if (navegador == null) {
            MessageBox.Show("Para usar o " + NOME + " no computador é preciso o Microsoft Edge ou o Google Chrome. " +
                            "Vamos abrir o " + NOME + " no seu navegador.", NOME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Process.Start(URL);
            return 0;
        }
        Directory.CreateDirectory(Pasta);

        string destino = Path.Combine(Pasta, NOME + ".exe");
        string icone = Path.Combine(Pasta, NOME + ".ico");
        string origem = Assembly.GetExecutingAssembly().Location;
        // Running from the installed copy would mean copying a file onto itself, so the copy is
        // skipped; full paths are compared case-insensitively.
        if (!String.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            File.Copy(origem, destino, true);
        // The embedded icon is written out on every install, and File.Create overwrites the
        // previous one.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico"))
        using (FileStream f = File.Create(icone)) s.CopyTo(f);

        string inicio = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string area = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The shortcuts target the browser, not the copied executable; that copy is used only by
        // the uninstall command.
        Atalho(Path.Combine(inicio, NOME + ".lnk"),   navegador, Argumentos, icone);
        Atalho(Path.Combine(area,   NOME + ".lnk"),  navegador, Argumentos, icone);

        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar)) {
            k.SetValue("DisplayName", NOME);
            k.SetValue("Publisher", EDITOR);
            k.SetValue("DisplayIcon", icone);
            k.SetValue("DisplayVersion", "1.0.0");
            k.SetValue("URLInfoAbout", "https://zalvano-store.example/");
            k.SetValue("InstallLocation", Pasta);
            // The quotes keep a path with spaces together when Windows runs the uninstall command.
            k.SetValue("UninstallString", "\"" + destino + "\" /desinstalar");
            // DWORD 1 hides the Modify and Repair actions for this entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        Aviso("Pronto! O " + NOME + " foi instalado.\n\nO atalho está na Área de Trabalho e no Menu Iniciar. Vamos abrir agora.",
              MessageBoxIcon.Information);
        // Silent installs do not launch the app afterwards.
        if (!Silencioso) {
            ProcessStartInfo ps = new ProcessStartInfo(navegador, Argumentos);
            ps.UseShellExecute = false;
            Process.Start(ps);
        }
        return 0;
    }

    static int Desinstalar() {
        // Any answer other than Yes cancels with exit code 0; silent mode skips the question.
        if (!Silencioso && MessageBox.Show("Remover o " + NOME + " deste computador?\n\n" +
                "A sua conta e os dados salvos na nuvem continuam guardados.",
                NOME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

        string[] atalhos = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NOME + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NOME + ".lnk"),
        };
        foreach (string a in atalhos) if (File.Exists(a)) File.Delete(a);
        // false means no exception if the key is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false);

        string icone = Path.Combine(Pasta, NOME + ".ico");
        if (File.Exists(icone)) File.Delete(icone);

        // o executável desta cópia está em uso: removemos a pasta após este processo encerrar
        ProcessStartInfo ps = new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 >nul & rmdir /s /q \"" + Pasta + "\"");
        ps.CreateNoWindow = true; ps.UseShellExecute = false;
        Process.Start(ps);

        Aviso("O " + NOME + " foi removido.", MessageBoxIcon.Information);
        return 0;
    }

    // Atalho .lnk via WScript (COM) — sem dependências.
    static void Atalho(string caminho, string alvo, string args, string icone) {
        // WScript.Shell is late-bound through InvokeMember, so no interop assembly is referenced.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        try {
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[]{ caminho });
            Type lnkT = lnk.GetType();
            lnkT.InvokeMember("TargetPath",   BindingFlags.SetProperty, null, lnk, new object[]{ alvo });
            lnkT.InvokeMember("Arguments",    BindingFlags.SetProperty, null, lnk, new object[]{ args });
            // ",0" picks the first icon in the .ico file.
            lnkT.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[]{ icone + ",0" });
            lnkT.InvokeMember("Description",  BindingFlags.SetProperty, null, lnk, new object[]{ NOME + " · " + EDITOR });
            lnkT.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            // COM objects are released deterministically; shell is released in finally even when
            // shortcut creation throws.
            Marshal.FinalReleaseComObject(lnk);
        } finally { Marshal.FinalReleaseComObject(shell); }
    }
}
