/*
 * Stores a color as three bytes and converts it to and from hex text and a packed 24-bit integer.
 * ToInt and FromInt are inverses for values 0 to 0xFFFFFF. These 24 bits fill exactly four 6-bit
 * base64url characters in the codec.
 */
using System;
using System.Globalization;

namespace ReLoupKing
{
    /// <summary>
    /// An 8-bit RGB color.
    /// </summary>
    public readonly struct Rgb : IEquatable<Rgb>
    {
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;

        public Rgb(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Parses "RRGGBB" or "#RRGGBB" (case-insensitive).
        /// </summary>
        public static bool TryParseHex(string text, out Rgb color)
        {
            color = default;
            if (text == null) return false;

            string s = text.Trim();
            if (s.Length > 0 && s[0] == '#') s = s.Substring(1);
            // Only one leading '#' is removed, and exactly six hex digits must remain.
            if (s.Length != 6) return false;

            if (!uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }

            // "1E90FF" parses to 0x1E90FF, giving R=30, G=144, B=255.
            color = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public string ToHex() => $"{R:X2}{G:X2}{B:X2}";
        public int ToInt() => (R << 16) | (G << 8) | B;
        /// <summary>
        /// The byte casts keep only the low 24 bits; any higher bits are discarded.
        /// </summary>
        public static Rgb FromInt(int rgb) => new Rgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        public bool Equals(Rgb other) => R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is Rgb c && Equals(c);
        public override int GetHashCode() => ToInt();
        public override string ToString() => "#" + ToHex();
    }
}
