/*
 * Saves a string to a file encrypted with Windows DPAPI for the current user, mixing in a fixed
 * application entropy, and reads it back the same way. Transform copies bytes into unmanaged
 * blobs, calls the protect or unprotect function, then copies the result out and frees every
 * buffer. Load treats any read or decrypt failure as no value and removes the file.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace RigRoom.Desktop;

internal static class LordarioSecureTokenStore
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout, a length followed by a pointer, so it can be passed by
    /// ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Files are only readable with these exact bytes; changing them makes old files fail to
    /// decrypt, and Load then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LORDARIO.RigRoom.Account.v1");

    /// <summary>
    /// Creates the folder if needed and overwrites any earlier file; encryption or IO errors reach
    /// the caller.
    /// </summary>
    public static void Save(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Transform(Encoding.UTF8.GetBytes(value), true));
    }

    /// <summary>
    /// A corrupt file, or one encrypted for another user, is deleted and yields null instead of
    /// throwing.
    /// </summary>
    public static string? Load(string path)
    {
        try { return File.Exists(path) ? Encoding.UTF8.GetString(Transform(File.ReadAllBytes(path), false)) : null; }
        catch { Delete(path); return null; }
    }

    public static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Flag 1 forbids any UI prompt. Input and entropy buffers come from AllocHGlobal and are freed
    /// with FreeHGlobal, while the output is allocated by DPAPI and must go back through LocalFree.
    /// </summary>
    private static byte[] Transform(byte[] bytes, bool protect)
    {
        var input = Blob(bytes);
        var entropy = Blob(Entropy);
        var output = new DataBlob();
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, "LORDARIO RigRoom account", ref entropy, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, 1, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, output.Length);
            return result;
        }
        finally
        {
            if (input.Data != IntPtr.Zero) Marshal.FreeHGlobal(input.Data);
            if (entropy.Data != IntPtr.Zero) Marshal.FreeHGlobal(entropy.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Returns unmanaged memory that the caller must free with FreeHGlobal.
    /// </summary>
    private static DataBlob Blob(byte[] bytes)
    {
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return new DataBlob { Length = bytes.Length, Data = pointer };
    }
}
