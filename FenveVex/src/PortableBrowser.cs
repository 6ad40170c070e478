/*
 * Finds a WebView2 runtime folder to use. It prefers a copy bundled beside the executable, then
 * returns null when a system-installed runtime reports a version, then falls back to a cached
 * fixed-version runtime that it downloads, hash-checks and unpacks on first use. Progress text
 * goes through the status callback, and the cancellation token stops the download and is checked
 * again after it and after unpacking. The work happens in a uniquely named scratch folder that is
 * deleted whatever the outcome, and the cache counts as ready only when both its marker file and
 * its executable exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

internal static class PortableBrowser
{
    private const string Version = "152.0.4191.62";
    private const string Url = "https://msedge.sf.dl.delivery.mp.microsoft.com/filestreamingservice/files/0a4a34d9-ccaa-4cef-98b4-58cb313fbfeb/Microsoft.WebView2.FixedVersionRuntime.152.0.4191.62.x64.cab";
    private const string Hash = "2DC7D817DDCE4D036F33684425C218F1CA2D073911136E5D3F8CE9B2340569B5";

    /// <summary>
    /// A null result means the installed runtime should be used; any other result is the folder
    /// holding msedgewebview2.exe.
    /// </summary>
    public static async Task<string> Locate(Action<string> status, CancellationToken cancel)
    {
        string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserRuntime");
        if (File.Exists(Path.Combine(bundled, "msedgewebview2.exe"))) return bundled;
        try
        {
            // A non-empty version string means a runtime is already installed, so no folder is
            // needed; the not-found exception falls through to the cache lookup.
            if (!string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) return null;
        }
        catch (WebView2RuntimeNotFoundException) { }

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DmaAuto", "Browser", Version);
        string runtime = Path.Combine(root, "Microsoft.WebView2.FixedVersionRuntime." + Version + ".x64");
        // The marker is written only after the runtime is moved into place, so a cache folder left
        // by an interrupted attempt has no marker and is rebuilt.
        if (File.Exists(Path.Combine(root, "complete")) && File.Exists(Path.Combine(runtime, "msedgewebview2.exe"))) return runtime;

        // The random suffix keeps concurrent or leftover attempts from sharing a scratch folder.
        string work = root + "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(work);
        string cab = Path.Combine(work, "runtime.cab");
        try
        {
            status("首次扫码需要下载免安装浏览器内核（约 355 MB）。关闭此窗口可取消下载。");
            // OR-ing adds TLS 1.2 without turning off protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(25);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // to disk instead of being buffered in memory.
                using (HttpResponseMessage response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(cab, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        DateTime report = DateTime.MinValue;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancel);
                            total += read;
                            // Throttles progress to one message per 700 ms, and starting from
                            // MinValue makes the first chunk report; total >> 20 gives whole MiB,
                            // e.g. 5,000,000 bytes shows as 4.
                            if ((DateTime.Now - report).TotalMilliseconds > 700)
                            {
                                status("正在下载免安装内核：" + (total >> 20) + " MB / 约 355 MB；关闭可取消。");
                                report = DateTime.Now;
                            }
                        }
                    }
                }
            }
            cancel.ThrowIfCancellationRequested();
            status("正在校验浏览器文件…");
            string actual = await Task.Run(delegate {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(cab))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            });
            // The digest is uppercase hex with the dashes removed, which is the form
            // BitConverter.ToString produces once '-' is stripped.
            if (actual != Hash) throw new Exception("浏览器文件校验失败，请关闭窗口后重试。");
            status("正在解压免安装内核，完成后显示微信二维码…");
            string unpack = Path.Combine(work, "unpacked");
            Directory.CreateDirectory(unpack);
            await Task.Run(delegate {
                // Runs the system expand.exe to extract every file in the cabinet into the unpack
                // folder.
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe"), "\"" + cab + "\" -F:* \"" + unpack + "\"");
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Both pipes are read concurrently before WaitForExit, so a full output buffer
                    // cannot block the child process.
                    Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();
                    Task.WaitAll(output, error);
                    if (process.ExitCode != 0) throw new Exception("浏览器文件解压失败。");
                }
            });
            cancel.ThrowIfCancellationRequested();
            string extracted = Path.Combine(unpack, "Microsoft.WebView2.FixedVersionRuntime." + Version + ".x64");
            if (!File.Exists(Path.Combine(extracted, "msedgewebview2.exe"))) throw new Exception("浏览器包不完整。");
            Directory.CreateDirectory(root);
            // If another attempt already put a runtime here, that copy is kept and this extraction
            // is dropped along with the scratch folder.
            if (!Directory.Exists(runtime)) Directory.Move(extracted, runtime);
            File.WriteAllText(Path.Combine(root, "complete"), Version);
            return runtime;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or the exception
            // already in flight.
            try { Directory.Delete(work, true); } catch { }
        }
    }
}
