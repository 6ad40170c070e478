using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

internal static class SpeedTools
{
    private static readonly object extractionGate = new object();

    public static string EnsureFiles()
    {
        return Extract(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "SpeedTools-1.5"));
    }

    /// <summary>
    /// The lock serialises extraction within this process. Files whose length and SHA-256 already
    /// match are left untouched, so a running copy is not rewritten.
    /// </summary>
    public static string Extract(string dir)
    {
        lock (extractionGate)
        {
            Directory.CreateDirectory(dir);
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("speed-tools.zip"))
            using (var archive = new ZipArchive(input))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    // Rejects zip entries whose path would resolve outside dir, for example
                    // "..\x". The trailing separator also stops a sibling folder such as "dir2"
                    // from passing the check.
                    if (!target.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) throw new Exception("测速组件路径无效。");
                    // An empty Name marks a directory entry.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target) && new FileInfo(target).Length == entry.Length)
                    {
                        byte[] persisted, packaged;
                        using (var sha = SHA256.Create())
                        using (var source = entry.Open()) persisted = sha.ComputeHash(source);
                        using (var sha = SHA256.Create())
                        using (var existing = File.OpenRead(target)) packaged = sha.ComputeHash(existing);
                        if (Convert.ToBase64String(persisted) == Convert.ToBase64String(packaged))
                            continue;
                    }
                    // Each write goes to a unique temp file and then replaces the target, so a
                    // failed write never leaves a partial target behind.
                    var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        entry.ExtractToFile(temporary);
                        if (File.Exists(target)) File.Replace(temporary, target, null);
                        else File.Move(temporary, target);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
            return dir;
        }
    }

    public static ProcessStartInfo TestStartInfo(string dir)
    {
        return new ProcessStartInfo(Path.Combine(dir, "test", "DMATest.exe")) {
            WorkingDirectory = Path.Combine(dir, "test"), UseShellExecute = true,
            Verb = "runas", WindowStyle = ProcessWindowStyle.Normal
        };
    }

    public static Task Run()
    {
        return Task.Run(delegate {
            string dir = EnsureFiles();
            using (var process = Process.Start(TestStartInfo(dir)))
            {
                if (process == null) throw new Exception("本地测速程序未能启动。");
                // 1.5 秒内以非零退出码结束，视为测速程序未能正常运行。
                if (process.WaitForExit(1500) && process.ExitCode != 0)
                    throw new Exception("本地测速程序启动后退出，退出码：0x" +
                        process.ExitCode.ToString("X8") + "。请检查测速口连接及运行库。");
            }
        });
    }

    public static Task<int> Install()
    {
        return Task.Run(delegate {
            string dir = EnsureFiles();
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            // pnputil runs elevated through the shell, so a declined UAC prompt surfaces as an
            // exception from Process.Start.
            using (var process = Process.Start(new ProcessStartInfo(path,
                "/add-driver \"" + Path.Combine(dir, "driver", "FTDIBUS3.inf") + "\" /install") {
                UseShellExecute = true,
                Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
            {
                if (process == null) throw new Exception("本地驱动安装程序未能启动。");
                process.WaitForExit();
                return process.ExitCode;
            }
        });
    }

    public static string DesktopShortcut()
    {
        string dir = EnsureFiles();
        return Shortcut(dir, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    public static string Shortcut(string dir, string desktop)
    {
        string target = Path.Combine(dir, "test", "DMATest.exe");
        string path = Path.Combine(desktop, "albenia-DMA测速.lnk");
        // An existing shortcut is never overwritten; a timestamped name is used instead.
        if (File.Exists(path)) path = Path.Combine(desktop,
            "albenia-DMA测速-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".lnk");
        object shell = null, scut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            scut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var type = scut.GetType();
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, scut, new object[] { target });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, scut,
                new object[] { Path.GetDirectoryName(target) });
            type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, scut,
                new object[] { target + ",0" });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, scut,
                new object[] { "albenia DMA 测速（管理员运行）" });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, scut, null);
        }
        finally
        {
            if (scut != null) Marshal.FinalReleaseComObject(scut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
        byte[] data = File.ReadAllBytes(path);
        // A valid .lnk file starts with the header size 0x4C and is at least 76 bytes long.
        if (data.Length < 76 || BitConverter.ToUInt32(data, 0) != 0x0000004C) throw new Exception("快捷方式生成失败。");
        // Byte 21 holds bits 8 to 15 of LinkFlags at offset 20. Bit 0x20 there is 0x2000,
        // RunAsUser, so the shortcut asks for elevation. Test checks the same bit.
        data[21] |= 0x20;
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Self-check: extracts into a fresh folder and checks the required files, the launch settings
    /// and the elevation bit of a generated shortcut.
    /// </summary>
    public static void Test(string workspace)
    {
        string dir = Path.GetFullPath(Path.Combine(workspace,
            "speed-test-" + Guid.NewGuid().ToString("N")));
        string extracted = Extract(dir);
        string[] required = { "test/DMATest.exe", "test/FTD3XX.dll", "test/hwd.dll",
            "test/leechcore.dll", "test/vmm.dll", "driver/FTDIBUS3.inf",
            "driver/FTDIBUS3.sys", "driver/ftdibus3.cat" };
        foreach (string item in required)
            if (!File.Exists(Path.Combine(extracted, item))) throw new Exception("Missing component: " + item);
        var info = TestStartInfo(extracted);
        if (info.Verb != "runas" || info.WorkingDirectory != Path.Combine(extracted, "test"))
            throw new Exception("Launch configuration failed");
        string shortcut = Shortcut(extracted, dir);
        byte[] data = File.ReadAllBytes(shortcut);
        if ((BitConverter.ToUInt32(data, 20) & 0x00002000) == 0)
            throw new Exception("Shortcut elevation flag failed");
    }
}
