/*
 * Copies registry preferences whose names begin with "Torrinex." from an older per-user key into a
 * newer one, once per user. Run creates or opens the new key and returns 0 at once if a marker
 * value is already there. Otherwise it walks the old key's values and writes each matching value
 * that the new key lacks. Afterwards it writes the marker so later runs skip the copy, and the
 * finally block closes both opened key handles on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Torrinex {
    internal static class WindowsProfileCopy {
        const int ReadAccess = 131097;
        const int FullAccess = 131103;
        const uint Integer = 4;

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        static extern int RegOpenKeyEx(IntPtr root, string path, int options, int access, out IntPtr key);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        static extern int RegCreateKeyEx(IntPtr root, string path, int reserved, string cls, int options, int access, IntPtr security, out IntPtr key, out int disposition);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        static extern int RegEnumValue(IntPtr key, uint index, StringBuilder name, ref uint nameLength, IntPtr reserved, out uint type, byte[] data, ref uint dataLength);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        static extern int RegQueryValueEx(IntPtr key, string name, IntPtr reserved, out uint type, byte[] data, ref uint length);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        static extern int RegSetValueEx(IntPtr key, string name, int reserved, uint type, byte[] data, uint length);
        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(IntPtr key);

        /// <summary>
        /// Returns the number of values copied; each thrown exception message ends with the raw
        /// Win32 error code.
        /// </summary>
        public static int Run() {
            // 0x80000001 is the predefined current-user root handle; it is never closed, because
            // only the handles opened here are tracked for closing.
            IntPtr current = new IntPtr(unchecked((int)0x80000001)), old = IntPtr.Zero, fresh = IntPtr.Zero;
            try {
                int result = RegCreateKeyEx(current, @"Software\QuaneNix\Syrinor Arena", 0, null, 0, FullAccess, IntPtr.Zero, out fresh, out _);
                if (result != 0) throw new InvalidOperationException("Cannot open new profile: " + result);
                uint kindProbe;
                uint lengthProbe = 0;
                // A null buffer with length 0 only tests whether the value exists; a zero result
                // means the copy already happened, so 0 is returned.
                if (RegQueryValueEx(fresh, "SyrinorProfileCopiedV1", IntPtr.Zero, out kindProbe, null, ref lengthProbe) == 0) return 0;
                int copied = 0;
                result = RegOpenKeyEx(current, @"Software\QuaneNix\QuaneNix", 0, ReadAccess, out old);
                // Error 2 means the old key is absent, which is not a failure: the loop is skipped
                // and the marker is still written with 0 copied.
                if (result != 0 && result != 2) throw new InvalidOperationException("Cannot read old profile: " + result);
                if (result == 0) {
                    // The index rises until enumeration reports 259, meaning no more values.
                    for (uint index = 0; ; index++) {
                        var name = new StringBuilder(2048);
                        uint nameLength = 2048;
                        // Lengths are reset on each pass because RegEnumValue overwrites them with
                        // the actual sizes; a name or value larger than these buffers makes the
                        // call fail and throws.
                        byte[] data = new byte[131072];
                        uint type, dataLength = (uint)data.Length;
                        result = RegEnumValue(old, index, name, ref nameLength, IntPtr.Zero, out type, data, ref dataLength);
                        if (result == 259) break;
                        if (result != 0) throw new InvalidOperationException("Cannot read preference: " + result);
                        string preference = name.ToString();
                        if (!preference.StartsWith("Torrinex.", StringComparison.Ordinal)) continue;
                        uint existingType, existingLength = 0;
                        // A value already present in the new key is kept, so newer settings are
                        // never overwritten.
                        if (RegQueryValueEx(fresh, preference, IntPtr.Zero, out existingType, null, ref existingLength) == 0) continue;
                        result = RegSetValueEx(fresh, preference, 0, type, data, dataLength);
                        if (result != 0) throw new InvalidOperationException("Cannot preserve preference: " + result);
                        copied++;
                    }
                }
                // The result of this write is ignored; if it fails, the next run repeats the copy,
                // which skips every value already present.
                RegSetValueEx(fresh, "SyrinorProfileCopiedV1", 0, Integer, BitConverter.GetBytes(1), 4);
                return copied;
            }
            finally {
                if (old != IntPtr.Zero) RegCloseKey(old);
                if (fresh != IntPtr.Zero) RegCloseKey(fresh);
            }
        }
    }
}
