using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

internal static class PendingSourceCleanup
{
  internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头烧录", "PendingCleanup");

  private static string Hash(byte[] data)
  {
    using (SHA256 sha = SHA256.Create())
      return Convert.ToBase64String(sha.ComputeHash(data));
  }

  public static string Register(string path, byte[] data)
  {
    Directory.CreateDirectory(Folder);
    string record = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pending");
    byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Record { Path = Path.GetFullPath(path), Hash = Hash(data), Length = data.LongLength }));
    byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
    using (FileStream stream = new FileStream(record, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
    {
      stream.Write(protectedBytes, 0, protectedBytes.Length);
      stream.Flush(true);
    }
    return record;
  }

  public static void Forget(string record) { try { File.Delete(record); } catch { } }

  public static void Run()
  {
    if (!Directory.Exists(Folder)) return;
    foreach (string record in Directory.GetFiles(Folder, "*.pending"))
      RunRecord(record);
  }

  public static void RunRecord(string record)
  {
    try
    {
      if (new FileInfo(record).Length > 32768) return;
      Record item = new JavaScriptSerializer().Deserialize<Record>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(record), null, DataProtectionScope.LocalMachine)));
      if (item == null || !Path.IsPathRooted(item.Path) || item.Length < 1 || item.Length > 67108864) return;
      try { File.GetAttributes(item.Path); } catch (FileNotFoundException) { Forget(record); return; } catch (DirectoryNotFoundException) { Forget(record); return; }
      FileInfo info = new FileInfo(item.Path);
      if (info.Length != item.Length || (info.Attributes & FileAttributes.ReparsePoint) != 0) { Forget(record); return; }
      byte[] data = File.ReadAllBytes(item.Path);
      if (Hash(data) != item.Hash) { Forget(record); return; }
      SourceRemoval.Remove(item.Path, data);
      Forget(record);
    }
    catch { }
  }

  private class Record { public string Path; public string Hash; public long Length; }
}
