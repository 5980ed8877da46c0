using System;

namespace ReLoupKing
{
    /// <summary>
    /// One dye choice: either a preset palette entry or a custom color.
    ///
    /// <see cref="Preset"/> is 0-based into the slot palette; -1 means
    /// "custom". The packed code keeps the two cases apart ('0'..'z' for
    /// presets, 'X' for custom).
    /// </summary>
    public readonly struct ColorChoice : IEquatable<ColorChoice>
    {
        public readonly int Preset;
        public readonly Rgb Color;

        private ColorChoice(int preset, Rgb color)
        {
            Preset = preset;
            Color = color;
        }

        /// <summary>
        /// Any negative preset counts as custom, though only -1 is ever built here.
        /// </summary>
        public bool IsCustom => Preset < 0;

        /// <summary>
        /// The unmodified preset.
        /// </summary>
        public bool IsDefault => Preset == 0;

        public static ColorChoice FromPreset(Slot slot, int index)
        {
            var palette = Catalog.Palette(slot);
            // An out-of-range index silently becomes preset 0 rather than throwing, since it may
            // come from another player's id.
            index = Catalog.Clamp(index, palette.Length);
            return new ColorChoice(index, palette[index]);
        }

        public static ColorChoice FromCustom(Rgb color)
        {
            return new ColorChoice(-1, color);
        }

        public bool Equals(ColorChoice other) => Preset == other.Preset && Color.Equals(other.Color);
        public override bool Equals(object obj) => obj is ColorChoice c && Equals(c);
        /// <summary>
        /// Preset feeds the hash so a custom color and the same preset color hash apart, matching
        /// Equals.
        /// </summary>
        public override int GetHashCode() => (Preset * 397) ^ Color.GetHashCode();
    }
}
