/*
 * Holds one player's outfit as a pants-cut option index plus four color choices, for hair, skin,
 * pants and boots. The constructor clamps the cut index against the catalog's option list, so any
 * out-of-range value becomes 0. The With methods never mutate; each builds a new value that
 * differs in at most one slot. Equality and hashing cover all five fields, which lets the codec
 * compare an outfit against Default.
 */
using System;

namespace ReLoupKing
{
    /// <summary>
    /// The whole outfit a player chose.
    /// Replaces the single #hair=N tag of v1; v1 ids still decode (see AppearanceCodec).
    ///
    /// Defaults: every slot on preset #0, long pants.
    /// </summary>
    public readonly struct Appearance : IEquatable<Appearance>
    {
        public readonly int PantsCut;

        public readonly ColorChoice Hair;
        public readonly ColorChoice Skin;
        public readonly ColorChoice Pants;
        public readonly ColorChoice Boots;

        public Appearance(int pantsCut, ColorChoice hair, ColorChoice skin,
            ColorChoice pants, ColorChoice boots)
        {
            // Out-of-range cuts fall back to 0: with two options, 5 or -1 both become 0. This
            // keeps the Options lookup in ToString within range.
            PantsCut = Catalog.Clamp(pantsCut, Catalog.Options(Slot.PantsCut).Length);
            Hair = hair;
            Skin = skin;
            Pants = pants;
            Boots = boots;
        }

        public static Appearance Default => new Appearance(
            0,
            ColorChoice.FromPreset(Slot.Hair, 0),
            ColorChoice.FromPreset(Slot.Skin, 0),
            ColorChoice.FromPreset(Slot.Pants, 0),
            ColorChoice.FromPreset(Slot.Boots, 0));

        /// <summary>
        /// Cut index 1 is the second option name, "Short".
        /// </summary>
        public bool IsShorts => PantsCut == 1;

        public int GetOption(Slot slot)
        {
            if (slot == Slot.PantsCut) return PantsCut;
            throw new ArgumentException($"{slot} is not an option slot");
        }

        public ColorChoice GetColor(Slot slot)
        {
            switch (slot)
            {
                case Slot.Hair: return Hair;
                case Slot.Skin: return Skin;
                case Slot.Pants: return Pants;
                case Slot.Boots: return Boots;
                default: throw new ArgumentException($"{slot} is not a color slot");
            }
        }

        /// <summary>
        /// For any slot other than PantsCut, this returns an unchanged copy instead of throwing.
        /// </summary>
        public Appearance WithOption(Slot slot, int value)
        {
            return new Appearance(
                slot == Slot.PantsCut ? value : PantsCut,
                Hair, Skin, Pants, Boots);
        }

        /// <summary>
        /// For PantsCut or any non-color slot, every field is kept and an equal copy comes back.
        /// </summary>
        public Appearance WithColor(Slot slot, ColorChoice value)
        {
            return new Appearance(
                PantsCut,
                slot == Slot.Hair ? value : Hair,
                slot == Slot.Skin ? value : Skin,
                slot == Slot.Pants ? value : Pants,
                slot == Slot.Boots ? value : Boots);
        }

        public bool Equals(Appearance o)
        {
            return PantsCut == o.PantsCut
                && Hair.Equals(o.Hair) && Skin.Equals(o.Skin)
                && Pants.Equals(o.Pants) && Boots.Equals(o.Boots);
        }

        public override bool Equals(object obj) => obj is Appearance a && Equals(a);

        public override int GetHashCode()
        {
            // Multiplying by 31 can overflow, and unchecked lets it wrap instead of throwing.
            unchecked
            {
                int h = PantsCut;
                h = h * 31 + Hair.GetHashCode();
                h = h * 31 + Skin.GetHashCode();
                h = h * 31 + Pants.GetHashCode();
                h = h * 31 + Boots.GetHashCode();
                return h;
            }
        }

        public override string ToString()
        {
            return $"hair={Describe(Hair)} skin={Describe(Skin)} cut={Catalog.Options(Slot.PantsCut)[PantsCut]} pants={Describe(Pants)} boots={Describe(Boots)}";
        }

        private static string Describe(ColorChoice c)
        {
            // A custom color prints as hex, such as #1E90FF; a preset prints as its palette index.
            return c.IsCustom ? c.Color.ToString() : $"preset {c.Preset}";
        }
    }
}
