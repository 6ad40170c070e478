/*
 * Deletes a file only if it still holds exactly the given bytes. Remove refuses links, clears the
 * read-only flag, and opens the file with no sharing so it cannot change while it is checked. It
 * then compares size and SHA-256 against the expected content and marks the file for deletion
 * through the same handle. If marking fails, it checks link status and content again by path and
 * deletes normally, throwing IOException whenever something differs or the file survives.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class SourceRemoval
{
    /// <summary>
    /// Matches the FILE_DISPOSITION_INFO layout; setting its single BOOL requests deletion when the
    /// handle closes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Disposition
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool DeleteFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, ref Disposition info, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    public static void Remove(string path, byte[] original)
    {
        FileAttributes attributes = File.GetAttributes(path);
        // Refusing reparse points keeps the deletion from acting through a link.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("源文件为链接，已保留。");
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        bool fallback = false;
        const uint DELETE = 0x00010000, GENERIC_READ = 0x80000000;
        const uint OPEN_EXISTING = 3;
        const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        // Share mode 0 asks for exclusive access, and FILE_FLAG_OPEN_REPARSE_POINT opens a link
        // itself rather than its target; the attributes are read again after opening in case the
        // path changed in between.
        using (SafeFileHandle handle = CreateFile(path, DELETE | GENERIC_READ, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
        {
            if (handle.IsInvalid) throw new IOException("无法独占打开源文件，源文件未删除。");
            FileAttributes opened = File.GetAttributes(path);
            if ((opened & (FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Encrypted)) != 0)
                throw new IOException("源文件为链接或特殊存储文件，已保留。");
            using (FileStream stream = new FileStream(handle, FileAccess.Read))
            {
                // Comparing lengths first skips hashing when the sizes already differ.
                if (stream.Length != original.LongLength) throw new IOException("源文件大小发生变化，已保留。");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] before = sha.ComputeHash(original), current = sha.ComputeHash(stream);
                    int diff = 0;
                    // Every byte pair is XORed and ORed into diff, so any difference between the
                    // two 32-byte digests leaves it non-zero.
                    for (int i = 0; i < before.Length; i++) diff |= before[i] ^ current[i];
                    if (diff != 0) throw new IOException("源文件内容发生变化，已保留。");
                }
                Disposition disposition = new Disposition { DeleteFile = true };
                // Info class 4 is FileDispositionInfo; the file is deleted when the handle closes
                // at the end of the using block.
                if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf(disposition))) fallback = true;
            }
        }
        // The fallback works by path rather than through the held handle, so the link and content
        // checks are repeated before File.Delete.
        if (fallback)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("源文件已变为链接，已保留。");
            byte[] after = File.ReadAllBytes(path);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                if (Convert.ToBase64String(sha.ComputeHash(after)) != Convert.ToBase64String(sha.ComputeHash(original)))
                    throw new IOException("源文件内容发生变化，已保留。");
            File.Delete(path);
            // File.Delete does not throw for a missing file, so this confirms the file is actually
            // gone.
            if (File.Exists(path)) throw new IOException("源文件未能删除。");
        }
    }
}
