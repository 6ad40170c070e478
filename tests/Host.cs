using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the built programs the way the README does: the Windows stand-ins of stubs/ on PATH,
/// and home, temp and registry folders of the test's own, so no test touches this machine's.
/// </summary>
static class Host
{
    internal static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

    static string Find(string dir) { return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))); }

    internal static string Sandbox()
    {
        string home = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        return home;
    }

    internal static Process Start(string exe, string arguments, string home)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools:" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
        return Process.Start(start);
    }

    internal static string Run(string exe, string arguments, string home)
    {
        using (Process p = Start(exe, arguments, home))
        {
            string output = p.StandardOutput.ReadToEndAsync().Result + p.StandardError.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + arguments); }
            if (p.ExitCode != 0) throw new Exception(exe + " exit " + p.ExitCode + ": " + output);
            return output;
        }
    }

    /// <summary>
    /// Pumps the window messages until the condition holds, as the program's own loop would.
    /// </summary>
    internal static void Until(Func<bool> condition, int seconds)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }
}
