/*
 * Stand-in for FNA (not the real library): the PNG writing and reading behind Texture2D.SaveAsPng
 * and Texture2D.FromStream, with zlib from System.IO.Compression and the PNG CRC-32.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Microsoft.Xna.Framework.Graphics
{
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        /// <summary>Writes the pixels as an 8-bit RGBA PNG, every row with filter 0.</summary>
        internal static void Write(Stream stream, Color[] pixels, int width, int height)
        {
            stream.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;    // bit depth
            header[9] = 6;    // RGBA
            Chunk(stream, "IHDR", header);
            var raw = new byte[height * (width * 4 + 1)];
            for (int y = 0; y < height; y++)
            {
                int row = y * (width * 4 + 1);
                raw[row] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    int at = row + 1 + x * 4;
                    raw[at] = c.R; raw[at + 1] = c.G; raw[at + 2] = c.B; raw[at + 3] = c.A;
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            Chunk(stream, "IDAT", packed.ToArray());
            Chunk(stream, "IEND", new byte[0]);
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            var name = Encoding.ASCII.GetBytes(type);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc(name, data));
            stream.Write(length, 0, 4);
            stream.Write(name, 0, 4);
            stream.Write(data, 0, data.Length);
            stream.Write(crc, 0, 4);
        }

        private static void BigEndian(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24); into[at + 1] = (byte)(value >> 16); into[at + 2] = (byte)(value >> 8); into[at + 3] = (byte)value;
        }

        private static uint BigEndian(byte[] from, int at)
        {
            return (uint)(from[at] << 24 | from[at + 1] << 16 | from[at + 2] << 8 | from[at + 3]);
        }

        /// <summary>
        /// Reads a non-interlaced PNG of any colour type (grey, RGB, palette, grey with alpha,
        /// RGBA; 16-bit samples keep their high byte) into straight-alpha pixels.
        /// </summary>
        internal static Color[] Read(Stream stream, out int width, out int height)
        {
            var all = new MemoryStream();
            stream.CopyTo(all);
            var file = all.ToArray();
            for (int i = 0; i < Signature.Length; i++)
                if (file.Length <= i || file[i] != Signature[i]) throw new InvalidDataException("not a PNG file");
            width = height = 0;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, alphas = null;
            var idat = new MemoryStream();
            int pos = Signature.Length;
            while (pos + 8 <= file.Length)
            {
                int length = (int)BigEndian(file, pos);
                string name = Encoding.ASCII.GetString(file, pos + 4, 4);
                int data = pos + 8;
                if (name == "IHDR")
                {
                    width = (int)BigEndian(file, data);
                    height = (int)BigEndian(file, data + 4);
                    depth = file[data + 8];
                    type = file[data + 9];
                    interlace = file[data + 12];
                }
                else if (name == "PLTE") palette = Slice(file, data, length);
                else if (name == "tRNS") alphas = Slice(file, data, length);
                else if (name == "IDAT") idat.Write(file, data, length);
                else if (name == "IEND") break;
                pos = data + length + 4;
            }
            // An interlaced image throws here, while FNA's own image loader decodes it.
            if (interlace != 0) throw new InvalidDataException("interlaced PNGs are not read");
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : 4;
            int bitsPerPixel = channels * depth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int step = Math.Max(1, bitsPerPixel / 8);
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var bytes = raw.ToArray();
            var rows = new byte[height * stride];
            var previous = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = bytes[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(bytes, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= step ? row[i - step] : 0, b = previous[i], c = i >= step ? previous[i - step] : 0;
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    row[i] = (byte)(row[i] + add);
                }
                Array.Copy(row, 0, rows, y * stride, stride);
                previous = row;
            }
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int at = y * stride;
                    Color c;
                    // Only palette images take alpha from tRNS here. A grey or RGB image's tRNS
                    // colour key is never applied, so matching pixels stay opaque, whereas FNA's
                    // loader makes them transparent.
                    if (depth < 8)
                    {
                        int bit = x * depth;
                        int v = (rows[at + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                        if (type == 3) c = Entry(palette, alphas, v);
                        else { int g = v * 255 / ((1 << depth) - 1); c = new Color(g, g, g, 255); }
                    }
                    else
                    {
                        int sample = depth / 8;
                        int p = at + x * channels * sample;
                        if (type == 3) c = Entry(palette, alphas, rows[p]);
                        else if (type == 0) c = new Color(rows[p], rows[p], rows[p], 255);
                        else if (type == 2) c = new Color(rows[p], rows[p + sample], rows[p + 2 * sample], 255);
                        else if (type == 4) c = new Color(rows[p], rows[p], rows[p], rows[p + sample]);
                        else c = new Color(rows[p], rows[p + sample], rows[p + 2 * sample], rows[p + 3 * sample]);
                    }
                    pixels[y * width + x] = c;
                }
            return pixels;
        }

        private static Color Entry(byte[] palette, byte[] alphas, int index)
        {
            int alpha = alphas != null && index < alphas.Length ? alphas[index] : 255;
            return new Color(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static byte[] Slice(byte[] from, int at, int length)
        {
            var part = new byte[length];
            Array.Copy(from, at, part, 0, length);
            return part;
        }
    }
}
