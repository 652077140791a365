/*
 * Exercises the installer and the remover end to end. It calls their Main through reflection,
 * answers their dialogs through Ui.Answer, and checks exit codes, installed files, current-user
 * registry values and running processes. The tests cover a full install followed by removal with
 * the installed remover, how Cancel, /update, /uninstall and /silent change the questions asked,
 * and the remover's /wait and a noisy package command. All three tests share the one install
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs Setup's Main from the built Setup.exe (with payload.zip) and the remover it installs, in the
// throwaway home that build.sh gives the tests: Mono's registry and the install folder lie there.
public class SetupTests
{
    /// <summary>
    /// Bin is the build output two levels above the test binaries; Target is the per-user install
    /// folder under local application data.
    /// </summary>
    private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin"));
    private static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RangerConverter");

    private static int Run(string exe, params string[] args)
    {
        // Main is static and non-public, so it is found with those binding flags; its int result
        // is the exit code the tests compare.
        MethodInfo main = Assembly.LoadFrom(exe).GetType("Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { args });
    }

    private static string Value(string key, string name)
    {
        using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key))
            return opened == null ? null : Convert.ToString(opened.GetValue(name));
    }

    // Whether a process runs the file: under Mono its command line names it.
    private static bool Runs(string exe)
    {
        return Directory.GetDirectories("/proc").Any(process =>
        {
            // Each /proc entry's cmdline holds the arguments separated by NUL bytes; an entry that
            // is not readable, or a process that ends mid-scan, throws and counts as false.
            try { return File.ReadAllText(process + "/cmdline").Split('\0').Contains(exe); }
            catch (Exception) { return false; }
        });
    }

    [Fact]
    public void InstallsRegistersAndTheInstalledRemoverTakesAllAway()
    {
        int code = 0;
        // Both dialogs are answered OK: first the install question naming the target folder, then
        // the completion notice.
        var texts = Ui.Answer(() => code = Run(Path.Combine(Bin, "Setup.exe")), DialogResult.OK, DialogResult.OK);
        Assert.Equal(0, code);
        Assert.Equal(2, texts.Count);
        Assert.Contains("Install Ranger Converter 1.6.1?", texts[0]);
        Assert.Contains(Target, texts[0]);
        Assert.StartsWith("Done.", texts[1]);
        Assert.True(File.Exists(Path.Combine(Target, "RangerView.exe")));
        Assert.True(File.Exists(Path.Combine(Target, "uninstall.exe")));
        Assert.Equal("\"" + Path.Combine(Target, "launcher.exe") + "\" jpg \"%1\"", Value(@"Software\Classes\RangerConverter.Menu\shell\01jpg\command", ""));
        Assert.Equal("Single", Value(@"Software\Classes\RangerConverter.Menu\shell\10crop", "MultiSelectModel"));
        Assert.Equal("RangerConverter.Menu", Value(@"Software\Classes\SystemFileAssociations\.heic\shell\RangerConverter", "ExtendedSubCommandsKey"));
        Assert.Equal("RangerConverter.VideoMenu", Value(@"Software\Classes\SystemFileAssociations\.mkv\shell\RangerConverter", "ExtendedSubCommandsKey"));
        Assert.Equal("To WEBM", Value(@"Software\Classes\RangerConverter.VideoMenu\shell\03vwebm", "MUIVerb"));
        Assert.Equal("RangerConverter.AudioMenu", Value(@"Software\Classes\SystemFileAssociations\.flac\shell\RangerConverter", "ExtendedSubCommandsKey"));
        Assert.Equal("\"" + Path.Combine(Target, "RangerView.exe") + "\" \"%1\"", Value(@"Software\Classes\RangerView.Model\shell\open\command", ""));
        Assert.Equal("", Value(@"Software\Classes\.mp3\OpenWithProgids", "RangerView.Audio"));
        Assert.Equal("RangerView.Image", Value(@"Software\RangerConverter\Capabilities\FileAssociations", ".png"));
        Assert.Equal(@"Software\RangerConverter\Capabilities", Value(@"Software\RegisteredApplications", "Ranger View"));
        Assert.Equal("", Value(@"Software\Classes\Applications\RangerConverter.exe\SupportedTypes", ".wav"));
        Assert.Equal("1.6.1", Value(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter", "DisplayVersion"));
        Assert.True(int.Parse(Value(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter", "EstimatedSize")) > 100);
        // Install leaves RangerCapture.exe running, and the viewer is started on a file inside the
        // install folder, so the remover must end both before the folder can go.
        Assert.True(Ui.Until(() => Runs(Path.Combine(Target, "RangerCapture.exe"))));
        string viewer = Path.Combine(Target, "RangerView.exe");
        Process.Start(new ProcessStartInfo("mono", "\"" + viewer + "\" \"" + Path.Combine(Target, "russian.wav") + "\"") { UseShellExecute = false });
        Assert.True(Ui.Until(() => Runs(viewer)));

        Assert.Equal(0, Run(Path.Combine(Target, "uninstall.exe"), "/silent"));
        Assert.False(Directory.Exists(Target));
        Assert.True(Ui.Until(() => !Runs(viewer) && !Runs(Path.Combine(Target, "RangerCapture.exe"))));
        Assert.Null(Value(@"Software\Classes\RangerConverter.Menu\shell\01jpg", "MUIVerb"));
        Assert.Null(Value(@"Software\Classes\SystemFileAssociations\.mkv\shell\RangerConverter", "MUIVerb"));
        Assert.Null(Value(@"Software\Classes\RangerView.Model", ""));
        Assert.Equal("", Value(@"Software\RegisteredApplications", "Ranger View"));
        Assert.Null(Value(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter", "DisplayVersion"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter"));
    }

    [Fact]
    public void CancelSilentAndUpdateDecideWhatIsAsked()
    {
        int code = 0;
        // Cancel at the first question exits with 1 and installs nothing.
        Assert.Single(Ui.Answer(() => code = Run(Path.Combine(Bin, "Setup.exe")), DialogResult.Cancel));
        Assert.Equal(1, code);
        Assert.False(Directory.Exists(Target));

        // /update skips the install question and shows only the completion notice, and it installs
        // into Target for the uninstall steps below.
        var texts = Ui.Answer(() => code = Run(Path.Combine(Bin, "Setup.exe"), "/update"), DialogResult.OK);
        Assert.Equal(0, code);
        Assert.StartsWith("Done.", Assert.Single(texts));

        texts = Ui.Answer(() => code = Run(Path.Combine(Bin, "Setup.exe"), "/uninstall"), DialogResult.Cancel);
        Assert.Equal(1, code);
        Assert.StartsWith("Remove Ranger Converter?", Assert.Single(texts));
        Assert.True(Directory.Exists(Target));

        Assert.Empty(Ui.Answer(() => code = Run(Path.Combine(Bin, "Setup.exe"), "/uninstall", "/silent")));
        Assert.Equal(0, code);
        Assert.False(Directory.Exists(Target));
    }

    [Fact]
    public void TheRemoverWaitsForTheProcessAndAnUnreadableWaitIsAFailure()
    {
        // sleep is not this Mono's child, as the remover's parent is not.
        var sleep = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 2 & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true });
        // sh backgrounds sleep and prints its process id, so the remover has to wait on a process
        // that is not its child, known only by id.
        string id = sleep.StandardOutput.ReadLine();
        var watch = Stopwatch.StartNew();
        Assert.Equal(0, Run(Path.Combine(Bin, "uninstall.exe"), "/wait", id, "/silent"));
        // The 2-second sleep sets the lower bound, with slack down to 1500 ms; the 9000 ms upper
        // bound shows the remover did not hang.
        Assert.InRange(watch.ElapsedMilliseconds, 1500, 9000);

        int code = 0;
        // An id that is not a number makes the wait fail with code 2. With /silent nothing is
        // shown; without it, one notice asks to close the windows.
        Assert.Empty(Ui.Answer(() => code = Run(Path.Combine(Bin, "uninstall.exe"), "/wait", "soon", "/silent")));
        Assert.Equal(2, code);
        Assert.Contains("Close the Ranger Converter windows", Assert.Single(Ui.Answer(() => code = Run(Path.Combine(Bin, "uninstall.exe"), "/wait", "soon"), DialogResult.OK)));
        Assert.Equal(2, code);

        // A package command whose error report outgrows the pipe does not hold the removal.
        string loud = Path.Combine(Path.GetTempPath(), "loud");
        Directory.CreateDirectory(loud);
        // The fake powershell.exe, placed first on PATH, writes 200000 bytes to stderr, more than
        // a pipe buffer holds, and exits with 1. A remover that waited for the exit before reading
        // the output would block.
        File.WriteAllText(Path.Combine(loud, "powershell.exe"), "#!/bin/sh\nhead -c 200000 /dev/zero >&2\nexit 1\n");
        Process.Start("chmod", "+x " + Path.Combine(loud, "powershell.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", loud + ":" + path);
        // The removal runs on a task, so a blocked remover fails the test after 20 s instead of
        // hanging it; PATH is restored either way.
        try { Assert.True(Task.Run(() => Run(Path.Combine(Bin, "uninstall.exe"), "/silent")).Wait(20000)); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
