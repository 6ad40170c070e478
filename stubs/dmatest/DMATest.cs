// Stand-in for DMATest.exe, the speed-test program in the flasher's speed-tools.zip. It needs a
// speed port (FT601, USB VID_0403 PID 601E/601F/FFFF) that the FTDIBUS3 driver has started, among
// the stand-in devices WIN_STUB_DEVICES names; without one it ends with code 2. With one it times
// two seconds of 1 MiB block transfers (memory copies standing in for the DMA reads), prints the
// rate and records it in dmatest.log beside itself.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class DmaTest
{
    static int Main()
    {
        string devices = Environment.GetEnvironmentVariable("WIN_STUB_DEVICES");
        bool ready = devices != null && File.Exists(devices) && File.ReadAllLines(devices).Select(l => l.Split('|')).Any(f =>
            f.Length >= 4 && Regex.IsMatch(f[0], @"^USB\\VID_0403&PID_(601E|601F|FFFF)", RegexOptions.IgnoreCase) && f[1].Equals("FTDIBUS3", StringComparison.OrdinalIgnoreCase) && (f[3] == "" || f[3] == "0"));
        if (!ready) { Console.Error.WriteLine("未找到已就绪的测速口（FT601 / FTDIBUS3）。"); return 2; }
        byte[] source = new byte[1 << 20], target = new byte[1 << 20];
        long blocks = 0;
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 2000) { Buffer.BlockCopy(source, 0, target, 0, source.Length); blocks++; }
        string line = DateTime.Now.ToString("s") + " DMA 读取速度：" + Math.Round(blocks / clock.Elapsed.TotalSeconds, 1) + " MB/s";
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dmatest.log"), line + Environment.NewLine);
        return 0;
    }
}
