using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class StartupCleanupInstaller
{
    private static string HelperPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "香菇头烧录", "Cleanup", "香菇头文件清理4.0.2.exe");
    }

    // 把当前进程的 PID、启动时间（UTC Ticks）和记录文件路径交给清理进程。
    public static void Watch(string record)
    {
        using (var current = Process.GetCurrentProcess())
        using (var process = Process.Start(new ProcessStartInfo(HelperPath(),
            current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " \"" + record + "\"")
        { UseShellExecute = false, CreateNoWindow = true }))
        {
            if (process == null) throw new IOException("无法启动内部副本清理进程。");
        }
    }

    public static void Ensure()
    {
        string helper = HelperPath();
        Directory.CreateDirectory(Path.GetDirectoryName(helper));
        // The helper is written only when it is absent, so an existing copy is never replaced.
        if (!File.Exists(helper))
        {
            var temporary = helper + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("cleanup-helper.exe"))
                using (var output = File.Create(temporary))
                {
                    if (input == null) throw new IOException("清理组件缺失。");
                    input.CopyTo(output);
                }
                // If another instance moved its copy in first, that copy is accepted.
                try { File.Move(temporary, helper); }
                catch (IOException) { if (!File.Exists(helper)) throw; }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The Run value is rewritten on every call and always points at the current helper path.
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            run.SetValue("ValraVikPendingCleanup", "\"" + helper + "\"", RegistryValueKind.String);
        }
    }
}
