// Stand-in for the few Android.Graphics members that src/ calls (the phone's image decoder is not available here).
// A decode reads the width and height from PNG or JPEG bytes; bytes that are no such image give null, as on Android.
using System;
using System.IO;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap (int width, int height, byte [] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Data holds a copy of the still-encoded file bytes, not decoded pixels; Android's Bitmap
        /// decodes to pixels and has no such property.
        /// </summary>
        public byte [] Data { get; private set; }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InPurgeable { get; set; }
            public bool InInputShareable { get; set; }
        }

        public static Bitmap DecodeFile (string path, Options options)
        {
            try {
                var bytes = File.ReadAllBytes (path);
                return DecodeByteArray (bytes, 0, bytes.Length, options);
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        public static Bitmap DecodeByteArray (byte [] data, int offset, int length, Options options)
        {
            if (data == null || offset < 0 || length < 0 || offset + length > data.Length)
                return null;
            var bytes = new byte [length];
            Array.Copy (data, offset, bytes, 0, length);
            int width, height;
            // Only PNG and JPEG headers are read here, so GIF, WebP or BMP bytes give null in this
            // stub, while Android decodes those formats too.
            if (ReadPngSize (bytes, out width, out height) || ReadJpegSize (bytes, out width, out height))
                return new Bitmap (width, height, bytes);
            return null;
        }

        static int BigEndian (byte [] b, int i, int count)
        {
            int value = 0;
            for (int n = 0; n < count; n++)
                value = (value << 8) | b [i + n];
            return value;
        }

        static bool ReadPngSize (byte [] b, out int width, out int height)
        {
            width = height = 0;
            byte [] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (b.Length < 24)
                return false;
            for (int i = 0; i < signature.Length; i++)
                if (b [i] != signature [i])
                    return false;
            if (b [12] != 'I' || b [13] != 'H' || b [14] != 'D' || b [15] != 'R')
                return false;
            width = BigEndian (b, 16, 4);
            height = BigEndian (b, 20, 4);
            return width > 0 && height > 0;
        }

        static bool ReadJpegSize (byte [] b, out int width, out int height)
        {
            width = height = 0;
            if (b.Length < 4 || b [0] != 0xFF || b [1] != 0xD8)
                return false;
            int i = 2;
            while (i + 4 <= b.Length) {
                if (b [i] != 0xFF)
                    return false;
                int marker = b [i + 1];
                if (marker == 0xFF) {
                    i++;
                    continue;
                }
                int segment = BigEndian (b, i + 2, 2);
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame) {
                    if (i + 9 > b.Length)
                        return false;
                    height = BigEndian (b, i + 5, 2);
                    width = BigEndian (b, i + 7, 2);
                    return width > 0 && height > 0;
                }
                i += 2 + segment;
            }
            return false;
        }
    }
}
