/*
 * Stores a generated account secret in a per-title text file inside a given directory and reads it
 * back only if it still has the expected shape. NewSecret and Valid define that shape: a fixed
 * two-letter prefix followed by 64 hex characters. Save refuses anything else and writes through a
 * temporary file that then takes the target's place. Read returns null for a missing or malformed
 * file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torrinex
{
    public sealed class RememberedAccount
    {
        readonly string path;
        [DllImport("libc", EntryPoint="chmod", SetLastError=true)] static extern int chmod(string p, uint mode);
        public RememberedAccount(string directory, string titleId)
        { path = Path.Combine(directory, "remembered-" + titleId + ".txt"); }
        public static string NewSecret()
        {
            // The 32 random bytes become 64 lowercase hex characters, so every generated secret
            // passes Valid.
            byte[] bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return "EC" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        public static bool Valid(string secret)
        {
            if (secret == null || !secret.StartsWith("EC", StringComparison.Ordinal) ||
                secret.Length != 66) return false;
            // Uri.IsHexDigit also accepts uppercase letters, so a file written elsewhere in
            // uppercase still reads back.
            for (int i = 2; i < secret.Length; i++) if (!Uri.IsHexDigit(secret[i])) return false;
            return true;
        }
        public string Read()
        {
            if (!File.Exists(path)) return null;
            string value = File.ReadAllText(path);
            return Valid(value) ? value : null;
        }
        public void Save(string secret)
        {
            if (!Valid(secret)) throw new ArgumentException("invalid profile secret");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // On Unix the temporary file's mode is changed before any secret is written,
                    // and a failure aborts the save. The finally block then deletes the empty
                    // temporary file.
                    if (Environment.OSVersion.Platform == PlatformID.Unix && chmod(temp, 384) != 0)
                        throw new IOException("could not protect profile file");
                    using (var writer = new StreamWriter(stream)) writer.Write(secret);
                }
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public void Forget()
        { if (File.Exists(path)) File.Delete(path); }
    }
}
