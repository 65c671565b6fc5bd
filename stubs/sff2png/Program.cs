// Stand-in for the outside tool sff2png.exe, which CharsToGifs starts and which can't be had here.
// Usage: sff2png.exe "<file.sff>" "<prefix>". Reads an SFF version 1 file, saves each sprite as
// <prefix>-<group>-<image>.png and lists them in <prefix>-sff.def.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace sff2png
{
    static class Program
    {
        static int Main(string[] args)
        {
            byte[] sff = File.ReadAllBytes(args[0]);
            string prefix = args[1];
            int count = BitConverter.ToInt32(sff, 20);
            int offset = BitConverter.ToInt32(sff, 24);
            var images = new List<Bitmap>();
            var lines = new List<string> { "[Sprite]" };
            byte[] palette = new byte[768];
            for (int n = 0; n < count && offset != 0; n++)
            {
                int next = BitConverter.ToInt32(sff, offset);
                int length = BitConverter.ToInt32(sff, offset + 4);
                short axisX = BitConverter.ToInt16(sff, offset + 8);
                short axisY = BitConverter.ToInt16(sff, offset + 10);
                ushort group = BitConverter.ToUInt16(sff, offset + 12);
                ushort image = BitConverter.ToUInt16(sff, offset + 14);
                ushort linked = BitConverter.ToUInt16(sff, offset + 16);
                bool samePalette = sff[offset + 18] != 0;
                Bitmap bitmap;
                if (length == 0)
                    bitmap = images[linked];
                else
                {
                    int pcx = offset + 32;
                    int paletteStart = pcx + length - 769;
                    if (!samePalette && length > 128 + 769 && sff[paletteStart] == 12)
                        Array.Copy(sff, paletteStart + 1, palette, 0, 768);
                    bitmap = DecodePcx(sff, pcx, palette);
                }
                images.Add(bitmap);
                string png = prefix + "-" + group + "-" + image + ".png";
                bitmap.Save(png, ImageFormat.Png);
                lines.Add(group + ", " + image + ", " + png + ", " + axisX + ", " + axisY);
                offset = next;
            }
            File.WriteAllLines(prefix + "-sff.def", lines);
            return 0;
        }

        static Bitmap DecodePcx(byte[] data, int start, byte[] palette)
        {
            int width = BitConverter.ToUInt16(data, start + 8) - BitConverter.ToUInt16(data, start + 4) + 1;
            int height = BitConverter.ToUInt16(data, start + 10) - BitConverter.ToUInt16(data, start + 6) + 1;
            int bytesPerLine = BitConverter.ToUInt16(data, start + 66);
            byte[] indices = new byte[bytesPerLine * height];
            int pos = start + 128;
            for (int i = 0; i < indices.Length; )
            {
                byte b = data[pos++];
                int run = 1;
                if ((b & 0xC0) == 0xC0)
                {
                    run = b & 0x3F;
                    b = data[pos++];
                }
                for (; run > 0 && i < indices.Length; run--)
                    indices[i++] = b;
            }
            int[] argb = new int[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int c = indices[y * bytesPerLine + x] * 3;
                    argb[y * width + x] = unchecked((int)0xFF000000) | palette[c] << 16 | palette[c + 1] << 8 | palette[c + 2];
                }
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(argb, y * width, bits.Scan0 + y * bits.Stride, width);
            bitmap.UnlockBits(bits);
            return bitmap;
        }
    }
}
