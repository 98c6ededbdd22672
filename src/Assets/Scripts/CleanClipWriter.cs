using System;
using System.IO;
using UnityEngine;

namespace Torrinex
{
    // Streams captured frames into an animated GIF: a fixed 3-3-2 palette, one LZW image per frame
    // with 9-bit codes, looping forever. The file is kept open and every frame written as it is
    // captured; Dispose writes the trailer and closes the file.
    public sealed class GifClipWriter : IDisposable
    {
        readonly BinaryWriter writer;
        readonly int width, height;

        public GifClipWriter(string path, int width, int height)
        {
            this.width = width;
            this.height = height;
            writer = new BinaryWriter(File.Create(path));

            // Header and logical screen, then a global table of 256 colours: three bits red, three green, two blue.
            writer.Write(System.Text.Encoding.ASCII.GetBytes("ZZ"));
            // 0xF7 sets the global-table flag with size field 7, so the table holds 2^(7+1) = 256
            // entries; the two zero bytes are background index and aspect ratio.
            writer.Write((ushort)width); writer.Write((ushort)height); writer.Write((byte)0xF7); writer.Write((byte)0); writer.Write((byte)0);
            for (int c = 0; c < 256; c++)
            {
                // Each field is scaled to 0..255: red index 3 gives 3*255/7 = 109, blue index 3
                // gives 255.
                writer.Write((byte)((((c >> 5) & 7) * 255) / 7)); writer.Write((byte)((((c >> 2) & 7) * 255) / 7)); writer.Write((byte)(((c & 3) * 255) / 3));
            }

            // Netscape 2.0 loop block: making the result play as an infinite animation rather than once.
            writer.Write(new byte[] { 0x21, 0xFF, 0x0B }); writer.Write(System.Text.Encoding.ASCII.GetBytes("PP")); writer.Write(new byte[] { 3, 1, 0, 0, 0 });
        }

        // `pixels`: exactly width*height, bottom row first, the order Unity hands us.
        public void Frame(Color32[] pixels)
        {
            if (pixels.Length != width * height) throw new ArgumentException("expected one pixel per width*height");
            // One LZW image per frame beneath a graphic control block setting a 100 ms delay. The code size is the palette's 8 bits; a clear code every 200 incoming symbols keeps the table small enough that every code stays 9 bits wide.
            writer.Write(new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C }); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)width); writer.Write((ushort)height); writer.Write((byte)0); writer.Write((byte)8);
            byte[] block = new byte[255]; int count = 0, bits = 0, pending = 0;
            // Image data goes out in sub-blocks of at most 255 bytes, each prefixed by its length.
            void Byte(byte value) { block[count++] = value; if (count == 255) { writer.Write((byte)count); writer.Write(block, 0, count); count = 0; } }
            void Code(int value)
            {
                // Codes are packed least-significant bit first; bits is below 8 on entry, so
                // pending never needs more than 16 bits.
                pending |= value << bits; bits += 9;
                while (bits >= 8) { Byte((byte)pending); pending >>= 8; bits -= 8; }
            }

            int inDictionary = 0; Code(256);
            for (int y=height-1; y>=0; y--) for (int x=0;x<width;x++)
            {   // GIF stores the first pixel of each image at top-left; Unity's rows are bottom-up, hence the descending row loop.
                // After a clear, 200 codes add at most 199 entries from 258, reaching 457, below
                // the 512 that would widen codes to 10 bits.
                if (inDictionary == 200) { Code(256); inDictionary = 0; }
                // Keeps the top 3, 3 and 2 bits to match the palette index: (255,128,64) gives
                // 224|16|1 = 241.
                Color32 pixel = pixels[y*width+x]; Code((pixel.r>>5<<5)|(pixel.g>>5<<2)|(pixel.b>>6)); inDictionary++;
            }
            // End code, then the leftover partial byte and the last partial sub-block; the zero
            // byte after ends the image data.
            Code(257); if (bits > 0) Byte((byte)pending); if (count > 0) { writer.Write((byte)count); writer.Write(block, 0, count); }
            writer.Write((byte)0);
        }

        public void Dispose() { writer.Write((byte)0x3B); writer.Dispose(); }
    }
}
