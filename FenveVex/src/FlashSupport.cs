using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the stage echoes of a backend run. A marker counts only as a whole output line, so a
/// script or command echoed into the log never passes for a result.
/// </summary>
internal static class FlashOutcome
{
    public static bool Marker(string output, string marker)
    {
        foreach (string line in (output ?? "").Split('\n'))
            if (line.Trim() == marker) return true;
        return false;
    }

    public static bool Verified(string output) { return Marker(output, "AUTO_STAGE:VERIFIED"); }

    public static bool Written(string output) { return Marker(output, "AUTO_STAGE:WRITTEN"); }
}

/// <summary>
/// Watches the erase reports of a write ("sector N took T ms"). Three sectors in a row that
/// report an erase of under 3 ms, within one second, mean the flash did not really erase, and
/// the write is restarted.
/// </summary>
internal sealed class FastWriteDetector
{
    int fast;
    long firstFast;

    public bool Observe(string line, long elapsedMs)
    {
        Match m = Regex.Match(line ?? "", @"sector \d+ took (\d+) ms");
        if (!m.Success) return false;
        if (long.Parse(m.Groups[1].Value) >= 3) { fast = 0; return false; }
        if (fast == 0 || elapsedMs - firstFast > 1000) { fast = 0; firstFast = elapsedMs; }
        return ++fast >= 3;
    }
}

internal sealed class FastEraseRestartException : Exception
{
    public FastEraseRestartException() : base("检测到异常扇区擦除耗时，本次已中止，准备重新开始。") { }
}

/// <summary>
/// Holds the chosen firmware file open with no sharing while it is flashed, so its bytes cannot
/// change between the read and a later removal.
/// </summary>
internal sealed class FirmwareSourceLease : IDisposable
{
    readonly FileStream stream;
    public readonly string PathName;
    public readonly byte[] Data;

    public FirmwareSourceLease(string path, bool delete)
    {
        PathName = Path.GetFullPath(path);
        // A link can't be removed after the flash, so it is refused before anything starts.
        if (delete && (File.GetAttributes(PathName) & FileAttributes.ReparsePoint) != 0) throw new IOException("源文件为链接，不能在烧录后删除。");
        stream = new FileStream(PathName, FileMode.Open, FileAccess.Read, FileShare.None);
        try
        {
            if (stream.Length < 1 || stream.Length > 67108864) throw new InvalidDataException("固件大小异常。");
            Data = new byte[stream.Length];
            int offset = 0, read;
            while (offset < Data.Length && (read = stream.Read(Data, offset, Data.Length - offset)) > 0) offset += read;
            if (offset != Data.Length) throw new IOException("固件读取不完整。");
        }
        catch { stream.Dispose(); throw; }
    }

    public void Dispose() { stream.Dispose(); }
}

internal static class InternalFirmwareCopy
{
    /// <summary>
    /// Records the tool folder's copy of a firmware whose source is to be deleted, and has the
    /// cleanup helper remove it once this process has ended, even if the flasher is closed or
    /// fails before it removes the copy itself.
    /// </summary>
    public static void Prepare(FirmwareSourceLease source, string copy)
    {
        using (SHA256 sha = SHA256.Create())
            if (Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(copy))) != Convert.ToBase64String(sha.ComputeHash(source.Data)))
                throw new IOException("内部固件副本与源文件不一致。");
        StartupCleanupInstaller.Watch(PendingSourceCleanup.Register(copy, source.Data));
    }
}
