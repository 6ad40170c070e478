/*
 * Extracts an embedded executable into a per-user cache folder keyed by its SHA-256 and launches
 * it, or brings an already-running copy to the front. Prepare serializes extraction across
 * processes with a named mutex and reuses any existing file whose hash matches. Otherwise it
 * writes a temporary file, checks it again, and moves or replaces it into place. OpenAsync runs on
 * the thread pool under a lock that guards the shared active field, trying the remembered process
 * first, then any running process started from the same path, and finally a new launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal static class SecondaryOptimizerEntry
{
    internal const string PayloadSha256 = BuildInfo.OptimizerSha256;
    private const string ResourceName = "secondary-optimizer.exe";
    private static readonly object gate = new object();
    private static Process active;

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Hashes from the stream's current position to its end and returns lowercase hex, so the
    /// result compares directly with PayloadSha256.
    /// </summary>
    private static string Digest(Stream stream)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A missing or unreadable file counts as a mismatch instead of throwing.
    /// </summary>
    private static bool Matches(string file)
    {
        try { using (FileStream stream = File.OpenRead(file)) return Digest(stream) == PayloadSha256; }
        catch { return false; }
    }

    internal static string Prepare(string cacheRoot)
    {
        // The folder name embeds the first 16 hex digits of the hash, so a different payload gets
        // its own folder.
        string folder = Path.Combine(Path.GetFullPath(cacheRoot), "v1.1.1-" + PayloadSha256.Substring(0, 16));
        string final = Path.Combine(folder, "香菇_副机优化.exe");
        using (Mutex mutex = new Mutex(false, @"Local\GarvifenSecondaryExtract_" + PayloadSha256.Substring(0, 16)))
        {
            bool got;
            // Waits up to 8 seconds; an abandoned mutex still grants ownership, so the work goes
            // ahead.
            try { got = mutex.WaitOne(8000); }
            catch (AbandonedMutexException) { got = true; }
            if (!got) throw new IOException("副机优化正在准备，请稍后重试。");
            try
            {
                if (Matches(final)) return final;
                Directory.CreateDirectory(folder);
                string temporary = Path.Combine(folder, ".prepare-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                    {
                        // Rejects a missing resource, one over 2 MiB (2097152 bytes), or one whose
                        // hash differs, before any bytes are written.
                        if (resource == null || resource.Length > 2097152L || Digest(resource) != PayloadSha256)
                            throw new InvalidDataException("副机优化组件校验失败，请重新下载烧录器。");
                        // Rewinds the stream because Digest has read it to the end.
                        resource.Position = 0;
                        using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            resource.CopyTo(output);
                    }
                    if (!Matches(temporary)) throw new InvalidDataException("副机优化组件保存不完整，请重试。");
                    // Replace is used when the target exists because File.Move throws if the
                    // destination is already there.
                    if (File.Exists(final)) File.Replace(temporary, final, null);
                    else File.Move(temporary, final);
                    return final;
                }
                finally
                {
                    // After a successful move or replace the temporary name is gone, so this only
                    // removes leftovers from a failure.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Reports true for any live process, even one without a main window yet; command 9 restores a
    /// minimized window before it is focused.
    /// </summary>
    private static bool Focus(Process process)
    {
        try
        {
            if (process == null || process.HasExited) return false;
            process.Refresh();
            IntPtr window = process.MainWindowHandle;
            if (window != IntPtr.Zero) { ShowWindowAsync(window, 9); SetForegroundWindow(window); }
            return true;
        }
        catch { return false; }
    }

    internal static Task OpenAsync()
    {
        return Task.Run(delegate {
            lock (gate)
            {
                if (Focus(active)) return;
                string path = Prepare(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValraVik", "SecondaryOptimizer"));
                // A running copy counts only if its main module is this exact path, compared
                // case-insensitively; the first one that focuses becomes active and is kept
                // undisposed, and every other handle is disposed.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
                {
                    bool keep = false;
                    try
                    {
                        if (string.Equals(process.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase) && Focus(process))
                        { active = process; keep = true; return; }
                    }
                    catch { }
                    finally { if (!keep) process.Dispose(); }
                }
                // The previous handle is disposed before the field is overwritten, so it is not
                // leaked.
                if (active != null) active.Dispose();
                active = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
                // Gives the new process up to 3 seconds to become idle so Focus can find its main
                // window; failures such as a process with no message loop are ignored.
                try { active.WaitForInputIdle(3000); } catch { }
                Focus(active);
            }
        });
    }
}
