// Stand-in for the bundled runtime\pythonw.exe (Python with app.pyw and step.py). It is a managed
// program, so Mono starts it even where an unzipped copy lost its execute bit. It appends the
// arguments it got to pythonw.log beside it and exits 0. For step.py IN OUT.glb it converts the
// STEP/IGES model to GLB with step.js (the npm package occt-import-js run by node) and returns
// node's exit code, non-zero when that fails.
using System;
using System.Diagnostics;
using System.IO;

internal static class Pythonw
{
    private static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        // The copy named "runtime\pythonw.exe" lies in the program's folder, beside runtime/.
        if (!File.Exists(Path.Combine(here, "step.js")) && Directory.Exists(Path.Combine(here, "runtime"))) here = Path.Combine(here, "runtime");
        File.AppendAllText(Path.Combine(here, "pythonw.log"), string.Join(" ", args) + "\n");
        int script = Array.FindIndex(args, a => !a.StartsWith("-"));
        if (script < 0 || !args[script].EndsWith("step.py")) return 0;
        var start = new ProcessStartInfo("node", "\"" + Path.Combine(here, "step.js") + "\"") { UseShellExecute = false };
        for (int i = script + 1; i < args.Length; i++) start.Arguments += " \"" + args[i] + "\"";
        using (Process node = Process.Start(start))
        {
            node.WaitForExit();
            return node.ExitCode;
        }
    }
}
