using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The flasher's start, its licence, the joins of its window and the rules its flash rests on.
/// Tests that need the licence put LicenseSession into its activated state through reflection.
/// </summary>
public class FlasherTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

    internal static void Licensed()
    {
        typeof(LicenseSession).GetField("machine", Any).SetValue(null, LicenseCore.MachineCode());
        typeof(LicenseSession).GetField("grant", Any).SetValue(null, "test-grant");
        typeof(LicenseSession).GetField("expires", Any).SetValue(null, DateTime.UtcNow.AddHours(1));
    }

    internal static object Call(string name, params object[] args)
    {
        try { return typeof(AutoFlash).GetMethod(name, Any).Invoke(null, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public FlasherTests() { Host.Isolate(); }

    public void Dispose() { LicenseSession.ResetActivation(); }

    static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    [Fact]
    public void StartsUpToTheActivationWindowAndEndsWhenItCloses()
    {
        PendingSourceCleanup.Folder = Path.Combine(Host.Sandbox(), "PendingCleanup");
        string machine = null;
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate {
            var window = Application.OpenForms.OfType<ActivationForm>().FirstOrDefault();
            if (window == null) return;
            timer.Stop();
            machine = window.Controls.OfType<TextBox>().First().Text;
            Assert.Contains(window.Controls.OfType<Button>(), b => b.Text == "微信发送机器码");
            Assert.Contains(window.Controls.OfType<Button>(), b => b.Name == "relief-open");
            window.Close();
        };
        timer.Start();
        Assert.Equal(0, Call("Main", new object[] { new string[0] }));
        Assert.Equal(LicenseCore.MachineCode(), machine);
        Assert.Throws<UnauthorizedAccessException>(() => LicenseSession.Require());
    }

    [Fact]
    public void LicenceSignedByAnotherKeyIsRefused()
    {
        long expires = (long)(DateTime.UtcNow.AddDays(30) - new DateTime(1970, 1, 1)).TotalSeconds;
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "product", "flash" }, { "machine", LicenseCore.MachineCode() }, { "grant", "g" }, { "expires", expires } }));
        using (var key = new RSACryptoServiceProvider(2048))
        {
            string token = "XGTA1." + Base64Url(payload) + "." + Base64Url(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
            Assert.Throws<InvalidDataException>(() => LicenseSession.Accept(token));
        }
        Assert.Throws<UnauthorizedAccessException>(() => LicenseSession.Require());
        Assert.Throws<ArgumentException>(() => LicenseCore.Normalize("not-a-code"));
    }

    /// <summary>
    /// The methods a handler reaches: its own calls, and those of the state machine of an async
    /// handler.
    /// </summary>
    static IEnumerable<string> Reached(MethodInfo method)
    {
        var names = new List<string>();
        var machine = method.GetCustomAttribute<AsyncStateMachineAttribute>();
        if (machine != null) method = machine.StateMachineType.GetMethod("MoveNext", Any);
        byte[] il = method.GetMethodBody().GetILAsByteArray();
        for (int i = 0; i + 4 < il.Length; i++)
            if (il[i] == 0x28 || il[i] == 0x6F || il[i] == 0x06 && i > 0 && il[i - 1] == 0xFE)
                try { names.Add(method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)).Name); } catch { }
        return names;
    }

    static Delegate Handler(System.ComponentModel.Component owner, string eventKey)
    {
        var field = typeof(Control).GetField(eventKey, Any) ?? typeof(Form).GetField(eventKey, Any);
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", Any).GetValue(owner, null);
        return events[field.GetValue(null)];
    }

    static void Joined(Delegate handler, string expected)
    {
        Assert.NotNull(handler);
        Assert.Contains(handler.GetInvocationList(), d => d.Method.Name == expected || Reached(d.Method).Contains(expected));
    }

    [Fact]
    public void MainWindowBehindTheLicenceHasItsControlsJoined()
    {
        Licensed();
        using (var window = new AutoFlash())
        {
            Func<string, Button> button = name => (Button)typeof(AutoFlash).GetField(name, Any).GetValue(window);
            string[,] joins = {
                { "choose", "StartBurn" }, { "read", "ReadClick" }, { "driver", "DriverClick" }, { "speedDriver", "ManualSpeedDriver" }, { "speedRun", "ManualSpeedRun" },
                { "speedDesktop", "ManualSpeedDesktop" }, { "rescue", "ManualRescue" }, { "copyLog", "ReturnToActivation" }, { "secondaryOptimizer", "ManualSecondaryOptimizer" },
                { "cancel", "CancelWrite" }, { "sendWechat", "OpenBeside" } };
            for (int i = 0; i < joins.GetLength(0); i++) Joined(Handler(button(joins[i, 0]), "ClickEvent"), joins[i, 1]);
            Func<string, Delegate> tick = name => (Delegate)typeof(Timer).GetField("Tick", Any).GetValue(typeof(AutoFlash).GetField(name, Any).GetValue(window));
            Joined(tick("timer"), "TimerTick");
            Joined(tick("speedPortTimer"), "SpeedPortMonitorTick");
            Joined(tick("driverStateTimer"), "RefreshSpeedPort");
            Joined(Handler(window, "ShownEvent"), "ResumeTick");
            Joined(Handler(window, "ShownEvent"), "RefreshSpeedPort");
            Assert.True(window.Controls.Find("secondary-optimizer", true).Length == 1);

            // 返回激活界面: the licence is dropped and the window closes to show activation again.
            window.Show();
            Host.Until(() => button("copyLog").CanSelect, 10);
            button("copyLog").PerformClick();
            Assert.True((bool)typeof(AutoFlash).GetField("returnToActivation", Any).GetValue(window));
            Assert.Throws<UnauthorizedAccessException>(() => LicenseSession.Require());
        }
    }

    static byte[] Bitstream(uint id)
    {
        return new byte[] { 0xff, 0xff, 0xaa, 0x99, 0x55, 0x66, 0x20, 0, 0, 0, 0x30, 1, 0x80, 1, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
    }

    [Fact]
    public void FlashRules()
    {
        // Model ignores the revision nibble and refuses unknown parts.
        Assert.Equal("xc7a100t", Call("Model", 0x13631093u));
        Assert.Throws<Exception>(() => Call("Model", 0x0362E093u));

        // The adapter prefix and the scripts built on it.
        Assert.Contains("adapter driver ch347", (string)Call("Prefix", "CH347"));
        Assert.Contains("ftdi vid_pid 0x0403 0x6014", (string)Call("Prefix", "RS232|6014"));
        Assert.Throws<Exception>(() => Call("Prefix", "J-Link"));
        Assert.Contains("xilinx_print_dna", (string)Call("ReadScript", "CH347"));
        string script = (string)Call("WriteScript", "CH347", 0x0362D093u, "005c4d4a6f31685c");
        Assert.True(script.IndexOf("BOARD_CHANGED") < script.IndexOf("jtagspi_init") && script.IndexOf("CHIP_CHANGED") < script.IndexOf("flash write_image"));
        Assert.Contains("bscan_spi_xc7a35t.bit", script);
        Assert.Throws<Exception>(() => Call("WriteScript", "CH347", 0x0362D093u, "005C4D4A6F31685C"));
        Assert.Throws<Exception>(() => Call("WriteScript", "CH347", 0x0362D093u, "005c4d4a6f31685c}\nexit {"));

        // A retry skips the identity checks but keeps the write.
        string retry = (string)Call("RetryWriteScript", script);
        Assert.DoesNotContain("BOARD_CHANGED", retry);
        Assert.StartsWith((string)Call("Prefix", "CH347") + "init\necho AUTO_STAGE:WRITE\n", retry);
        Assert.Throws<Exception>(() => Call("RetryWriteScript", "init\nshutdown\n"));

        // The chip named in a bitstream.
        Assert.Equal(0x03632093u, Call("FirmwareChip", Bitstream(0x03632093)));
        Assert.Throws<Exception>(() => Call("FirmwareChip", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        Assert.Throws<Exception>(() => Call("FirmwareChip", Bitstream(0x0362E093)));
        Assert.Throws<Exception>(() => Call("FirmwareChip", Bitstream(0x03632093).Take(14).ToArray()));

        Assert.True((bool)Call("IsWriteEnd", 990000L, 1000000L));
        Assert.False((bool)Call("IsWriteEnd", 989999L, 1000000L));
        Assert.False((bool)Call("IsWriteEnd", 1000001L, 1000000L));

        // Rescue: choice 0 follows the detected chip; a named choice must match it.
        Assert.Equal(0x03631093u, Call("RescueTarget", 0, 0x13631093u));
        Assert.Equal(0x0362D093u, Call("RescueTarget", 1, 0x0362D093u));
        Assert.Throws<Exception>(() => Call("RescueTarget", 2, 0x0362D093u));
        Assert.Throws<Exception>(() => Call("RescueTarget", 4, 0x0362D093u));

        // Results count only as whole lines of the backend's output.
        Assert.True(FlashOutcome.Verified("Info : x\nAUTO_STAGE:VERIFIED\r\n"));
        Assert.False(FlashOutcome.Verified("echo AUTO_STAGE:VERIFIED\n"));
        Assert.True(FlashOutcome.Written("AUTO_STAGE:WRITTEN"));
        Assert.False(FlashOutcome.Marker("AUTO_RESULT:SUCCESSFUL", "AUTO_RESULT:SUCCESS"));

        // Three instant sector erases in a row restart the write; a normal one resets the count.
        var detector = new FastWriteDetector();
        Assert.False(detector.Observe("Info : sector 0 took 0 ms", 10));
        Assert.False(detector.Observe("Info : sector 1 took 1 ms", 11));
        Assert.False(detector.Observe("Info : sector 2 took 120 ms", 140));
        Assert.False(detector.Observe("Info : sector 3 took 0 ms", 141));
        Assert.False(detector.Observe("Info : sector 4 took 0 ms", 142));
        Assert.True(detector.Observe("Info : sector 5 took 0 ms", 143));

        string failure = StableScrollPanel.BackendFailure("Info : start\nError: BOARD_CHANGED\nshutdown\n", 1);
        Assert.Contains("0x00000001", failure);
        Assert.Contains("Error: BOARD_CHANGED", failure);

        // A service reply signed by any key but the built-in one is refused.
        byte[] body = Encoding.UTF8.GetBytes("{\"protocol\":1}");
        string publicKey = new StreamReader(typeof(AutoFlash).Assembly.GetManifestResourceStream("license-public.xml")).ReadToEnd();
        using (var key = new RSACryptoServiceProvider(2048))
        {
            string signed = "XGTF1." + Base64Url(body) + "." + Base64Url(key.SignData(body, CryptoConfig.MapNameToOID("SHA256")));
            Assert.Throws<InvalidDataException>(() => CloudFlash.Verify(signed, "n", new byte[0], "m", "g", publicKey));
        }
    }
}
