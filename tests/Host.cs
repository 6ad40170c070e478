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
    internal static readonly string Root = Find(System.AppDomain.CurrentDomain.BaseDirectory);
    static readonly string tools = System.Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools";
    internal static readonly string Home = Sandbox();

    /// <summary>
    /// The test process itself gets a home of its own too, set before the product's code reads
    /// it: the folders, Mono's registry, the stand-in devices and board, and ~/.mono/config.
    /// </summary>
    static Host()
    {
        System.Environment.SetEnvironmentVariable("HOME", Home);
        System.Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + tools + ":" + System.Environment.GetEnvironmentVariable("PATH"));
        System.Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Path.Combine(Root, "stubs"));
        foreach (var pair in Variables(Home)) System.Environment.SetEnvironmentVariable(pair[0], pair[1]);
    }

    internal static void Isolate() { }

    static string[][] Variables(string home)
    {
        Directory.CreateDirectory(Path.Combine(home, ".mono"));
        File.WriteAllText(Path.Combine(home, ".mono", "config"), "<configuration><dllmap dll=\"kernel32.dll\" target=\"" + Path.Combine(Root, "stubs", "libkernel32.so") + "\" /></configuration>");
        foreach (string name in new[] { "devices.txt", "board.txt" })
            if (!File.Exists(Path.Combine(home, name))) File.Copy(Path.Combine(Root, "stubs", name), Path.Combine(home, name));
        return new[] {
            new[] { "XDG_DATA_HOME", Path.Combine(home, "data") }, new[] { "XDG_STATE_HOME", Path.Combine(home, "state") },
            new[] { "MONO_REGISTRY_PATH", Path.Combine(home, "registry") },
            new[] { "WIN_STUB_DEVICES", Path.Combine(home, "devices.txt") }, new[] { "WIN_STUB_BOARD", Path.Combine(home, "board.txt") } };
    }

    static string Find(string dir) { return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))); }

    internal static string Sandbox()
    {
        string home = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        return home;
    }

    internal static Process Start(string exe, string arguments, string home)
    {
        var start = new ProcessStartInfo(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, exe), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
        foreach (var pair in Variables(home)) start.EnvironmentVariables[pair[0]] = pair[1];
        return Process.Start(start);
    }

    internal static string Run(string exe, string arguments, string home)
    {
        using (Process p = Start(exe, arguments, home))
        {
            var output = p.StandardOutput.ReadToEndAsync(); var errors = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + arguments); }
            if (p.ExitCode != 0) throw new Exception(exe + " exit " + p.ExitCode + ": " + output.Result + errors.Result);
            return output.Result;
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
