using System;
using System.IO;

/// <summary>
/// Prepares the embedded browser before any window opens: the WeChat windows make a fresh profile
/// folder each time and delete it on close, which can fail while the browser is still exiting;
/// the folders left behind by earlier runs are removed here.
/// </summary>
internal static class BrowserBoot
{
    public static void Init()
    {
        foreach (string folder in Directory.GetDirectories(Path.GetTempPath(), "DmaWechatSession-*"))
        {
            // A day's age keeps the profile of a window that another running copy has open.
            try { if (Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-1)) Directory.Delete(folder, true); }
            catch { }
        }
    }
}
