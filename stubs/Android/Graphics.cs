// Stand-in for Android.Graphics of Mono.Android: colours as Android parses them, and bitmaps decoded
// by StbImageSharp and scaled by sampling the nearest pixel.
using System;
using System.Collections.Generic;
using System.Globalization;
using StbImageSharp;

namespace Android.Graphics
{
    public struct Color
    {
        /// <summary>
        /// Android also knows names missing here, such as "grey", "aqua", "navy" and "teal"; these
        /// throw in this stub.
        /// </summary>
        private static readonly Dictionary<string, uint> s_names = new Dictionary<string, uint>
        {
            { "black", 0xFF000000 }, { "darkgray", 0xFF444444 }, { "gray", 0xFF888888 }, { "lightgray", 0xFFCCCCCC },
            { "white", 0xFFFFFFFF }, { "red", 0xFFFF0000 }, { "green", 0xFF00FF00 }, { "blue", 0xFF0000FF },
            { "yellow", 0xFFFFFF00 }, { "cyan", 0xFF00FFFF }, { "magenta", 0xFFFF00FF }, { "transparent", 0 }
        };

        private readonly uint m_argb;

        public Color(int argb)
        {
            m_argb = (uint)argb;
        }

        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));

        /// <summary>#RRGGBB, #AARRGGBB or a colour name; anything else throws.</summary>
        public static Color ParseColor(string colorString)
        {
            if (colorString.StartsWith("#") && (colorString.Length == 7 || colorString.Length == 9)
                && uint.TryParse(colorString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint argb))
            {
                return new Color(unchecked((int)(colorString.Length == 7 ? argb | 0xFF000000 : argb)));
            }
            if (s_names.TryGetValue(colorString.ToLowerInvariant(), out argb))
            {
                return new Color(unchecked((int)argb));
            }
            throw new ArgumentException("Unknown color");
        }

        public override string ToString()
        {
            return "#" + m_argb.ToString("X8");
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        private readonly byte[] m_rgba;

        private Bitmap(int width, int height, byte[] rgba)
        {
            Width = width;
            Height = height;
            m_rgba = rgba;
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var rgba = new byte[dstWidth * dstHeight * 4];
            for (int y = 0; y < dstHeight; y++)
            {
                for (int x = 0; x < dstWidth; x++)
                {
                    // The filter argument is ignored, and each pixel copies the nearest source
                    // pixel, unlike Android, which blends neighbouring pixels when filter is true.
                    int from = ((y * src.Height / dstHeight) * src.Width + x * src.Width / dstWidth) * 4;
                    Array.Copy(src.m_rgba, from, rgba, (y * dstWidth + x) * 4, 4);
                }
            }
            return new Bitmap(dstWidth, dstHeight, rgba);
        }

        internal static Bitmap Decode(byte[] data)
        {
            var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            return new Bitmap(image.Width, image.Height, image.Data);
        }
    }

    public static class BitmapFactory
    {
        /// <summary>The decoded image, or null when the bytes are no image, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            try
            {
                return Bitmap.Decode(data.AsSpan(offset, length).ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
