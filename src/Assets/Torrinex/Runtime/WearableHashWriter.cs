/*
 * BinaryWriter extensions that write a float as its raw 32-bit pattern and an unmanaged array as
 * an Int32 count followed by its bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace Torrinex
{
public static class WearableHashWriter
{
    public static void WriteFloatBits(this BinaryWriter writer, float value)=>writer.Write(BitConverter.SingleToInt32Bits(value));
    public static void WritePacked<T>(this BinaryWriter writer,T[] values) where T:unmanaged
    {
        // Big-endian hosts are refused so the raw bytes always have one layout.
        if(!BitConverter.IsLittleEndian)throw new PlatformNotSupportedException(Messages.LittleEndian());
        writer.Write(values.Length);writer.Write(MemoryMarshal.AsBytes(values.AsSpan()));
    }
}
}
