// Part of the stand-in for the Unity engine (not Unity): PNG encoding and decoding of textures (zlib from the runtime).
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_CrcTable;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException("tex");
            Color32[] pixels = tex.RawPixels;
            int w = tex.width, h = tex.height;
            byte[] rgba = new byte[w * h * 4];
            // Unity's pixel rows start at the bottom; PNG rows start at the top.
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[src + x];
                    rgba[dst + x * 4] = c.r; rgba[dst + x * 4 + 1] = c.g; rgba[dst + x * 4 + 2] = c.b; rgba[dst + x * 4 + 3] = c.a;
                }
            }
            return EncodeRgba(rgba, w, h, w * 4);
        }

        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null) throw new ArgumentNullException("array");
            // Only the two 8-bit RGBA formats are accepted here, and any other format throws;
            // Unity's EncodeArrayToPNG also takes other uncompressed formats.
            if (format != GraphicsFormat.R8G8B8A8_UNorm && format != GraphicsFormat.R8G8B8A8_SRGB) throw new ArgumentException("Unsupported graphics format for PNG encoding: " + format);
            byte[] bytes = array as byte[];
            if (bytes == null)
            {
                bytes = new byte[Buffer.ByteLength(array)];
                Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
            }
            int stride = rowBytes == 0 ? (int)width * 4 : (int)rowBytes;
            if (bytes.Length < stride * (int)height) throw new ArgumentException("The array is smaller than width * height.");
            // The array is in texture order (bottom row first), as Unity's encoder reads it.
            byte[] flipped = new byte[(int)width * 4 * (int)height];
            for (int y = 0; y < (int)height; y++)
                Buffer.BlockCopy(bytes, ((int)height - 1 - y) * stride, flipped, y * (int)width * 4, (int)width * 4);
            return EncodeRgba(flipped, (int)width, (int)height, (int)width * 4);
        }

        static byte[] EncodeRgba(byte[] rgba, int w, int h, int stride)
        {
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + w * 4];
                for (int y = 0; y < h; y++)
                {
                    row[0] = 0;
                    Buffer.BlockCopy(rgba, y * stride, row, 1, w * 4);
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            byte[] crcBytes = new byte[4];
            WriteBE(crcBytes, 0, crc);
            s.Write(crcBytes, 0, 4);
        }

        static uint Crc(uint crc, byte[] data)
        {
            if (s_CrcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            foreach (byte b in data) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static uint ReadBE(byte[] b, int at) { return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]); }

        // Width and height from the IHDR chunk, or false when the bytes are no PNG.
        internal static bool ReadPngSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            width = (int)ReadBE(data, 16);
            height = (int)ReadBE(data, 20);
            return width > 0 && height > 0;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable; in Unity, true frees the
        /// texture's CPU-side copy so it can no longer be read. Only PNG data is decoded, so JPG
        /// bytes, which Unity's LoadImage accepts, give false here.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            int w, h;
            Color32[] pixels = DecodePng(data, out w, out h);
            if (pixels == null) return false;
            tex.SetRaw(w, h, pixels);
            return true;
        }

        // Decodes gray, gray+alpha, RGB, RGBA and palette PNGs of every bit depth (not interlaced); null for anything else.
        internal static Color32[] DecodePng(byte[] data, out int width, out int height)
        {
            if (!ReadPngSize(data, out width, out height)) return null;
            int bitDepth = data[24], colorType = data[25], interlace = data[28];
            // Interlaced PNGs make decoding fail, so LoadImage returns false for them, unlike
            // Unity, which loads them.
            if (interlace != 0) return null;
            int channels;
            switch (colorType) { case 0: channels = 1; break; case 2: channels = 3; break; case 3: channels = 1; break; case 4: channels = 2; break; case 6: channels = 4; break; default: return null; }
            if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16) return null;
            if (bitDepth < 8 && colorType != 0 && colorType != 3) return null;
            MemoryStream idat = new MemoryStream();
            byte[] palette = null, paletteAlpha = null;
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (len < 0 || pos + 12 + len > data.Length) return null;
                if (type == "IDAT") idat.Write(data, pos + 8, len);
                else if (type == "PLTE") { palette = new byte[len]; Buffer.BlockCopy(data, pos + 8, palette, 0, len); }
                else if (type == "tRNS") { paletteAlpha = new byte[len]; Buffer.BlockCopy(data, pos + 8, paletteAlpha, 0, len); }
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            if (colorType == 3 && palette == null) return null;
            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int filterBytes = Math.Max(1, bitsPerPixel / 8);
            byte[] raw = new byte[height * stride];
            try
            {
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    byte[] prev = new byte[stride], cur = new byte[stride];
                    for (int y = 0; y < height; y++)
                    {
                        int filter = z.ReadByte();
                        if (filter < 0) return null;
                        z.ReadExactly(cur, 0, stride);
                        Unfilter(filter, cur, prev, filterBytes);
                        Buffer.BlockCopy(cur, 0, raw, y * stride, stride);
                        byte[] t = prev; prev = cur; cur = t;
                    }
                }
            }
            catch (Exception) { return null; }
            int maxSample = (1 << Math.Min(bitDepth, 8)) - 1;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int row = y * stride, dstRow = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    Color32 c;
                    if (bitDepth < 8)
                    {
                        int bit = x * bitDepth;
                        int sample = (raw[row + bit / 8] >> (8 - bitDepth - bit % 8)) & maxSample;
                        if (colorType == 3)
                        {
                            if (sample * 3 + 2 >= palette.Length) return null;
                            c = new Color32(palette[sample * 3], palette[sample * 3 + 1], palette[sample * 3 + 2], paletteAlpha != null && sample < paletteAlpha.Length ? paletteAlpha[sample] : (byte)255);
                        }
                        else
                        {
                            byte g = (byte)(sample * 255 / maxSample);
                            c = new Color32(g, g, g, 255);
                        }
                        pixels[dstRow + x] = c;
                        continue;
                    }
                    int step = bitDepth / 8, i = row + x * channels * step;
                    byte s0 = raw[i], s1 = channels > 1 ? raw[i + step] : (byte)0, s2 = channels > 2 ? raw[i + 2 * step] : (byte)0, s3 = channels > 3 ? raw[i + 3 * step] : (byte)0;
                    switch (colorType)
                    {
                        case 0: c = new Color32(s0, s0, s0, 255); break;
                        case 4: c = new Color32(s0, s0, s0, s1); break;
                        case 2: c = new Color32(s0, s1, s2, 255); break;
                        case 3:
                            if (s0 * 3 + 2 >= palette.Length) return null;
                            c = new Color32(palette[s0 * 3], palette[s0 * 3 + 1], palette[s0 * 3 + 2], paletteAlpha != null && s0 < paletteAlpha.Length ? paletteAlpha[s0] : (byte)255);
                            break;
                        default: c = new Color32(s0, s1, s2, s3); break;
                    }
                    pixels[dstRow + x] = c;
                }
            }
            return pixels;
        }

        static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                switch (filter)
                {
                    case 1: cur[i] = (byte)(cur[i] + a); break;
                    case 2: cur[i] = (byte)(cur[i] + b); break;
                    case 3: cur[i] = (byte)(cur[i] + ((a + b) >> 1)); break;
                    case 4:
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        cur[i] = (byte)(cur[i] + (pa <= pb && pa <= pc ? a : pb <= pc ? b : c));
                        break;
                }
            }
        }
    }
}
