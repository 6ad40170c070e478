using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenveVex
{
    /// <summary>
    /// The update check at start: asks the update service (setting UpdateEndpoint) for the newest
    /// release of the product; a newer one is downloaded, checked against its size and SHA-256,
    /// and started in place of this copy. No answer, or any doubt, lets this copy go on.
    /// </summary>
    internal static class StartupUpdate
    {
        internal static bool CheckAndRun(string product, string[] args)
        {
            string endpoint = ConfigurationManager.AppSettings["UpdateEndpoint"];
            if (string.IsNullOrEmpty(endpoint)) return false;
            try
            {
                Release release = Fetch(endpoint, product);
                if (release == null || release.Product != product || new Version(release.Version) <= Assembly.GetExecutingAssembly().GetName().Version) return false;
                string file = Download(release);
                using (Process.Start(new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"").ToArray())) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) })) { }
                return true;
            }
            catch { return false; }
        }

        static Release Fetch(string endpoint, string product)
        {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) })
            {
                string text = client.GetStringAsync(endpoint + (endpoint.Contains("?") ? "&" : "?") + "product=" + Uri.EscapeDataString(product)).Result;
                var d = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string, object>>(text);
                if (d == null) return null;
                object mirrors;
                return new Release
                {
                    Product = CloudFlash.Text(d, "product"), Version = CloudFlash.Text(d, "version"), Sha256 = CloudFlash.Text(d, "sha256").ToLowerInvariant(),
                    Url = CloudFlash.Text(d, "url"), Bytes = CloudFlash.Number(d, "bytes"),
                    Mirrors = d.TryGetValue("mirrors", out mirrors) && mirrors is System.Collections.ArrayList ? ((System.Collections.ArrayList)mirrors).OfType<string>().ToArray() : new string[0]
                };
            }
        }

        /// <summary>
        /// Tries the release address, then each mirror; only a file of the announced size and hash
        /// is kept.
        /// </summary>
        static string Download(Release release)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "Updates");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, release.Product + "-" + new Version(release.Version) + ".exe");
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
                foreach (string url in new[] { release.Url }.Concat(release.Mirrors))
                {
                    try
                    {
                        byte[] data = client.GetByteArrayAsync(url).Result;
                        string hash;
                        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                        if (data.LongLength != release.Bytes || hash != release.Sha256) continue;
                        File.WriteAllBytes(file, data);
                        return file;
                    }
                    catch (AggregateException) { }
                }
            throw new InvalidDataException("更新文件校验失败。");
        }
    }
}
