using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

internal static class SourceRemoval
{
  [StructLayout(LayoutKind.Sequential)]
  private struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool DeleteFile; }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, ref Disposition info, uint size);

  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

  public static void Remove(string path, byte[] original)
  {
    FileAttributes startAttributes = File.GetAttributes(path);
    if ((startAttributes & FileAttributes.ReparsePoint) != 0) throw new IOException("源文件为链接，已保留。");
    if ((startAttributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, startAttributes & ~FileAttributes.ReadOnly);
    bool deleteFailed = false;
    using (SafeFileHandle handle = CreateFile(path, 0x80010000u, 0u, IntPtr.Zero, 3u, 0x00200000u, IntPtr.Zero))
    {
      if (handle.IsInvalid) throw new IOException("无法独占打开源文件，源文件未删除。");
      if ((File.GetAttributes(path) & (FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Encrypted)) != 0) throw new IOException("源文件为链接或特殊存储文件，已保留。");
      using (FileStream stream = new FileStream(handle, FileAccess.Read))
      {
        if (stream.Length != original.LongLength) throw new IOException("源文件大小发生变化，已保留。");
        using (SHA256 sha = SHA256.Create())
        {
          byte[] expected = sha.ComputeHash(original);
          byte[] actual = sha.ComputeHash(stream);
          int difference = 0;
          for (int i = 0; i < expected.Length; i++) difference |= expected[i] ^ actual[i];
          if (difference != 0) throw new IOException("源文件内容发生变化，已保留。");
        }
        Disposition disposition = new Disposition { DeleteFile = true };
        if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf(disposition)))
          deleteFailed = true;
      }
    }
    if (deleteFailed)
    {
      if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("源文件已变为链接，已保留。");
      byte[] now = File.ReadAllBytes(path);
      using (SHA256 sha = SHA256.Create())
      {
        if (Convert.ToBase64String(sha.ComputeHash(now)) != Convert.ToBase64String(sha.ComputeHash(original)))
          throw new IOException("源文件内容发生变化，已保留。");
      }
      File.Delete(path);
      if (File.Exists(path)) throw new IOException("源文件未能删除。");
    }
  }
}
