using System;

namespace ReLoupKing
{
    /// <summary>
    /// Hand-picked dye colors per slot.
    ///
    /// Stored as explicit tables rather than generated on the fly: the clients
    /// must be able to decode any user's id with nothing private, and the
    /// tables must stay stable even if the mod is updated.
    ///
    /// Keep palettes small (20 entries): an index fits in one base-36 digit.
    /// </summary>
    public static class Catalog
    {
        /// <summary>
        /// Enum declaration order decides both the codec's slot order and the HUD cycling order;
        /// reordering Slot changes how every encoded id decodes.
        /// </summary>
        public static readonly Slot[] Slots = (Slot[])Enum.GetValues(typeof(Slot));

        private static readonly string[] PantsCutNames = { "Pantalon", "Short" };

        /// <summary>
        /// Entry order is part of the id format: an id stores only the index, so inserting or
        /// reordering entries repaints other players' saved choices.
        /// </summary>
        private static readonly Rgb[] HairPalette =
        {
            new Rgb(90, 68, 40),   // Blond foncé
            new Rgb(240, 210, 110), // Blond
            new Rgb(40, 40, 45),   // Noir
            new Rgb(210, 85, 30),  // Roux
            new Rgb(225, 225, 235), // Blanc
            new Rgb(210, 35, 45),  // Rouge
            new Rgb(45, 95, 225),  // Bleu
            new Rgb(40, 195, 80),  // Vert
            new Rgb(245, 95, 175), // Rose
            new Rgb(165, 55, 225), // Violet
            new Rgb(45, 225, 225), // Cyan
            new Rgb(245, 135, 35), // Orange
            new Rgb(60, 42, 30),   // Brun
            new Rgb(140, 75, 40),  // Châtain
            new Rgb(205, 190, 160), // Blond cendré
            new Rgb(235, 150, 115), // Pêche
            new Rgb(120, 25, 50),  // Bordeaux
            new Rgb(195, 160, 230), // Lavande
            new Rgb(110, 225, 170), // Menthe
            new Rgb(115, 120, 130), // Gris
        };

        private static readonly Rgb[] SkinPalette =
        {
            new Rgb(245, 215, 195),
            new Rgb(250, 225, 205),
            new Rgb(240, 205, 180),
            new Rgb(230, 195, 165),
            new Rgb(225, 185, 150),
            new Rgb(215, 175, 140),
            new Rgb(200, 160, 125), // Caramel
            new Rgb(185, 145, 110), // Noisette
            new Rgb(165, 125, 95),  // Crème brûlée
            new Rgb(145, 105, 80),  // Moka
            new Rgb(120, 85, 60),   // Café
            new Rgb(85, 60, 45),    // Chocolat noir
            new Rgb(255, 240, 235), // Blanc
            new Rgb(235, 190, 185), // Rose poudré
            new Rgb(205, 205, 215), // Lavande
            new Rgb(210, 120, 110), // Saumon
            new Rgb(160, 170, 175), // Pierre
            new Rgb(145, 185, 140), // Vert d'eau
            new Rgb(140, 170, 205), // Bleu glace
            new Rgb(75, 75, 90),    // Encre
        };

        /// <summary>
        /// Entry 0 is what the default appearance and any clamped index fall back to.
        /// </summary>
        private static readonly Rgb[] PantsPalette =
        {
            new Rgb(95, 78, 62),   // Marron
            new Rgb(45, 45, 48),   // Charbon
            new Rgb(25, 25, 28),   // Noir
            new Rgb(50, 85, 55),   // Forêt
            new Rgb(40, 55, 95),   // Marine
            new Rgb(45, 95, 185),  // Bleu roi
            new Rgb(135, 40, 48),  // Bordeaux
            new Rgb(200, 45, 45),  // Rouge
            new Rgb(85, 95, 50),   // Olive
            new Rgb(195, 150, 45), // Moutarde
            new Rgb(180, 150, 115), // Beige
            new Rgb(220, 215, 205), // Crème
            new Rgb(240, 240, 245), // Blanc
            new Rgb(115, 120, 130), // Graphite
            new Rgb(195, 95, 40),  // Rouille
            new Rgb(125, 50, 155), // Prune
            new Rgb(225, 120, 150), // Fuchsia
            new Rgb(40, 160, 165), // Émeraude
            new Rgb(235, 195, 55), // Soleil
            new Rgb(60, 42, 32),   // Chocolat
        };

        private static readonly Rgb[] BootsPalette =
        {
            new Rgb(95, 60, 45),   // Marron
            new Rgb(65, 42, 32),   // Cognac
            new Rgb(28, 28, 30),   // Noir
            new Rgb(55, 55, 58),   // Anthracite
            new Rgb(165, 125, 85), // Camel
            new Rgb(125, 45, 38),  // Acajou
            new Rgb(185, 40, 45),  // Rouge
            new Rgb(45, 75, 50),   // Vert
            new Rgb(40, 65, 145),  // Bleu
            new Rgb(30, 42, 75),   // Marine
            new Rgb(190, 145, 65), // Or
            new Rgb(125, 130, 135), // Acier
            new Rgb(235, 235, 240), // Blanc
            new Rgb(215, 155, 45), // Ambre
            new Rgb(95, 35, 75),   // Prune
            new Rgb(120, 55, 165), // Violet
            new Rgb(75, 85, 50),   // Olive
            new Rgb(45, 165, 175), // Ocean
            new Rgb(225, 75, 140), // Rose
            new Rgb(205, 185, 150), // Sable
        };

        /// <summary>
        /// Every slot except PantsCut is treated as a color slot, so a new option slot must be
        /// added here as well.
        /// </summary>
        public static bool IsColor(Slot slot) => slot != Slot.PantsCut;

        public static Rgb[] Palette(Slot slot)
        {
            switch (slot)
            {
                case Slot.Hair: return HairPalette;
                case Slot.Skin: return SkinPalette;
                case Slot.Pants: return PantsPalette;
                case Slot.Boots: return BootsPalette;
                default: throw new ArgumentException($"{slot} has no palette");
            }
        }

        public static string[] Options(Slot slot)
        {
            if (slot == Slot.PantsCut) return PantsCutNames;
            throw new ArgumentException($"{slot} has no options");
        }

        /// <summary>
        /// Shared by cycling, so it must match whichever table GetColor or GetOption reads for the
        /// slot.
        /// </summary>
        public static int Count(Slot slot) => IsColor(slot)
            ? Palette(slot).Length
            : Options(slot).Length;

        /// <summary>
        /// Slot name for the HUD. The pants slot is called Short while the
        /// cut option says so, so nobody has to discover what it does.
        /// </summary>
        public static string Label(Slot slot, Appearance appearance)
        {
            switch (slot)
            {
                case Slot.Hair: return "Cheveux";
                case Slot.Skin: return "Peau";
                case Slot.PantsCut: return "Coupe";
                // Reads the current cut so the label follows the choice, e.g. "Short" when
                // PantsCut is 1.
                case Slot.Pants: return appearance.IsShorts ? "Short" : "Pantalon";
                case Slot.Boots: return "Bottes";
                default: return slot.ToString();
            }
        }

        /// <summary>
        /// Clamps an index decoded from an untrusted id.
        /// Anything out of range degrades to the default.
        /// </summary>
        public static int Clamp(int index, int count)
        {
            // Falls back to 0, not to the nearest end, so -1 and count both give 0; count 0 would
            // make 0 itself out of range for the caller.
            return index < 0 || index >= count ? 0 : index;
        }

        /// <summary>
        /// Wraps around: cycling past either end lands on the other.
        /// </summary>
        public static int Wrap(int index, int delta, int count)
        {
            // The extra +count keeps negatives in range, e.g. index 0, delta -1, count 20 gives
            // ((-1 % 20) + 20) % 20 = 19. count must be positive.
            return ((index + delta) % count + count) % count;
        }
    }
}
