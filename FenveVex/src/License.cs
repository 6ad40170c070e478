using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Licence tokens: XGTA1.&lt;payload&gt;.&lt;signature&gt;, base64url, with the payload signed
/// (RSA, SHA-256) by the key whose public half is resource license-public.xml.
/// </summary>
internal static class LicenseCore
{
    internal static RSACryptoServiceProvider Rsa() { return new RSACryptoServiceProvider(); }

    static string PublicKey()
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("license-public.xml"))
        using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
    }

    static byte[] Decode(string s)
    {
        if (!Regex.IsMatch(s, "\\A[A-Za-z0-9_-]+\\z")) throw new InvalidDataException();
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// The machine code: 20 hex digits in groups of four, from this Windows installation's id.
    /// </summary>
    internal static string MachineCode()
    {
        string id = null;
        try { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (key != null) id = key.GetValue("MachineGuid") as string; } catch { }
        using (SHA256 sha = SHA256.Create())
        {
            string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("xgt-machine|" + (id ?? Environment.MachineName)))).Replace("-", "");
            return Regex.Replace(hex.Substring(0, 20), "(.{4})(?!$)", "$1-");
        }
    }

    internal static string Normalize(string machine)
    {
        string code = (machine ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "\\A[0-9A-F]{4}(-[0-9A-F]{4}){4}\\z")) throw new ArgumentException("机器码格式不正确。");
        return code;
    }

    /// <summary>
    /// Checks a licence for this machine: its signature against the built-in public key (at least
    /// 3072 bits), the product, the machine code and the expiry. Anything else throws.
    /// </summary>
    internal static Dictionary<string, object> Verify(string token, string machine)
    {
        try
        {
            string[] p = (token ?? "").Trim().Split('.');
            if (p.Length != 3 || p[0] != "XGTA1" || token.Length > 4096) throw new InvalidDataException();
            byte[] payload = Decode(p[1]);
            using (RSACryptoServiceProvider r = Rsa())
            {
                r.FromXmlString(PublicKey());
                if (r.KeySize < 3072 || !r.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Decode(p[2]))) throw new InvalidDataException();
            }
            var data = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            if (CloudFlash.Text(data, "product") != "flash" || Normalize(CloudFlash.Text(data, "machine")) != Normalize(machine) || CloudFlash.Text(data, "grant").Length == 0 || CloudFlash.Number(data, "expires") <= now) throw new InvalidDataException();
            return data;
        }
        catch { throw new InvalidDataException("授权码无效，或不属于本机。"); }
    }
}

/// <summary>
/// The licence this process runs under. Nothing behind the activation window works without it.
/// </summary>
internal static class LicenseSession
{
    static string machine, grant;
    static DateTime expires;

    static string Stored
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "license.txt"); }
    }

    /// <summary>
    /// Shows the activation window; true once a licence for this machine was accepted, false when
    /// the window was closed.
    /// </summary>
    internal static bool Activate()
    {
        string last = null;
        try { if (File.Exists(Stored)) last = File.ReadAllText(Stored).Trim(); } catch { }
        using (ActivationForm form = new ActivationForm(LicenseCore.MachineCode(), last))
            return form.ShowDialog() == DialogResult.OK && grant != null;
    }

    internal static void Accept(string token)
    {
        string code = LicenseCore.MachineCode();
        Dictionary<string, object> data = LicenseCore.Verify(token, code);
        machine = code; grant = CloudFlash.Text(data, "grant");
        expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(CloudFlash.Number(data, "expires"));
        try { Directory.CreateDirectory(Path.GetDirectoryName(Stored)); File.WriteAllText(Stored, token.Trim()); } catch { }
    }

    internal static void Require()
    {
        if (grant == null || DateTime.UtcNow >= expires) throw new UnauthorizedAccessException("烧录器尚未激活或授权已到期，请重新激活。");
    }

    internal static void ResetActivation() { machine = grant = null; CloudFlash.Reset(); }

    internal static string[] AutomationCredentials() { Require(); return new[] { machine, grant }; }
}
