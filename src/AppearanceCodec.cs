using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ReLoupKing
{
    /// <summary>
    /// Packs an appearance into the player id.
    ///
    /// Layout, after the "#rk=" tag:
    ///   * 1 digit: PantsCut option
    ///   * per color slot: either 1 digit (preset index) or 'X' + 4 base64url
    ///                     chars (24-bit RGB)
    ///
    /// Backward compatible: ids carrying the v1 "#hair=N" or "#hair=HRRGGBB"
    /// tag still decode to an appearance that only changes the hair.
    /// </summary>
    public static class AppearanceCodec
    {
        /// <summary>
        /// Longest id that still carries the appearance.
        /// </summary>
        public const int MaxIdLength = 64;

        private const string Tag = "#rk=";
        private const string PresetDigits = "0123456789abcdefghijklmnopqrstuvwxyz";
        private const string Base64Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        private const char CustomMarker = 'X';

        /// <summary>
        /// The character class covers both the preset digits and base64url, so the match runs to
        /// the end of the payload but stops at the next '#'.
        /// </summary>
        private static readonly Regex TagRegex = new Regex(@"#rk=[0-9A-Za-z_\-]*", RegexOptions.Compiled);
        /// <summary>
        /// The H form is tried first, so "#hair=H..." is never read as a number.
        /// </summary>
        private static readonly Regex LegacyHairRegex = new Regex(@"#hair=(?:H([0-9a-fA-F]{6})|(\d+))", RegexOptions.Compiled);

        /// <summary>
        /// The ID the player really is, without the appearance tags.
        /// </summary>
        public static string StripTags(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            // Both tag forms are removed so re-encoding never stacks a new tag on an old one.
            return LegacyHairRegex.Replace(TagRegex.Replace(id, string.Empty), string.Empty);
        }

        /// <summary>
        /// Appends the appearance to an id. The default appearance produces
        /// no tag, keeping the id exactly as the game gave it.
        /// </summary>
        public static string Encode(string id, Appearance appearance)
        {
            string baseId = StripTags(id);
            // Comparing to the default keeps unmodified players' ids exactly as the game issued
            // them.
            if (appearance.Equals(Appearance.Default)) return baseId;

            var sb = new StringBuilder(baseId, baseId.Length + 32);
            sb.Append(Tag);

            // Only a single digit is written; this relies on fewer than 10 cut options because the
            // decoder reads 0-9 only.
            sb.Append(PresetDigits[appearance.PantsCut]);

            foreach (var slot in Catalog.Slots)
            {
                if (!Catalog.IsColor(slot)) continue;

                var choice = appearance.GetColor(slot);
                if (choice.IsCustom)
                {
                    int rgb = choice.Color.ToInt();
                    sb.Append(CustomMarker);
                    // Four 6-bit groups cover 24 bits, e.g. 0xFF0000 writes "_wAA": 63, 48, 0, 0.
                    sb.Append(Base64Url[(rgb >> 18) & 63]);
                    sb.Append(Base64Url[(rgb >> 12) & 63]);
                    sb.Append(Base64Url[(rgb >> 6) & 63]);
                    sb.Append(Base64Url[rgb & 63]);
                }
                else
                {
                    // A preset index of 10 or more writes a letter; palettes of 20 stay within
                    // 'a'..'j'.
                    sb.Append(PresetDigits[choice.Preset]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the id carries no customization, or carries one
        /// we do not recognize. Callers should fall back to
        /// <see cref="Appearance.Default"/>.
        /// </summary>
        public static Appearance? Decode(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            // The new tag wins if an id somehow carries both forms.
            Match match = TagRegex.Match(id);
            if (match.Success)
            {
                // A malformed new tag returns null rather than falling back to a legacy hair tag.
                return DecodePayload(match.Value.Substring(Tag.Length));
            }

            Match legacy = LegacyHairRegex.Match(id);
            if (legacy.Success)
            {
                ColorChoice hair;
                if (legacy.Groups[1].Success
                    && Rgb.TryParseHex(legacy.Groups[1].Value, out Rgb custom))
                {
                    hair = ColorChoice.FromCustom(custom);
                }
                else if (int.TryParse(legacy.Groups[2].Value, out int preset))
                {
                    hair = ColorChoice.FromPreset(Slot.Hair, preset);
                }
                else
                {
                    return null;
                }
                return Appearance.Default.WithColor(Slot.Hair, hair);
            }

            return null;
        }

        private static Appearance? DecodePayload(string payload)
        {
            int pos = 0;
            if (!TryReadDigit(payload, ref pos, out int pants)) return null;

            var appearance = Appearance.Default.WithOption(Slot.PantsCut, pants);

            foreach (var slot in Catalog.Slots)
            {
                if (!Catalog.IsColor(slot)) continue;

                if (!TryReadColor(payload, ref pos, slot, out ColorChoice choice)) return null;
                appearance = appearance.WithColor(slot, choice);
            }

            // Trailing garbage means a tag we do not understand: degrade.
            return pos == payload.Length ? appearance : (Appearance?)null;
        }

        private static bool TryReadDigit(string s, ref int pos, out int value)
        {
            value = 0;
            // Only '0'..'9' is accepted here; any cut value is later clamped by the constructor.
            if (pos >= s.Length || s[pos] < '0' || s[pos] > '9') return false;
            value = s[pos++] - '0';
            return true;
        }

        private static bool TryReadColor(string s, ref int pos, Slot slot, out ColorChoice color)
        {
            color = default;
            if (pos >= s.Length) return false;

            if (s[pos] == CustomMarker)
            {
                // Needs the marker plus four digits; a truncated custom color fails instead of
                // reading past the end.
                if (pos + 5 > s.Length) return false;

                int rgb = 0;
                for (int i = 1; i <= 4; i++)
                {
                    int d = Base64Url.IndexOf(s[pos + i]);
                    if (d < 0) return false;
                    // Four digits make at most 24 bits, so the result always fits an Rgb.
                    rgb = (rgb << 6) | d;
                }

                pos += 5;
                color = ColorChoice.FromCustom(Rgb.FromInt(rgb));
                return true;
            }

            // 'X' is not among the lowercase preset digits, so the marker never collides with a
            // preset.
            int preset = PresetDigits.IndexOf(s[pos]);
            // Presets beyond the palette are rejected outright rather than clamped, so an unknown
            // palette size degrades the whole tag.
            if (preset < 0 || preset >= Catalog.Palette(slot).Length) return false;

            pos += 1;
            color = ColorChoice.FromPreset(slot, preset);
            return true;
        }
    }
}
