extern alias helper;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Cleanup = helper::PendingSourceCleanup;
using Removal = helper::SourceRemoval;

public class CleanupHelperTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "cleanup-test-" + Guid.NewGuid().ToString("N"));

    public CleanupHelperTests()
    {
        // The helper finds its records under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        Cleanup.Folder = Path.Combine(home, "香菇头烧录", "PendingCleanup");
        Directory.CreateDirectory(home);
    }

    public void Dispose() { Directory.Delete(home, true); }

    string Source(string name)
    {
        string path = Path.Combine(home, name);
        File.WriteAllBytes(path, new byte[] { 0xaa, 0x99, 0x55, 0x66, 1, 2, 3 });
        return path;
    }

    void RunHelper(string arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cleanup-helper.exe"), arguments) { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        using (Process p = Process.Start(start)) Assert.True(p.WaitForExit(60000));
    }

    [Fact]
    public void HelperRemovesRegisteredSourceInBothModes()
    {
        string atLogin = Source("login.bin");
        string record = Cleanup.Register(atLogin, File.ReadAllBytes(atLogin));
        RunHelper("");
        Assert.False(File.Exists(atLogin));
        Assert.False(File.Exists(record));

        string watched = Source("watched.bin");
        record = Cleanup.Register(watched, File.ReadAllBytes(watched));
        using (Process owner = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            RunHelper(owner.Id + " " + owner.StartTime.ToUniversalTime().Ticks + " \"" + record + "\"");
        Assert.False(File.Exists(watched));
        Assert.False(File.Exists(record));
    }

    [Fact]
    public void ChangedSourceStaysAndItsRecordIsDropped()
    {
        string path = Source("changed.bin");
        string record = Cleanup.Register(path, File.ReadAllBytes(path));
        File.WriteAllBytes(path, new byte[] { 9, 9, 9, 9, 9, 9, 9 });
        Cleanup.Run();
        Assert.True(File.Exists(path));
        Assert.False(File.Exists(record));
    }

    [Fact]
    public void LinkIsRefused()
    {
        string target = Source("target.bin"), link = Path.Combine(home, "link.bin");
        using (Process p = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false })) p.WaitForExit();
        Assert.Throws<IOException>(() => Removal.Remove(link, File.ReadAllBytes(target)));
        Assert.True(File.Exists(target));
    }
}
