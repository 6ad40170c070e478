using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The flasher's jobs on their stand-ins (board, adapter, devices, driver tools, servers). Each
/// begins behind the licence, and behind the flash service where the job passes it: the test
/// puts CloudFlash into the state an accepted permit leaves.
/// </summary>
public class FlasherJobTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
    const uint Xc7a35t = 0x0362D093;
    readonly AutoFlash window;
    readonly List<Process> servers = new List<Process>();

    public FlasherJobTests()
    {
        Host.Isolate();
        File.Copy(Path.Combine(Host.Root, "stubs", "devices.txt"), Environment.GetEnvironmentVariable("WIN_STUB_DEVICES"), true);
        Board("");
        FlasherTests.Licensed();
        window = new AutoFlash();
    }

    public void Dispose()
    {
        foreach (Process p in servers) { try { p.Kill(); } catch { } p.Dispose(); }
        window.Dispose();
        LicenseSession.ResetActivation();
        CloudFlash.Reset();
    }

    static void Board(string changes)
    {
        string path = Environment.GetEnvironmentVariable("WIN_STUB_BOARD");
        File.WriteAllText(path, File.ReadAllText(Path.Combine(Host.Root, "stubs", "board.txt")) + changes);
        File.Delete(Path.Combine(Path.GetDirectoryName(path), "board-flash.bin"));
    }

    static byte[] FlashImage() { string path = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("WIN_STUB_BOARD")), "board-flash.bin"); return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]; }

    T Field<T>(string name) { return (T)typeof(AutoFlash).GetField(name, Any).GetValue(window); }
    void Set(string name, object value) { typeof(AutoFlash).GetField(name, Any).SetValue(window, value); }
    object Run(string name, params object[] args)
    {
        try
        {
            object result = typeof(AutoFlash).GetMethod(name, Any).Invoke(window, args);
            var task = result as Task;
            if (task == null) return result;
            Host.Until(() => task.IsCompleted, 120);
            if (task.IsFaulted) throw task.Exception.InnerException;
            var value = task.GetType().GetProperty("Result");
            return value == null ? null : value.GetValue(task, null);
        }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    void Serve(string arguments)
    {
        Process p = Host.Start("services.exe", arguments, Host.Home);
        servers.Add(p);
        Assert.Equal("services ready", p.StandardOutput.ReadLine());
    }

    /// <summary>
    /// A board on the CH347 adapter, read and ready, with a firmware in the tool folder and the
    /// service's permit for it, as StartBurn leaves them before the write.
    /// </summary>
    byte[] ReadyToWrite(int size)
    {
        byte[] data = new byte[size];
        new Random(size).NextBytes(data);
        File.WriteAllBytes(Path.Combine(Field<string>("root"), "firmware.bin"), data);
        var device = ((System.Collections.IList)FlasherTests.Call("Devices"))[0];
        Set("key", device.GetType().GetField("Key").GetValue(device)); Set("adapter", "CH347"); Set("chip", Xc7a35t); Set("currentDna", "005c4d4a6f31685c");
        typeof(CloudFlash).GetField("deviceKey", Any).SetValue(null, CloudFlash.Hash(System.Text.Encoding.UTF8.GetBytes(Field<string>("key"))));
        Permit(data);
        Set("flashing", true); Set("cancelRequested", false);
        Run("BeginProgress");
        return data;
    }

    static void Permit(byte[] data)
    {
        typeof(CloudFlash).GetField("digest", Any).SetValue(null, CloudFlash.Hash(data));
        typeof(CloudFlash).GetField("length", Any).SetValue(null, data.LongLength);
        typeof(CloudFlash).GetField("prepared", Any).SetValue(null, true);
        typeof(CloudFlash).GetField("permitAge", Any).SetValue(null, Stopwatch.StartNew());
    }

    /// <summary>
    /// StartBurn's write from after the service calls: the chosen file held by its lease, and with
    /// delete the tool folder's copy handed to the cleanup helper, then BurnWithRecovery.
    /// </summary>
    byte[] BurnChosen(bool delete)
    {
        byte[] data = ReadyToWrite(300000);
        string chosen = Path.Combine(Host.Home, "chosen.bin");
        File.WriteAllBytes(chosen, data);
        Set("selectedFirmwarePath", chosen);
        using (var source = new FirmwareSourceLease(chosen, delete))
        {
            if (delete)
            {
                StartupCleanupInstaller.Ensure();
                InternalFirmwareCopy.Prepare(source, Path.Combine(Field<string>("root"), "firmware.bin"));
            }
            Assert.True(FlashOutcome.Verified((string)Run("BurnWithRecovery", Script())));
        }
        Assert.Equal(data, FlashImage());
        return data;
    }

    string Script() { return (string)FlasherTests.Call("WriteScript", "CH347", Xc7a35t, "005c4d4a6f31685c"); }

    [Fact]
    public void WriteEndsVerifiedAndProgressReaches99Then100AndARescueWritesItsImage()
    {
        BurnChosen(false);
        Run("FlushNotes", true);
        Assert.Equal(99, Field<ProgressBar>("burnProgress").Value);
        Run("CompleteProgress");
        Assert.Equal(100, Field<ProgressBar>("burnProgress").Value);
        Assert.Equal("烧录成功", Field<Label>("state").Text);

        // With a firmware still chosen, the rescue writes the image it got the permit for.
        Board("");
        byte[] rescue = (byte[])FlasherTests.Call("RescueData", Xc7a35t);
        File.WriteAllBytes(Path.Combine(Field<string>("root"), "rescue-xc7a35t.bin"), rescue);
        Set("activeFirmwareName", "rescue-xc7a35t.bin");
        Permit(rescue);
        Assert.True(FlashOutcome.Verified((string)Run("BurnWithRecovery", Script().Replace("firmware.bin", "rescue-xc7a35t.bin"))));
        Assert.Equal(rescue, FlashImage());
    }

    [Fact]
    public void ChangedBoardStopsBeforeAnythingIsWritten()
    {
        Board("dna=005c4d4a6f31685d\n");
        ReadyToWrite(200000);
        var error = Assert.ThrowsAny<Exception>(() => Run("Backend", Script(), true));
        Assert.Contains("BOARD_CHANGED", error.Message);
        Assert.Empty(FlashImage());
    }

    [Fact]
    public void CancelStopsTheWrite()
    {
        Board("block_ms=400\n");
        byte[] data = ReadyToWrite(1 << 20);
        var write = (Task<string>)typeof(AutoFlash).GetMethod("Backend", Any).Invoke(window, new object[] { Script(), true });
        Host.Until(() => FlashImage().Length > 0, 30);
        Run("CancelWrite");
        Host.Until(() => write.IsCompleted, 30);
        Assert.True(write.IsCanceled);
        Assert.NotEqual(data, FlashImage());
    }

    [Fact]
    public void CrashAndFastEraseRestartTakeTheRetryPath()
    {
        // The retry asks the flash service for a new permit, which the stand-in refuses.
        Serve("flash=18742");
        foreach (string board in new[] { "crash_at=0x10000\n", "fast_erase=1\n" })
        {
            Board(board);
            ReadyToWrite(300000);
            Field<Label>("state").Text = "";
            Assert.Throws<UnauthorizedAccessException>(() => Run("FlashWithRecovery", Script()));
            Assert.Equal("正在重新开始烧录…", Field<Label>("state").Text);
        }

        // A crash past the last address ends FlashWithRecovery; BurnWithRecovery retries it on the
        // same transport, and that run finds the permit used up by the crashed one.
        Board("crash_at=0x640000\n");
        ReadyToWrite(100 * 65536 + 1);
        Assert.Throws<InvalidDataException>(() => Run("BurnWithRecovery", Script()));
        Run("FlushNotes", true);
        Assert.Contains("后端内部崩溃，正在自动重试 (1/2)", Field<Control>("log").Text);
    }

    [Fact]
    public void DnaReadParsesThroughReadScript()
    {
        ReadyToWrite(1000);
        string output = (string)Run("Backend", FlasherTests.Call("ReadScript", "CH347"), false);
        Assert.Equal("xc7a35t", FlasherTests.Call("Model", Convert.ToUInt32(Regex.Match(output, "IDCODE:([0-9a-f]{8})").Groups[1].Value, 16)));
        string dna = Regex.Match(output, @"DNA = [01]+ \(0x([0-9a-f]{16})\)").Groups[1].Value;
        FlasherTests.Call("ValidateDna", dna);
        Assert.Equal("005c4d4a6f31685c", dna);
    }

    [Fact]
    public void RescueDataForEachChip()
    {
        foreach (uint id in new uint[] { 0x0362D093, 0x03632093, 0x03631093 })
            Assert.Equal(id, FlasherTests.Call("FirmwareChip", FlasherTests.Call("RescueData", id | 0x10000000)));
        Assert.Throws<Exception>(() => FlasherTests.Call("RescueData", 0x0362C093u));
    }

    [Fact]
    public void EmbeddedProgramsAndToolsUnpack()
    {
        string dir = Path.Combine(Host.Home, "unpack-" + Guid.NewGuid().ToString("N"));
        string optimizer = SecondaryOptimizerEntry.Prepare(dir);
        Assert.Equal(SecondaryOptimizerEntry.PayloadSha256, CloudFlash.Hash(File.ReadAllBytes(optimizer)));
        Assert.Equal(optimizer, SecondaryOptimizerEntry.Prepare(dir));
        string tools = SpeedTools.Extract(Path.Combine(dir, "speed"));
        foreach (string item in new[] { "test/DMATest.exe", "test/FTD3XX.dll", "test/hwd.dll", "test/leechcore.dll", "test/vmm.dll", "driver/FTDIBUS3.inf", "driver/FTDIBUS3.sys", "driver/ftdibus3.cat" })
            Assert.True(File.Exists(Path.Combine(tools, item)), item);
        FlasherTests.Call("Tests");
    }

    [Fact]
    public void DevicesAreDetectedAndDriverInstallsMarkThemDriven()
    {
        var devices = (System.Collections.IList)FlasherTests.Call("Devices");
        Assert.Equal(1, devices.Count);
        Func<bool> needsDriver = () => (bool)devices[0].GetType().GetField("NeedsDriver").GetValue(devices[0]);
        Assert.True(needsDriver());
        var port = SpeedPortDetector.Read();
        Assert.True(port.Connected == 1 && port.Missing == 1 && port.Ready == 0);

        Run("InstallDriver", devices[0], true);
        Assert.Contains("安装成功", Field<Control>("log").Text);
        devices = (System.Collections.IList)FlasherTests.Call("Devices");
        Assert.False(needsDriver());
        // A reinstall while another job holds busy leaves it held.
        Set("ready", true); Set("busy", true);
        Run("ManualDriver");
        Assert.True(Field<bool>("busy"));
        Assert.Equal(0, SpeedTools.Install().Result);
        port = SpeedPortDetector.Read();
        Assert.True(port.Connected == 1 && port.Ready == 1);
    }

    [Fact]
    public void DeletingFlashRemovesSourceAndCopyAndTheHelperRemovesACopyLeftBehind()
    {
        // The helper can't remove the copy while the write holds it.
        byte[] data = BurnChosen(true);
        // The flasher leaves the copy; the cleanup helper it started removes it.
        Host.Until(() => !File.Exists(Path.Combine(Field<string>("root"), "firmware.bin")), 60);
        string source = Path.Combine(Host.Home, "chosen.bin");
        SourceRemoval.Remove(source, data);
        Assert.False(File.Exists(source));
    }

    [Fact]
    public void UpdateCheckTakesANewerReleaseAndRefusesABadHash()
    {
        string home = Host.Sandbox(), log = Path.Combine(home, "state", "stub-release.log");
        Serve("update=18741");
        using (Process flasher = Host.Start("FenveVex.exe", "", home))
            Assert.True(flasher.WaitForExit(60000) && flasher.ExitCode == 0);
        Host.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"), 30);
        Assert.Contains(Path.Combine("Updates", "flash-4.1.0.exe"), File.ReadAllText(log));

        foreach (Process p in servers) p.Kill();
        Serve("update=18741 sha256=" + new string('0', 64));
        File.Delete(log);
        using (Process flasher = Host.Start("FenveVex.exe", "", home))
        {
            // No update: the flasher goes on to its activation window.
            Assert.False(flasher.WaitForExit(8000));
            flasher.Kill();
        }
        Assert.False(File.Exists(log));
    }
}
