/*
 * Wraps cached content files in envelopes bound to an account identity and a file name. The
 * plaintext is AES-CBC encrypted under a fresh IV, then an HMAC-SHA256 tag is computed over the
 * header, the ciphertext, the identity and the name. Write encodes to a temporary file, publishes
 * it over the target, reads it back to verify it and then deletes legacy plain files. Read and
 * ReadAuthenticated load and decode the file at a path derived from a hash of the name.
 * MatchesAuthenticated and Fingerprint compare a held envelope or an expected size with the disk
 * copy, and TryReadVerified accepts either an envelope or a legacy plain file whose size and hash
 * match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Torrinex
{
    /// <summary>
    /// Account-bound, encrypt-then-MAC envelopes for cached content files, shared by every reader and writer
    /// of protected content.
    /// </summary>
    public static class ProtectedContent
    {
        // Magic obscures envelopes from naive scans; the full-envelope HMAC is the authentication.
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TORRINEX2");
        /// <summary>
        /// Encryption and authentication use separate 32-byte keys, each derived from a different
        /// label, so the cipher runs AES-256.
        /// </summary>
        static readonly byte[] EncryptionKey = Derive("ec2.protected-content.encryption.v2");
        static readonly byte[] AuthenticationKey = Derive("ec2.protected-content.authentication.v2");
        /// <summary>
        /// The header is the 9-byte magic followed by a 16-byte IV, 25 bytes in all. The tag is a
        /// 32-byte HMAC-SHA256 value, and AES blocks are 16 bytes.
        /// </summary>
        const int HeaderBytes = 25, TagBytes = 32, BlockBytes = 16;
        /// <summary>
        /// Plaintexts are capped at 16 MiB; the same cap bounds the stored envelope size through
        /// StoredLength.
        /// </summary>
        public const int MaxBytes = 16 * 1024 * 1024;
        static byte[] Derive(string label)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("pelrenex-torrinex.protected-content.v2." + label));
        }
        static void Validate(string name)
        {
            // Two fixed file names pass as they are. Any other name must start with a letter or
            // digit and have at most 101 characters drawn from letters, digits, dot, underscore
            // and hyphen, so it can hold no path separator. Rejected names throw.
            if (name != EquippedChant.OfflineFileName && name != CharacterProfileStore.FileName &&
                !Regex.IsMatch(name ?? "", @"^[A-Za-z0-9][A-Za-z0-9._-]{0,100}$"))
                throw new InvalidDataException("Protected content uses a noncanonical filename.");
        }
        /// <summary>
        /// The disk name is a hash of the validated name plus ".wz2", so the plain name does not
        /// appear in the directory.
        /// </summary>
        public static string PathFor(string directory, string name) { Validate(name); return Path.Combine(directory, ContentCache.Hash(Encoding.UTF8.GetBytes(name)) + ".wz2"); }
        /// <summary>Exact stored size for a plaintext of the given length.</summary>
        public static long StoredLength(int bytes) => HeaderBytes + (bytes / (long)BlockBytes + 1) * BlockBytes + TagBytes;
        /// <summary>
        /// Callers pass the envelope length minus the tag as the length argument, so the MAC covers
        /// the magic, the IV and the ciphertext, prefixed by the identity and the name.
        /// </summary>
        static byte[] Authenticate(byte[] envelope, int plaintextLength, string identity, string name)
        {
            Validate(name);
            // NUL separates identity from name in the MAC label, so an identity containing NUL is
            // refused. That keeps two different identity and name pairs from forming the same
            // label.
            if (string.IsNullOrEmpty(identity) || identity.Length > 100 || identity.IndexOf('\0') >= 0) throw new InvalidDataException("Protected content has no account binding.");
            using (var mac = new HMACSHA256(AuthenticationKey))
            {
                var label = Encoding.UTF8.GetBytes(identity + '\0' + name + '\0');
                // The label goes into the MAC first; the output buffer argument only receives a
                // copy of it.
                mac.TransformBlock(label, 0, label.Length, label, 0);
                mac.TransformFinalBlock(envelope, 0, plaintextLength);
                return mac.Hash;
            }
        }
        /// <summary>Encrypt scoped to a specific account and encrypt-then-MAC, including a random IV in every write.</summary>
        public static byte[] Encode(byte[] bytes, string identity, string name)
        {
            // Zero-length and over-cap plaintexts throw, which matches the smallest and largest
            // sizes Decode accepts.
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaxBytes)
                throw new InvalidDataException("Protected content has an invalid length.");
            using (var aes = Aes.Create())
            {
                // GenerateIV draws a new IV on each call, so encoding the same bytes twice yields
                // different envelopes.
                aes.Key = EncryptionKey; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    // PKCS7 pads up to the next whole block and adds a full block when the length
                    // is already a multiple of 16. For example, 20 bytes become 32 and 32 bytes
                    // become 48, matching StoredLength.
                    var ciphertext = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    var output = new byte[HeaderBytes + ciphertext.Length + TagBytes];
                    Buffer.BlockCopy(Magic, 0, output, 0, Magic.Length);
                    Buffer.BlockCopy(aes.IV, 0, output, Magic.Length, BlockBytes);
                    Buffer.BlockCopy(ciphertext, 0, output, HeaderBytes, ciphertext.Length);
                    // The tag is computed only after the magic, IV and ciphertext are in place,
                    // and it covers everything except the tag slot itself.
                    var tag = Authenticate(output, output.Length - TagBytes, identity, name);
                    Buffer.BlockCopy(tag, 0, output, output.Length - TagBytes, TagBytes);
                    return output;
                }
            }
        }

        /// <summary>Authenticate and decrypt a single account-bound envelope.</summary>
        public static byte[] Decode(byte[] data, string identity, string name)
        {
            // The size limits come from StoredLength. One plaintext byte gives 25 + 16 + 32 = 73
            // bytes, so shorter input is rejected before any MAC work. The span between header and
            // tag must also be a whole number of blocks.
            if (data == null || data.Length < StoredLength(1) || data.Length > StoredLength(MaxBytes) || (data.Length - HeaderBytes - TagBytes) % BlockBytes != 0)
                throw new InvalidDataException("Protected content is malformed.");
            var tag = Authenticate(data, data.Length - TagBytes, identity, name);
            int difference = 0;
            // Mismatches are ORed across every tag byte rather than stopping at the first
            // difference, so comparison time does not depend on where the bytes differ. The magic
            // is folded into the same check.
            for (int i = 0; i < TagBytes; i++) difference |= tag[i] ^ data[data.Length - TagBytes + i];
            for (int i = 0; i < Magic.Length; i++) difference |= Magic[i] ^ data[i];
            if (difference != 0) throw new InvalidDataException("Protected content failed authentication.");
            var iv = new byte[BlockBytes]; Buffer.BlockCopy(data, Magic.Length, iv, 0, iv.Length);
            using (var aes = Aes.Create())
            {
                aes.Key = EncryptionKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Decryption runs only after authentication passes, and a padding failure is
                    // reported with the same malformed error as a bad size.
                    try { return decryptor.TransformFinalBlock(data, HeaderBytes, data.Length - HeaderBytes - TagBytes); }
                    catch (CryptographicException) { throw new InvalidDataException("Protected content is malformed."); }
                }
            }
        }
        /// <summary>
        /// Read a whole file whose length must lie between one byte and the given maximum.
        /// </summary>
        static byte[] ReadFile(string path, long maximum)
        {
            using (var stream = File.OpenRead(path))
            {
                // Empty or oversized files throw before the buffer is allocated. The maxima used
                // here fit in an int, which is what makes the cast hold.
                if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Protected content has an invalid length.");
                var data = new byte[(int)stream.Length]; int read = 0;
                // Stream.Read can return fewer bytes than requested, so reading loops. A zero
                // return before the buffer is full throws EndOfStreamException.
                while (read < data.Length) { int count = stream.Read(data, read, data.Length - read); if (count == 0) throw new EndOfStreamException(); read += count; }
                return data;
            }
        }
        public static byte[] Read(string directory, string identity, string name)
        {
            return ReadAuthenticated(directory, identity, name, out _);
        }

        /// <summary>Decode one authenticated cache entry and retain its ciphertext for race-checked persistence.</summary>
        internal static byte[] ReadAuthenticated(string directory, string identity, string name, out byte[] envelope)
        {
            // The envelope is assigned before decoding, so on success the caller holds the exact
            // disk bytes to pass to MatchesAuthenticated later.
            envelope = ReadFile(PathFor(directory, name), StoredLength(MaxBytes));
            return Decode(envelope, identity, name);
        }

        /// <summary>Check that the in-memory envelope still matches the file on disk byte for byte.</summary>
        internal static bool MatchesAuthenticated(string directory, string name, byte[] envelope)
        {
            using (var stream = File.OpenRead(PathFor(directory, name)))
            {
                // The comparison runs in 64 KiB chunks, and any length difference, short read or
                // mismatched byte returns false. The final ReadByte confirms nothing follows, and
                // no authentication is done here.
                if (stream.Length != envelope.Length) return false;
                var buffer = new byte[65536];
                for (int read = 0; read < envelope.Length;)
                {
                    int count = stream.Read(buffer, 0, Math.Min(buffer.Length, envelope.Length - read));
                    if (count == 0 || !buffer.AsSpan(0, count).SequenceEqual(envelope.AsSpan(read, count))) return false;
                    read += count;
                }
                return stream.ReadByte() < 0;
            }
        }

        /// <summary>Check a stored envelope's length for the given plaintext size and return the Base64 SHA-256 of its encrypted bytes.</summary>
        internal static string Fingerprint(string directory, string name, int size) {
            using (var stream = File.OpenRead(PathFor(directory, name))) {
                // The length must equal StoredLength(size) exactly, and the hash covers the whole
                // stored envelope rather than the plaintext.
                if (stream.Length != StoredLength(size)) throw new InvalidDataException("Protected content has an invalid length.");
                using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        public static void Write(string directory, string identity, string name, byte[] bytes)
        {
            Directory.CreateDirectory(directory);
            // Each call gets a unique temporary name, so separate writes do not share a temporary
            // file.
            string target = PathFor(directory, name), temp = target + ".tmp." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, Encode(bytes, identity, name));
                // Replace an existing envelope in place so there is never a moment without a published file.
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                // After publishing, the file is read back, decoded and its content hash compared
                // with the input. A mismatch throws IOException, and the published file stays in
                // place.
                if (ContentCache.Hash(Read(directory, identity, name)) != ContentCache.Hash(bytes)) throw new IOException("Protected content failed publication verification.");
                // Legacy copies are removed only after the new envelope has been verified.
                RemoveLegacy(directory, name);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static void RemoveLegacy(string directory, string name)
        {
            Validate(name);
            // Removes the plain-named legacy file and its ".tmp" sibling.
            File.Delete(Path.Combine(directory, name)); File.Delete(Path.Combine(directory, name + ".tmp"));
        }

        /// <summary>Read a file's previous content, from its envelope or its legacy plain file, and confirm its size and hash.</summary>
        public static bool TryReadVerified(string directory, string identity, string name, int size, string hash, out byte[] bytes)
            => TryReadVerified(directory, identity, name, size, hash, out bytes, out _);

        /// <summary>Return previous-file bytes and, when present, their exact encrypted envelope fingerprint.</summary>
        internal static bool TryReadVerified(string directory, string identity, string name, int size, string hash,
            out byte[] bytes, out string fingerprint)
        {
            // The outputs are cleared first so every false return leaves them null. Invalid data,
            // I/O errors including missing files, and access errors all end as false.
            bytes = null; fingerprint = null;
            try
            {
                string envelopePath = PathFor(directory, name);
                // The envelope is used when it exists. Otherwise the legacy plain file under the
                // unhashed name is read, limited to MaxBytes, and the fingerprint stays null.
                var data = File.Exists(envelopePath) ? ReadFile(envelopePath, StoredLength(MaxBytes)) : null;
                var candidate = data != null ? Decode(data, identity, name) : ReadFile(Path.Combine(directory, name), MaxBytes);
                // Both the exact length and the content hash must match what the caller expects.
                if (candidate.Length != size || ContentCache.Hash(candidate) != hash) return false;
                if (data != null) using (var sha = SHA256.Create()) fingerprint = Convert.ToBase64String(sha.ComputeHash(data));
                bytes = candidate; return true;
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
