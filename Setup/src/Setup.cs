/*
 * Installs or removes the converter for the current user, choosing removal when /uninstall is
 * passed or when the running file has no embedded payload.zip. Installing stops the helper
 * processes and sets locked DLLs aside. It then replaces the target folder with the unpacked
 * payload and writes the per-user registry entries: context submenus for images, video and audio,
 * viewer ProgIDs, an Open With application entry, a startup value and an uninstall entry. Removing
 * deletes these entries and the folder, but first relaunches itself from the temp folder when it
 * runs from inside that folder. User text goes through T, which picks one of three strings by a
 * language read once from the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// Installs and removes Ranger Converter for the current user.
internal static class Setup
{
    // The payload is embedded into this same file as a resource.
    // Running the file with the parameter /uninstall removes the program again.

    private const string Title = "Ranger Converter";
    /// <summary>
    /// Shown in the install prompt and written as DisplayVersion in the uninstall entry.
    /// </summary>
    private const string Version = "1.6.1";
    private const string Classes = @"Software\Classes";
    /// <summary>
    /// Shared image submenu under Software\Classes; each image extension's verb points to it
    /// through ExtendedSubCommandsKey.
    /// </summary>
    private const string MenuKey = "RangerConverter.Menu";
    /// <summary>
    /// Register writes this key and Uninstall deletes it.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter";
    /// <summary>
    /// Each row is a mode passed to the launcher, a second field, and a four-digit ID. Register
    /// prefixes each verb key with the row's one-based index, so row order sets key order. The ID
    /// is appended to ClsidPrefix to name a CLSID key that both Register and Uninstall delete.
    /// </summary>
    private static readonly string[][] Items = new string[][]{
        new string[]{ "jpg", "", "0001" },
        new string[]{ "png", "", "0002" },
        new string[]{ "webp", "", "0003" },
        new string[]{ "avif", "", "0004" },
        new string[]{ "tiff", "", "0005" },
        new string[]{ "bmp", "", "0006" },
        new string[]{ "gif", "", "0007" },
        new string[]{ "ico", "", "0008" },
        new string[]{ "pdf", "", "0009" },
        new string[]{ "crop", "", "0010" },
        new string[]{ "settings", "", "0011" },
        new string[]{ "about", "", "0012" }
    };
    // Fixed IDs, clsid of each class: 6B1E2A10-52C4-4F0B-9B7A-7E5C1D3A + ID.
    private const string ClsidPrefix = "{6B1E2A10-52C4-4F0B-9B7A-7E5C1D3A";
    /// <summary>
    /// Name matched by Get-AppxPackage when RemovePackage takes the Windows 11 menu package away.
    /// </summary>
    private const string PackageName = "RenveLor.RangerConverter";

    /// <summary>
    /// Label drops the first letter of modes listed here, so "vmp4" becomes "To MP4", while modes
    /// starting with 'x' get the audio label, so "xmp3" becomes "Audio → MP3".
    /// </summary>
    private static readonly string[] VideoModes = new string[]{ "vmp4", "vhevc", "vwebm", "vmov", "vmkv", "vavi", "vgif", "xmp3", "xm4a", "xwav", "xflac", "xogg", "xopus", "vedit", "normalize", "settings" };
    // Own menus for video and audio files.
    private const string VideoMenuKey = "RangerConverter.VideoMenu";
    private const string AudioMenuKey = "RangerConverter.AudioMenu";
    /// <summary>
    /// As with the video list, the leading letter is dropped for the label, so "aflac" shows as "To
    /// FLAC".
    /// </summary>
    private static readonly string[] AudioModes = new string[]{ "amp3", "am4a", "awav", "aflac", "aogg", "aopus", "normalize", "settings", "about" };
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Cache for Language; null means the registry has not been read yet, and it is never reset
    /// while the process runs.
    /// </summary>
    private static string language;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Per-user folder under local application data; extraction, registration, deletion and
    /// RunningFromTarget all use this one path.
    /// </summary>
    private static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RangerConverter");

    // Ranger View
    private const string ViewerName = "Ranger View";
    /// <summary>
    /// Also stored as the RegisteredApplications value, and it lies under Software\RangerConverter,
    /// which Uninstall deletes whole.
    /// </summary>
    private const string Capabilities = @"Software\RangerConverter\Capabilities";
    // The editor is the same file started with the parameter open.
    private const string EditorExe = "RangerConverter.exe";
    /// <summary>
    /// RegisterEditor and UnregisterEditor delete and write this path and its subkeys.
    /// </summary>
    private const string EditorKey = @"Software\Classes\Applications\RangerConverter.exe";

    // Interface language in English by default, Portuguese and Russian when chosen in the app.
    private static string Language()
    {
        // Once set, later calls return the cached value, so messages shown after Uninstall deletes
        // the settings key keep the language read earlier.
        if (language != null) return language;
        language = "en";
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter"))
        {
            // A missing key or a non-string value leaves the default "en".
            string value = key == null ? null : key.GetValue("Language") as string;
            // Any other stored value falls back to English, e.g. "de" gives "en".
            if (value == "pt" || value == "ru") language = value;
        }
        return language;
    }

    private static string T(string en, string pt, string ru)
    {
        string language = Language();
        // Example: with language "ru" the third argument is returned; "en" and anything else
        // returns the first.
        return language == "pt" ? pt : (language == "ru" ? ru : en);
    }

    /// <summary>
    /// Builds the menu text for a mode: fixed texts for the special modes first, then audio
    /// extraction for 'x' modes, otherwise "To " plus the upper-cased format.
    /// </summary>
    private static string Label(string mode)
    {
        if (mode == "crop") return T("Edit photo…", "Editar foto…", "Редактировать фото…");
        if (mode == "vedit") return T("Edit / cut video…", "Editar / cortar vídeo…", "Редактировать / вырезать…");
        if (mode == "settings") return T("Settings…", "Configurações…", "Настройки…");
        if (mode == "about") return T("About and updates…", "Sobre e atualizações…", "О программе и обновления…");
        if (mode == "vhevc") return T("To MP4 H.265 (smaller)", "Para MP4 H.265 (menor)", "В MP4 H.265 (меньше)");
        if (mode == "normalize") return T("Normalize audio…", "Normalizar áudio…", "Нормализовать звук…");
        // Reached only after the named modes, so "xmp3" gives "Audio → MP3" in English.
        if (mode[0] == 'x') return T("Audio → ", "Áudio → ", "Звук → ") + mode.Substring(1).ToUpperInvariant();
        // Image modes such as "jpg" are in neither list and keep every letter ("To JPG"), while
        // "vwebm" loses its prefix ("To WEBM").
        if (Array.IndexOf(VideoModes, mode) >= 0 || Array.IndexOf(AudioModes, mode) >= 0) mode = mode.Substring(1);
        return T("To ", "Para ", "В ") + mode.ToUpperInvariant();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        bool silent = Has(args, "/silent");
        // The installer carries payload.zip, so a file built without that resource always acts as
        // the remover even without the flag.
        bool remove = Has(args, "/uninstall") || Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") == null;
        try
        {
            // Runs before either branch, so a relaunched copy waits for its parent before touching
            // any files.
            WaitForParent(args);
            if (remove)
            {
                // The process cannot delete the folder holding its own executable, so it hands off
                // to a temp copy and exits with 0 at once; the copy asks the question.
                if (RunningFromTarget()) { RestartFromTemp(silent); return 0; }
                if (!silent && !Ask(T("Remove Ranger Converter?\nYour photos are not affected.", "Remover o Ranger Converter?\nSuas fotos não são afetadas.", "Удалить Ranger Converter?\nВаши фото не затрагиваются.")))
                    return 1;
                Uninstall();
                if (!silent) Info(T("Ranger Converter has been removed.", "Ranger Converter foi removido.", "Ranger Converter удалён."));
            }
            else
            {
                // /update skips only this question; the final Info message still appears unless
                // /silent is given.
                if (!silent && !Has(args, "/update") && !Ask(T("Install Ranger Converter " + Version + "?\n\nPhoto, video and audio conversion will appear in the file context menu. The program is free.\n\nFolder: ", "Instalar o Ranger Converter " + Version + "?\n\nA conversão de fotos, vídeos e áudio aparecerá no menu de contexto dos arquivos. O programa é gratuito.\n\nPasta: ", "Установить Ranger Converter " + Version + "?\n\nВ контекстном меню появится конвертация фото, видео и звука. Программа бесплатная.\n\nПапка: ") + Target))
                    return 1;
                Install();
                // Runs after Install so the .msix and .cer are already in Target; its returned
                // text is inserted into the final message.
                string windowsEleven = AddPackage(silent);
                if (!silent) Info(T("Done.\n\nRight-click a file → Ranger Converter.\nScreenshots: Print Screen (icon in the tray).\n\n", "Pronto.\n\nClique direito num arquivo → Ranger Converter.\nCapturas de tela: Print Screen (ícone na bandeja).\n\n", "Готово.\n\nПравая кнопка по файлу → Ranger Converter.\nСнимки экрана: Print Screen (значок в трее).\n\n") + windowsEleven + T("\n\nRanger View: to open photos, 3D models and videos by double-click, go to Settings → Files.", "\n\nRanger View: para abrir fotos, modelos 3D e vídeos com dois cliques, vá em Configurações → Arquivos.", "\n\nRanger View: чтобы фото, 3D-модели и видео открывались двойным щелчком, откройте Настройки → Файлы."));
            }
            // Exit codes: 0 success, 1 cancelled at a prompt, 2 failure.
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception ends here, for example Directory.Delete on a file still in use; with
            // /silent only the exit code 2 reports it.
            if (!silent) MessageBox.Show(exception.Message + T("\n\nClose the Ranger Converter windows and try again.", "\n\nFeche as janelas do Ranger Converter e tente de novo.", "\n\nЗакройте окна Ranger Converter и повторите."), Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    private static bool Has(string[] args, string flag)
    {
        // Case-insensitive, so "/SILENT" also matches.
        return Array.Exists(args, delegate(string a) { return string.Equals(a, flag, StringComparison.OrdinalIgnoreCase); });
    }

    // The copy started from the temp folder waits until the old process ended (otherwise its files stay in use)
    private static void WaitForParent(string[] args)
    {
        // Unlike Has, this lookup is case-sensitive, and the process id must be the next argument.
        int index = Array.IndexOf(args, "/wait");
        if (index < 0 || index + 1 >= args.Length) return;
        // Waits at most 10 seconds, asking every 100 ms (Mono's WaitForExit does not wait for a
        // process that it did not start), then continues. A non-numeric id throws FormatException,
        // which is not caught here and reaches Main.
        try
        {
            Process parent = Process.GetProcessById(int.Parse(args[index + 1]));
            for (int waited = 0; waited < 10000 && !parent.HasExited; waited += 100) System.Threading.Thread.Sleep(100);
        }
        catch (ArgumentException) { } // process already ended
    }

    private static bool Ask(string text)
    {
        return MessageBox.Show(text, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
    }

    private static void Info(string text)
    {
        MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static List<string> Extensions(string resource = "extensions.txt")
    {
        List<string> extensions = new List<string>();
        // Reads an embedded resource by name from this executable; each kind of menu and
        // association is driven by one of these lists.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
        {
            string line;
            // Only trimmed lines that start with a dot are kept, so blank lines and any other text
            // are skipped, e.g. "  .jpg " becomes ".jpg".
            while ((line = reader.ReadLine()) != null)
                if (line.Trim().StartsWith(".")) extensions.Add(line.Trim());
        }
        return extensions;
    }

    private static void SetKey(string path, params object[] pairs)
    {
        // Pairs alternate name and value; an empty name sets the key's default value, an int is
        // written as a DWORD and a string as text. CreateSubKey opens the key or creates it, along
        // with missing parents.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            for (int i = 0; i < pairs.Length; i += 2)
                key.SetValue((string)pairs[i], pairs[i + 1]);
    }

    // --- Windows 11 package ---------------------------------------------------------------------------------

    // Runs a PowerShell command. Returns null on success, the error output otherwise.
    private static string RunPowerShell(string command)
    {
        // The command is wrapped in double quotes, and inner double quotes are escaped with a
        // backslash so they reach PowerShell inside the argument.
        ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "\\\"") + "\"");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardError = true;
        start.RedirectStandardOutput = true;
        start.StandardErrorEncoding = Encoding.UTF8;
        using (Process process = Process.Start(start))
        {
            // Standard output is read only to drain the pipe and is discarded; it is read alongside
            // standard error, so a long error report cannot fill its pipe while output is awaited.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            string error = process.StandardError.ReadToEnd();
            output.Wait();
            process.WaitForExit();
            // Example: exit code 1 with empty stderr returns "code 1"; exit code 0 returns null
            // whatever stderr holds.
            return process.ExitCode == 0 ? null : (error.Trim().Length > 0 ? error.Trim() : "code " + process.ExitCode);
        }
    }

    /// <summary>
    /// Makes a PowerShell single-quoted literal, doubling inner apostrophes, e.g. C:\a'b becomes
    /// 'C:\a''b'.
    /// </summary>
    private static string Quote(string path) { return "'" + path.Replace("'", "''") + "'"; }

    private static void RemovePackage()
    {
        // The result is ignored, so removal never stops Install or Uninstall; when no package is
        // installed, nothing is passed to Remove-AppxPackage.
        RunPowerShell("Get-AppxPackage -Name " + PackageName + " | Remove-AppxPackage");
    }

    // Windows installs the package only when the machine trusts its certificate, so it is put in the
    // Trusted People store first. That store needs administrator permission, requested only for this.
    private static bool CertificateTrusted(X509Certificate2 certificate)
    {
        // Only read access is requested, so the check itself needs no administrator rights.
        X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Matched by thumbprint with validOnly false, so the certificate counts as present even if
        // its chain does not validate.
        try { return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0; }
        finally { store.Close(); }
    }

    /// <summary>
    /// Returns text for the final message, never null: either a success note or the explanation
    /// that the item is under "Show more options".
    /// </summary>
    private static string AddPackage(bool silent)
    {
        string package = Path.Combine(Target, "RangerConverter.msix");
        string certificatePath = Path.Combine(Target, "RangerConverter.cer");
        string explain = T("In Windows 11 the item is also under “Show more options”.", "No Windows 11 o item também fica em “Mostrar mais opções”.", "В Windows 11 пункт также есть в «Показать дополнительные параметры».");
        // Without a bundled .msix the Windows 11 step is skipped and only the classic-menu
        // explanation is returned.
        if (!File.Exists(package)) return explain;

        // If the .msix exists but the .cer does not, this constructor throws, and Main reports the
        // error.
        X509Certificate2 certificate = new X509Certificate2(certificatePath);
        if (!CertificateTrusted(certificate))
        {
            // In silent mode the administrator prompt is never shown, so an untrusted certificate
            // there always skips the package.
            if (silent || !Ask(T("To show Ranger Converter in the new Windows 11 menu, Windows must trust the program signature once. An administrator prompt will appear now.\n\nCancel — the program will work only through “Show more options”.", "Para o Ranger Converter aparecer no novo menu do Windows 11, o Windows precisa confiar na assinatura do programa uma vez. Agora aparecerá um pedido de administrador.\n\nCancelar — o programa funcionará só por “Mostrar mais opções”.", "Чтобы Ranger Converter появился в новом меню Windows 11, Windows должна один раз доверять подписи программы. Сейчас появится запрос разрешения администратора.\n\nОтмена — программа будет работать только через «Показать дополнительные параметры».")))
                return explain;

            ProcessStartInfo start = new ProcessStartInfo("certutil.exe", "-f -addstore TrustedPeople \"" + certificatePath + "\"");
            // The "runas" verb asks for elevation and requires UseShellExecute; this is why
            // certutil runs as its own process.
            start.Verb = "runas";
            start.UseShellExecute = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            // The exit code is not checked; the store is read again below to see whether the
            // certificate really arrived.
            try { using (Process process = Process.Start(start)) process.WaitForExit(); }
            catch (System.ComponentModel.Win32Exception) { /* canceled at the administrator prompt */ }
            if (!CertificateTrusted(certificate))
                return T("The new Windows 11 menu was not enabled (no administrator permission).\n", "O novo menu do Windows 11 não foi ativado (sem permissão de administrador).\n", "Новое меню Windows 11 не подключено (нет разрешения администратора).\n") + explain;
        }
        // -ExternalLocation points the package at the files already unpacked in Target, so the
        // package and the classic menu use the same folder.
        string failure = RunPowerShell("Add-AppxPackage -Path " + Quote(package) + " -ExternalLocation " + Quote(Target) + " -ForceApplicationShutdown -ForceUpdateFromAnyVersion");
        return failure == null ? T("The item is in the new Windows 11 menu and under “Show more options”.", "O item está no novo menu do Windows 11 e em “Mostrar mais opções”.", "Пункт есть и в новом меню Windows 11, и в «Показать дополнительные параметры».") : T("Could not enable the new Windows 11 menu:\n", "Não foi possível ativar o novo menu do Windows 11:\n", "Новое меню Windows 11 подключить не удалось:\n") + failure + "\n\n" + explain;
    }

    // --- Capture program -------------------------------------------------------------------------------------

    private static void StopCapture()
    {
        // Ends the helper processes so their files in Target are free before the folder is moved
        // or deleted. Each kill waits at most 5 seconds, and errors such as an already exited
        // process are ignored. Under Mono a program bears mono's name, and its command line
        // (/proc/ID/cmdline under Linux) names the file it runs.
        foreach (string name in new string[]{ "RangerCapture", "RangerView", "RangerCalc" })
            foreach (Process process in Process.GetProcesses())
                try
                {
                    string commandLine = "/proc/" + process.Id + "/cmdline";
                    if (string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase) || File.Exists(commandLine) && Array.IndexOf(File.ReadAllText(commandLine).Split('\0'), Path.Combine(Target, name + ".exe")) >= 0)
                    { process.Kill(); process.WaitForExit(5000); }
                }
                catch (Exception) {}
    }

    private static void StartCapture()
    {
        string exe = Path.Combine(Target, "RangerCapture.exe");
        if (!File.Exists(exe)) return;
        // The Run value starts the capture program at each logon; it is written only when the
        // executable was unpacked.
        SetKey(RunKey, "RangerCapture", "\"" + exe + "\"");
        try { Process.Start(new ProcessStartInfo(exe){ UseShellExecute = false, WorkingDirectory = Target }); }
        catch (Exception) {}
        string calc = Path.Combine(Target, "RangerCalc.exe");
        // Calc is started only if a RangerCalc Run value already exists; Install itself never
        // writes that value, but Uninstall removes it.
        RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey);
        try
        {
            if (run != null && run.GetValue("RangerCalc") != null && File.Exists(calc))
                try { Process.Start(new ProcessStartInfo(calc){ UseShellExecute = false, WorkingDirectory = Target }); }
                catch (Exception) {}
        }
        finally { if (run != null) run.Dispose(); }
    }

    // DLLs loaded by Explorer are locked, but a locked file can still be renamed — the old ones are set aside
    private static void MoveLockedFilesAside()
    {
        string temp = Path.GetTempPath();
        // Old copies from earlier runs are deleted first; any still locked are left for a later
        // run.
        foreach (string path in Directory.GetFiles(temp, "rc_old_*.dll")) try { File.Delete(path); } catch (Exception) {}
        if (!Directory.Exists(Target)) return;
        // Only DLLs directly in Target are moved, not those in subfolders, each under a unique
        // GUID name so repeated runs never collide.
        foreach (string path in Directory.GetFiles(Target, "*.dll"))
            try { File.Move(path, Path.Combine(temp, "rc_old_" + Guid.NewGuid().ToString("N") + ".dll")); } catch (Exception) {}
    }

    private static void Install()
    {
        Cursor.Current = Cursors.WaitCursor;
        // Order matters: the package, the helper processes and locked DLLs must release Target
        // before the recursive delete, which throws on any file still in use.
        RemovePackage();
        StopCapture();
        MoveLockedFilesAside();
        // The folder is emptied and recreated because ExtractToDirectory throws when a file it
        // would write already exists.
        if (Directory.Exists(Target)) Directory.Delete(Target, true);
        Directory.CreateDirectory(Target);
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            archive.ExtractToDirectory(Target);
        // Registration runs after extraction because it reads the size of the unpacked files for
        // the uninstall entry.
        Register();
        StartCapture();
    }

    private static void Register()
    {
        string launcher = Path.Combine(Target, "launcher.exe");
        string icon = Path.Combine(Target, "icon.ico");
        string uninstall = Path.Combine(Target, "uninstall.exe");

        // Deleting the whole submenu first removes verbs that no longer appear in Items after an
        // update.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + MenuKey, false);
        for (int i = 0; i < Items.Length; i++)
        {
            string mode = Items[i][0];
            // The CLSID key is built from ClsidPrefix and the row's ID, and only deleted here.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + ClsidPrefix + Items[i][2] + "}", false);
            // Example: index 0 "jpg" gives key "01jpg" and index 11 "about" gives "12about", so
            // names sort in the order of Items.
            string key = @"Software\Classes\" + MenuKey + @"\shell\" + (i + 1).ToString("00") + mode;
            SetKey(key, "MUIVerb", Label(mode), "MultiSelectModel", "Player");
            // Crop is rewritten to accept one file, overriding the "Player" value set just before.
            if (mode == "crop") SetKey(key, "MultiSelectModel", "Single", "CommandFlags", 32);
            if (mode == "settings") SetKey(key, "CommandFlags", 32);
            // The launcher gets the mode, then the file path, e.g. launcher.exe png "C:\x.jpg".
            SetKey(key + @"\command", "", "\"" + launcher + "\" " + mode + " \"%1\"");
        }
        // Linked on the extension entry, with the commands as a submenu.
        foreach (string extension in Extensions("extensions.txt"))
            SetKey(@"Software\Classes\SystemFileAssociations\" + extension + @"\shell\RangerConverter", "MUIVerb", Title, "Icon", icon, "MultiSelectModel", "Player", "ExtendedSubCommandsKey", MenuKey);
        // Video and audio menus are written after the image entries; for an extension in more than
        // one list the last write of ExtendedSubCommandsKey wins.
        RegisterMediaMenu(VideoMenuKey, VideoModes, "video-extensions.txt", launcher, icon);
        RegisterMediaMenu(AudioMenuKey, AudioModes, "audio-extensions.txt", launcher, icon);
        RegisterViewer(icon);
        RegisterEditor(icon);

        long estimated = 0;
        // Sums every file in all subfolders, then divides by 1024 for kilobytes, e.g. 52,428,800
        // bytes gives 51200.
        foreach (FileInfo file in new DirectoryInfo(Target).GetFiles("*", SearchOption.AllDirectories)) estimated += file.Length;
        // Both uninstall commands point to uninstall.exe in Target; the quiet variant adds /silent
        // so Main shows no prompts.
        SetKey(UninstallKey, "DisplayName", Title,
            "DisplayVersion", Version,
            "Publisher", "Ranger 3D",
            "DisplayIcon", icon,
            "InstallLocation", Target,
            "UninstallString", "\"" + uninstall + "\"",
            "QuietUninstallString", "\"" + uninstall + "\" /silent",
            "EstimatedSize", (int)(estimated / 1024),
            "NoModify", 1,
            "NoRepair", 1);

        // Sent once after all registry writes so the shell is told after the menus and
        // associations are complete.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    // Video and audio get their own menu.
    private static void RegisterMediaMenu(string menuKey, string[] modes, string resource, string launcher, string icon)
    {
        // Cleared first so modes dropped from the list do not stay as stale verbs.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + menuKey, false);
        for (int i = 0; i < modes.Length; i++)
        {
            string mode = modes[i];
            // Same numbering as Register, e.g. the sixteenth video mode "settings" becomes
            // "16settings".
            string key = @"Software\Classes\" + menuKey + @"\shell\" + (i + 1).ToString("00") + mode;
            // Only the video editor is limited to a single file; every other mode accepts multiple
            // files.
            SetKey(key, "MUIVerb", Label(mode), "MultiSelectModel", mode == "vedit" ? "Single" : "Player");
            if (mode == "vedit" || mode == "settings") SetKey(key, "CommandFlags", 32);
            SetKey(key + @"\command", "", "\"" + launcher + "\" " + mode + " \"%1\"");
        }
        foreach (string extension in Extensions(resource))
            SetKey(@"Software\Classes\SystemFileAssociations\" + extension + @"\shell\RangerConverter", "MUIVerb", Title, "Icon", icon, "MultiSelectModel", "Player", "ExtendedSubCommandsKey", menuKey);
    }

    // Registers the application and its file types, so the user can choose it as default like any other
    // program (it does not grab the defaults without asking).
    private static void RegisterViewer(string icon)
    {
        // The viewer is started with only the file path, unlike the launcher's mode argument.
        string launcher = Path.Combine(Target, "RangerView.exe");
        // The description is written in the language active at install time.
        SetKey(Capabilities, "ApplicationName", ViewerName,
            "ApplicationDescription", T("Fast viewer of photos, videos, sound and 3D models", "Visualizador rápido de fotos, vídeos, áudio e modelos 3D", "Быстрый просмотр фото, видео, звука и 3D-моделей"),
            "ApplicationIcon", icon);
        // Each group becomes a ProgID with its own icon and open command, and is then offered for
        // every extension of that group.
        foreach (KeyValuePair<string, List<string>> group in ViewerTypes())
        {
            string type = @"Software\Classes\" + group.Key;
            // The default value and FriendlyTypeName both give the group the viewer's name.
            SetKey(type, "", ViewerName, "FriendlyTypeName", ViewerName);
            SetKey(type + @"\DefaultIcon", "", icon);
            SetKey(type + @"\shell\open", "FriendlyAppName", ViewerName);
            SetKey(type + @"\shell\open\command", "", "\"" + launcher + "\" \"%1\"");
            foreach (string extension in group.Value)
            {
                // Adding the ProgID only to OpenWithProgids offers the viewer without changing the
                // extension's current default.
                SetKey(@"Software\Classes\" + extension + @"\OpenWithProgids", group.Key, "");
                // An extension listed in two groups keeps the later group here, while
                // OpenWithProgids holds both.
                SetKey(Capabilities + @"\FileAssociations", extension, group.Key);
            }
        }
        // Links the application to its Capabilities key so Windows lists it among programs that
        // can be chosen as default.
        SetKey(@"Software\RegisteredApplications", ViewerName, Capabilities);
    }

    private static void UnregisterViewer()
    {
        foreach (KeyValuePair<string, List<string>> group in ViewerTypes())
        {
            foreach (string extension in group.Value)
            {
                // Opened writable because values are deleted; a missing key is skipped.
                RegistryKey progids = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension + @"\OpenWithProgids", true);
                try { if (progids != null) progids.DeleteValue(group.Key, false); }
                finally { if (progids != null) progids.Dispose(); }
                // Removing the default restores the association of the app that had it before
                RegistryKey type = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension, true);
                try
                {
                    // Read-only; when the key or the extension's value is absent, before stays
                    // null and the default value is removed instead.
                    RegistryKey previous = Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter\PreviousAssociations");
                    try
                    {
                        // Only an extension whose default still names this ProgID is changed; a
                        // default the user set to another program is left alone.
                        if (type != null && type.GetValue("") as string == group.Key)
                        {
                            string before = previous == null ? null : previous.GetValue(extension) as string;
                            if (before != null) type.SetValue("", before);
                            else type.DeleteValue("", false);
                        }
                    }
                    finally { if (previous != null) previous.Dispose(); }
                }
                finally { if (type != null) type.Dispose(); }
            }
            // The ProgID is deleted after the extension loop, since that loop compares extension
            // defaults against its name.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + group.Key, false);
        }
        // Removes the Default Apps listing; the Capabilities key itself goes when Uninstall
        // deletes Software\RangerConverter afterwards.
        RegistryKey registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
        try { if (registered != null) registered.DeleteValue(ViewerName, false); }
        finally { if (registered != null) registered.Dispose(); }
    }

    /// <summary>
    /// Lazy iterator: each enumeration reads the embedded lists again, so Register and Unregister
    /// always see the same extensions.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, List<string>>> ViewerTypes()
    {
        yield return new KeyValuePair<string, List<string>>("RangerView.Image", Extensions("extensions.txt"));
        // The 3D model list is fixed in code instead of being read from a resource.
        yield return new KeyValuePair<string, List<string>>("RangerView.Model", new List<string>{ ".stl", ".obj", ".3mf", ".ply", ".off", ".glb", ".gltf", ".step", ".stp", ".iges", ".igs" });
        yield return new KeyValuePair<string, List<string>>("RangerView.Video", Extensions("video-extensions.txt"));
        yield return new KeyValuePair<string, List<string>>("RangerView.Audio", Extensions("audio-extensions.txt"));
    }

    // The single editor: registered only as an application, so the double-click keeps opening the viewer.
    private static void RegisterEditor(string icon)
    {
        // Clearing the application key first drops SupportedTypes entries for extensions no longer
        // listed.
        Registry.CurrentUser.DeleteSubKeyTree(EditorKey, false);
        SetKey(EditorKey, "FriendlyAppName", Title);
        SetKey(EditorKey + @"\DefaultIcon", "", icon);
        // The editor is the same executable started with "open" before the path, e.g.
        // RangerConverter.exe open "C:\clip.mp4".
        SetKey(EditorKey + @"\shell\open\command", "", "\"" + Path.Combine(Target, EditorExe) + "\" open \"%1\"");
        foreach (string extension in EditorExtensions())
        {
            // SupportedTypes limits where Windows offers the application, and the OpenWithList
            // subkey adds it to each extension's Open With list.
            SetKey(EditorKey + @"\SupportedTypes", extension, "");
            SetKey(@"Software\Classes\" + extension + @"\OpenWithList\" + EditorExe, "", "");
        }
    }

    private static List<string> EditorExtensions()
    {
        // Joins image, video and audio lists; duplicates only rewrite the same value.
        List<string> extensions = Extensions("extensions.txt");
        extensions.AddRange(Extensions("video-extensions.txt"));
        extensions.AddRange(Extensions("audio-extensions.txt"));
        return extensions;
    }

    private static void UnregisterEditor()
    {
        foreach (string extension in EditorExtensions())
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + extension + @"\OpenWithList\" + EditorExe, false);
        Registry.CurrentUser.DeleteSubKeyTree(EditorKey, false);
    }

    private static void Uninstall()
    {
        // Package and processes go first so nothing holds files in Target; the viewer and editor
        // entries must be undone before Software\RangerConverter, which holds
        // PreviousAssociations, is deleted below.
        RemovePackage();
        StopCapture();
        UnregisterViewer();
        UnregisterEditor();
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            if (run != null) { run.DeleteValue("RangerCapture", false); run.DeleteValue("RangerCalc", false); }
        // DLLs still locked by Explorer are moved to temp so the recursive delete below can
        // succeed.
        MoveLockedFilesAside();
        if (Directory.Exists(Target)) Directory.Delete(Target, true);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + VideoMenuKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + AudioMenuKey, false);
        // The extensions come from the resources embedded in the running remover.
        foreach (string extension in EditorExtensions())
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\" + extension + @"\shell\RangerConverter", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + MenuKey, false);
        foreach (string[] item in Items) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + ClsidPrefix + item[2] + "}", false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // Deletes the settings key last, including Language, Capabilities and any stored previous
        // associations.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\RangerConverter", false);
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    private static bool RunningFromTarget()
    {
        // The trailing backslash keeps a sibling folder such as RangerConverter2 from matching.
        return Application.ExecutablePath.StartsWith(Target + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static void RestartFromTemp(bool silent)
    {
        // A fixed name in temp, overwritten on each run, so repeated removals do not pile up
        // copies.
        string temp = Path.Combine(Path.GetTempPath(), "rc_uninstall.exe");
        File.Copy(Application.ExecutablePath, temp, true);
        // Example: with process id 4242 and /silent the copy gets "/uninstall /wait 4242 /silent".
        // The working directory is temp so the new process does not run from inside Target.
        Process.Start(new ProcessStartInfo(temp, "/uninstall /wait " + Process.GetCurrentProcess().Id + (silent ? " /silent" : "")){ UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}
