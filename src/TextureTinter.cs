using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReLoupKing
{
    /// <summary>
    /// Paints an appearance onto a readable copy of a villager texture. Each colour slot is
    /// recoloured inside its own region, keeping the shading of the game's colour, and one tinted
    /// copy is held per renderer.
    /// </summary>
    public static class TextureTinter
    {
        public const string Legs = "legs";

        /// <summary>
        /// Regions of the 2048-pixel texture layout, bounds inclusive, each with the slot whose game
        /// colour it carries. The hair rectangle is AppearanceManager's; the legs are the lower part
        /// of the pants, which shorts show as skin.
        /// </summary>
        public static readonly (string Name, Slot Slot, int MinX, int MaxX, int MinY, int MaxY)[] Regions =
        {
            ("hair", Slot.Hair, 0, 725, 497, 1360),
            ("skin", Slot.Skin, 726, 2047, 1361, 2047),
            ("pants", Slot.Pants, 726, 2047, 1000, 1360),
            ("boots", Slot.Boots, 726, 2047, 0, 639),
            (Legs, Slot.Pants, 726, 2047, 640, 999),
        };

        /// <summary>
        /// How far each channel of a pixel may be from the game colour for the pixel to belong to
        /// the slot.
        /// </summary>
        private const int Tolerance = 48;

        private sealed class Tinted
        {
            public Texture Base;
            public Appearance Appearance;
            public Texture2D Texture;
        }

        private static readonly Dictionary<Renderer, Tinted> Held = new Dictionary<Renderer, Tinted>();

        /// <summary>
        /// The texture to show on the renderer: the base itself for the game's colours, else a tinted
        /// copy, the same object for as long as the base and the appearance stay the same.
        /// </summary>
        public static Texture Get(Renderer renderer, Texture baseTexture, Appearance appearance)
        {
            if (baseTexture == null)
            {
                return null;
            }
            if (Held.TryGetValue(renderer, out Tinted held) && held.Texture != null
                && held.Base == baseTexture && held.Appearance.Equals(appearance))
            {
                return held.Texture;
            }
            Release(renderer);
            if (appearance.Equals(Appearance.Default))
            {
                return baseTexture;
            }
            Texture2D texture = AppearanceManager.MakeReadable(baseTexture);
            Color32[] pixels = texture.GetPixels32();
            foreach (var region in Regions)
            {
                // Shorts show the legs as skin, whatever the skin preset.
                bool bareLegs = region.Name == Legs && appearance.IsShorts;
                ColorChoice choice = bareLegs ? appearance.Skin : appearance.GetColor(region.Slot);
                if (choice.IsDefault && !bareLegs)
                {
                    continue;
                }
                Recolour(pixels, texture.width, texture.height, region.MinX, region.MaxX, region.MinY, region.MaxY,
                    Catalog.Palette(region.Slot)[0], choice.Color);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            texture.name = "Tinted_" + baseTexture.name;
            Held[renderer] = new Tinted { Base = baseTexture, Appearance = appearance, Texture = texture };
            return texture;
        }

        /// <summary>
        /// The base a tinted texture was made from, else the texture itself.
        /// </summary>
        public static Texture BaseOf(Texture texture)
        {
            foreach (Tinted held in Held.Values)
            {
                if (held.Texture == texture)
                {
                    return held.Base;
                }
            }
            return texture;
        }

        public static void Release(Renderer renderer)
        {
            if (Held.TryGetValue(renderer, out Tinted held))
            {
                Held.Remove(renderer);
                UnityEngine.Object.Destroy(held.Texture);
            }
        }

        /// <summary>
        /// Region bounds are scaled from the 2048-pixel layout to the texture's size. A pixel near
        /// the game colour takes the chosen colour times its luminance over the game colour's, as
        /// AppearanceManager's hair tint does, so darker strands stay darker.
        /// </summary>
        private static void Recolour(Color32[] pixels, int width, int height, int minX, int maxX, int minY, int maxY,
            Rgb game, Rgb chosen)
        {
            float gameLuminance = Luminance(game.R, game.G, game.B);
            for (int y = minY * height / 2048; y <= maxY * height / 2048 && y < height; y++)
            {
                for (int x = minX * width / 2048; x <= maxX * width / 2048 && x < width; x++)
                {
                    Color32 pixel = pixels[y * width + x];
                    if (Math.Abs(pixel.r - game.R) > Tolerance || Math.Abs(pixel.g - game.G) > Tolerance
                        || Math.Abs(pixel.b - game.B) > Tolerance)
                    {
                        continue;
                    }
                    float shade = Luminance(pixel.r, pixel.g, pixel.b) / gameLuminance;
                    pixels[y * width + x] = new Color32((byte)Mathf.Clamp((int)(chosen.R * shade), 0, 255),
                        (byte)Mathf.Clamp((int)(chosen.G * shade), 0, 255), (byte)Mathf.Clamp((int)(chosen.B * shade), 0, 255),
                        pixel.a);
                }
            }
        }

        private static float Luminance(float r, float g, float b)
        {
            return 0.299f * r + 0.587f * g + 0.114f * b;
        }
    }
}
