/*
 * Manages hair colour customization for player characters. A choice is either one of twenty
 * presets or a custom hex colour, held in PlayerHairState. The local choice is saved in
 * PlayerPrefs, written as a "#hair=" tag appended to the networked player ID, and read back from
 * other players' IDs; each player's resolved state is cached per PlayerRef. Applying an appearance
 * takes the outfit's base texture, makes a readable copy, recolours hair-like pixels inside one
 * rectangle and puts the result on the villager renderer, reusing tinted textures through a small
 * LRU cache. The UI actions (cycle, paste hex, reset) each save, apply locally, sync over the
 * network and refresh the HUD, in that order.
 */
using UnityEngine;
using Fusion;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;
using System.Globalization;

namespace ReLoupKing
{
    /// <summary>
    /// One preset entry. Its colour is always fully opaque, because alpha is fixed at 255.
    /// </summary>
    public struct HairColorInfo
    {
        public string Name;
        public Color32 TargetColor;

        public HairColorInfo(string name, byte r, byte g, byte b)
        {
            Name = name;
            TargetColor = new Color32(r, g, b, 255);
        }
    }

    /// <summary>
    /// The resolved hair choice for one player. Color is what the tint uses, while PresetIndex or
    /// CustomHex decide the texture cache key and the ID tag.
    /// </summary>
    public struct PlayerHairState
    {
        public int PresetIndex; // -1 if custom
        public string CustomHex; // Null if preset
        public Color32 Color;

        /// <summary>
        /// Custom is decided only by a non-empty hex, so a state with PresetIndex -1 but no hex
        /// still counts as a preset.
        /// </summary>
        public bool IsCustom => !string.IsNullOrEmpty(CustomHex);

        public PlayerHairState(int presetIndex, string customHex, Color32 color)
        {
            this.PresetIndex = presetIndex;
            this.CustomHex = customHex;
            this.Color = color;
        }
    }

    public enum CustomizerElement
    {
        Hair = 0,
    }

    public static class AppearanceManager
    {
        /// <summary>
        /// Hair is the only element, and ApplyClipboardHex applies a pasted colour only when this
        /// is Hair.
        /// </summary>
        public static CustomizerElement CurrentElement { get; set; } = CustomizerElement.Hair;

        /// <summary>
        /// There are two PlayerPrefs keys, one for the preset index and one for a custom hex. When
        /// loading, a non-empty hex wins (see GetSavedHairState).
        /// </summary>
        public const string PREFS_HAIR_KEY = "CUSTOM_HAIR_COLOR_INDEX";
        public const string PREFS_HAIR_HEX_KEY = "CUSTOM_HAIR_COLOR_HEX";

        /// <summary>
        /// Index 0 is the default. BuildCustomId writes no tag for it, and GetTintedTexture returns
        /// the base texture untouched for it.
        /// </summary>
        public static readonly HairColorInfo[] HairColors = new HairColorInfo[]
        {
            new HairColorInfo("color1", 90, 68, 40),    // Index 0 (Nombre 1) - Originale
            new HairColorInfo("color2", 240, 210, 110),  // Index 1 (Nombre 2)
            new HairColorInfo("color3", 40, 40, 45),     // Index 2 (Nombre 3)
            new HairColorInfo("color4", 210, 85, 30),    // Index 3 (Nombre 4)
            new HairColorInfo("color5", 225, 225, 235),  // Index 4 (Nombre 5)
            new HairColorInfo("color6", 210, 35, 45),    // Index 5 (Nombre 6)
            new HairColorInfo("color7", 45, 95, 225),    // Index 6 (Nombre 7)
            new HairColorInfo("color8", 40, 195, 80),    // Index 7 (Nombre 8)
            new HairColorInfo("color9", 245, 95, 175),   // Index 8 (Nombre 9)
            new HairColorInfo("color10", 165, 55, 225),  // Index 9 (Nombre 10)
            new HairColorInfo("color11", 45, 225, 225),  // Index 10 (Nombre 11)
            new HairColorInfo("color12", 245, 135, 35),  // Index 11 (Nombre 12)
            new HairColorInfo("color13", 60, 42, 30),    // Index 12 (Nombre 13)
            new HairColorInfo("color14", 140, 75, 40),   // Index 13 (Nombre 14)
            new HairColorInfo("color15", 205, 190, 160), // Index 14 (Nombre 15)
            new HairColorInfo("color16", 235, 150, 115), // Index 15 (Nombre 16)
            new HairColorInfo("color17", 120, 25, 50),   // Index 16 (Nombre 17)
            new HairColorInfo("color18", 195, 160, 230), // Index 17 (Nombre 18)
            new HairColorInfo("color19", 110, 225, 170), // Index 18 (Nombre 19)
            new HairColorInfo("color20", 115, 120, 130)  // Index 19 (Nombre 20)
        };

        /// <summary>
        /// Tinted textures keyed by outfit and hair, e.g. "3_h5" or "3_hex_FF0000". TextureCacheLru
        /// holds the same keys from least to most recently used, so both must always be changed
        /// together.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        private static readonly LinkedList<string> TextureCacheLru = new LinkedList<string>();
        public const int MaxCachedTextures = 32;

        /// <summary>
        /// The texture each player was last given, so eviction never destroys one still worn.
        /// </summary>
        private static readonly Dictionary<PlayerRef, Texture> DisplayedTextures = new Dictionary<PlayerRef, Texture>();

        /// <summary>
        /// Per-player state filled by GetPlayerHairState. Once set, later ID changes are not read
        /// until InvalidatePlayerCache or ClearAllPlayerCaches removes the entry.
        /// </summary>
        private static readonly Dictionary<PlayerRef, PlayerHairState> PlayerHairStates = new Dictionary<PlayerRef, PlayerHairState>();

        /// <summary>
        /// Matches any "#name=value" tag with an optional ".suffix", not only hair tags, e.g.
        /// "Bob#hair=H1A2B3C" becomes "Bob".
        /// </summary>
        private static readonly Regex AppearanceTagRegex = new Regex(@"#[a-zA-Z_]+=[a-zA-Z0-9#]+(\.[a-zA-Z0-9]+)?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static int GetSavedHair() => PlayerPrefs.GetInt(PREFS_HAIR_KEY, 0);

        public static void SetSavedHair(int index)
        {
            PlayerPrefs.SetInt(PREFS_HAIR_KEY, index);
            // Clearing the hex makes the preset the saved choice, since a non-empty hex takes
            // priority on load.
            PlayerPrefs.SetString(PREFS_HAIR_HEX_KEY, string.Empty);
            PlayerPrefs.Save();
        }

        public static string GetSavedHairHex() => PlayerPrefs.GetString(PREFS_HAIR_HEX_KEY, string.Empty);

        public static void SetSavedHairHex(string hex)
        {
            PlayerPrefs.SetString(PREFS_HAIR_HEX_KEY, hex ?? string.Empty);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A saved hex wins if it parses; otherwise the saved index is used. An out-of-range index
        /// keeps its number but gets preset 0's colour through GetHairInfo.
        /// </summary>
        public static PlayerHairState GetSavedHairState()
        {
            string hex = GetSavedHairHex();
            if (!string.IsNullOrEmpty(hex))
            {
                if (TryParseHex(hex, out Color32 col))
                {
                    return new PlayerHairState(-1, hex.ToUpper(), col);
                }
            }
            int idx = GetSavedHair();
            return new PlayerHairState(idx, null, GetHairInfo(idx).TargetColor);
        }

        public static int GetHairCount() => HairColors.Length;

        /// <summary>
        /// Out-of-range indexes, including -1, fall back to preset 0 instead of throwing.
        /// </summary>
        public static HairColorInfo GetHairInfo(int index)
        {
            if (index >= 0 && index < HairColors.Length)
                return HairColors[index];
            return HairColors[0];
        }

        /// <summary>
        /// Accepts six hex digits with an optional leading '#' and surrounding whitespace, e.g. "
        /// #1a2B3c" gives (26, 43, 60, 255). Anything else returns false with color left at
        /// default.
        /// </summary>
        public static bool TryParseHex(string hexStr, out Color32 color)
        {
            color = default;
            if (string.IsNullOrEmpty(hexStr)) return false;
            
            string clean = hexStr.Trim();
            if (clean.StartsWith("#")) clean = clean.Substring(1);
            
            if (clean.Length != 6) return false;

            // Rejects non-hex characters before parsing, so the byte parses below only see valid
            // digits.
            if (!Regex.IsMatch(clean, @"^[0-9a-fA-F]{6}$"))
                return false;

            try
            {
                byte r = byte.Parse(clean.Substring(0, 2), NumberStyles.HexNumber);
                byte g = byte.Parse(clean.Substring(2, 2), NumberStyles.HexNumber);
                byte b = byte.Parse(clean.Substring(4, 2), NumberStyles.HexNumber);
                color = new Color32(r, g, b, 255);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the hair tag from a player ID. "#hair=H" followed by six hex digits is tried
        /// first, then "#hair=" followed by digits, clamped to the preset range (e.g. "#hair=99"
        /// gives preset 19). Returns null when there is no tag or when the digits overflow int.
        /// </summary>
        public static PlayerHairState? ExtractHairState(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            var matchHex = Regex.Match(id, @"#hair=H([0-9a-fA-F]{6})", RegexOptions.IgnoreCase);
            if (matchHex.Success)
            {
                string hex = matchHex.Groups[1].Value.ToUpper();
                if (TryParseHex(hex, out Color32 col))
                {
                    return new PlayerHairState(-1, hex, col);
                }
            }

            var matchPreset = Regex.Match(id, @"#hair=(\d+)", RegexOptions.IgnoreCase);
            if (matchPreset.Success && int.TryParse(matchPreset.Groups[1].Value, out int index))
            {
                index = Mathf.Clamp(index, 0, HairColors.Length - 1);
                return new PlayerHairState(index, null, GetHairInfo(index).TargetColor);
            }

            return null;
        }

        /// <summary>
        /// Returns the preset index from an ID: -1 when there is no tag, and 0 for a custom colour.
        /// </summary>
        public static int ExtractHair(string id)
        {
            var state = ExtractHairState(id);
            if (state == null) return -1;
            return state.Value.PresetIndex < 0 ? 0 : state.Value.PresetIndex;
        }

        public static string CleanAppearanceTags(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            return AppearanceTagRegex.Replace(id, string.Empty);
        }

        /// <summary>
        /// Strips existing tags first, so repeated calls never stack tags. A preset of 0 or below
        /// writes no tag, which readers decode the same as having no tag at all.
        /// </summary>
        public static string BuildCustomId(string currentId, PlayerHairState hairState)
        {
            string baseId = CleanAppearanceTags(currentId);
            if (hairState.IsCustom)
            {
                return $"{baseId}#hair=H{hairState.CustomHex.ToUpper()}";
            }
            else if (hairState.PresetIndex > 0)
            {
                return $"{baseId}#hair={hairState.PresetIndex}";
            }
            return baseId;
        }

        public static string BuildCustomId(string currentId, int hairIndex)
        {
            return BuildCustomId(currentId, new PlayerHairState(hairIndex, null, GetHairInfo(hairIndex).TargetColor));
        }

        /// <summary>
        /// Resolution order is: cached state, then the tag in the networked ID, then the saved
        /// prefs for the player with input authority, then preset 0. Every result except the
        /// null-player case is cached, so the first answer sticks. A null player returns the local
        /// saved state without caching it.
        /// </summary>
        public static PlayerHairState GetPlayerHairState(PlayerController player)
        {
            if (player == null)
            {
                return GetSavedHairState();
            }
            if (PlayerHairStates.TryGetValue(player.Ref, out var cached))
            {
                return cached;
            }
            var extracted = ExtractHairState(player.PlayerData.ID.ToString());
            if (extracted != null)
            {
                PlayerHairStates[player.Ref] = extracted.Value;
                return extracted.Value;
            }
            if (player.HasInputAuthority)
            {
                PlayerHairState saved = GetSavedHairState();
                PlayerHairStates[player.Ref] = saved;
                return saved;
            }
            PlayerHairState fallback = new PlayerHairState(0, null, HairColors[0].TargetColor);
            PlayerHairStates[player.Ref] = fallback;
            return fallback;
        }

        /// <summary>
        /// Custom colours report as preset 0.
        /// </summary>
        public static int GetPlayerHair(PlayerController player)
        {
            PlayerHairState state = GetPlayerHairState(player);
            return state.PresetIndex < 0 ? 0 : state.PresetIndex;
        }

        /// <summary>
        /// Drops only per-player entries. Cached tinted textures stay, but one no longer listed in
        /// DisplayedTextures becomes eligible for eviction.
        /// </summary>
        public static void InvalidatePlayerCache(PlayerRef playerRef)
        {
            PlayerHairStates.Remove(playerRef);
            OriginalTextures.Remove(playerRef);
            DisplayedTextures.Remove(playerRef);
        }

        public static void ClearAllPlayerCaches()
        {
            PlayerHairStates.Clear();
            OriginalTextures.Clear();
            DisplayedTextures.Clear();
            ClearTextureCache();
        }

        /// <summary>
        /// Destroys every cached texture, whether or not a player still wears it, then empties both
        /// the map and the LRU list.
        /// </summary>
        public static void ClearTextureCache()
        {
            foreach (var kv in TextureCache)
            {
                if (kv.Value != null)
                {
                    UnityEngine.Object.Destroy(kv.Value);
                }
            }
            TextureCache.Clear();
            TextureCacheLru.Clear();
        }

        /// <summary>
        /// Reflection targets are resolved once, on the first call. The flag is set before the
        /// lookup, so a failing lookup is not retried.
        /// </summary>
        private static bool _lycansReflectionInitialized = false;
        private static MethodInfo _getPlayerOutfitIndexMethod = null;
        private static FieldInfo _playerOutfitIndexField = null;

        /// <summary>
        /// Returns the outfit index for a player as held by LycansNewRoles, read through
        /// reflection. It tries the GetPlayerOutfitIndex(PlayerRef) method first, then a static
        /// dictionary field keyed by PlayerRef. Any exception, non-int result or missing entry
        /// falls through to playerIndex.
        /// </summary>
        public static int GetLycansNewRolesOutfitIndex(PlayerRef playerRef, int playerIndex)
        {
            if (!_lycansReflectionInitialized)
            {
                _lycansReflectionInitialized = true;
                try
                {
                    Type customizationType = AccessTools.TypeByName("LycansNewRoles.Patches.PlayerControllerPatch") ?? AccessTools.TypeByName("LycansNewRoles.PlayerControllerPatch");
                    if (customizationType != null)
                    {
                        _getPlayerOutfitIndexMethod = AccessTools.Method(customizationType, "GetPlayerOutfitIndex", new Type[] { typeof(PlayerRef) });
                        _playerOutfitIndexField = AccessTools.Field(customizationType, "playerOutfitIndex") ?? AccessTools.Field(customizationType, "PlayerOutfitIndex");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[AppearanceManager] LycansNewRoles reflection setup note: {ex.Message}");
                }
            }

            if (_getPlayerOutfitIndexMethod != null)
            {
                try
                {
                    object result = _getPlayerOutfitIndexMethod.Invoke(null, new object[] { playerRef });
                    if (result is int outfitIndex) return outfitIndex;
                }
                catch { }
            }

            if (_playerOutfitIndexField != null)
            {
                try
                {
                    var dict = _playerOutfitIndexField.GetValue(null) as System.Collections.IDictionary;
                    if (dict != null && dict.Contains(playerRef))
                    {
                        return (int)dict[playerRef];
                    }
                }
                catch { }
            }

            return playerIndex;
        }

        /// <summary>
        /// Each player's renderer texture as first seen. It is used as the base when ColorManager
        /// gives no texture for the outfit, so later calls tint the untinted original rather than
        /// an already tinted texture.
        /// </summary>
        private static readonly Dictionary<PlayerRef, Texture> OriginalTextures = new Dictionary<PlayerRef, Texture>();

        /// <summary>
        /// Skips wolves and players without a villager renderer. The tinted result goes on the
        /// material and into DisplayedTextures, which protects it from cache eviction. With
        /// updateCache false, the colour is applied without changing the player's stored state.
        /// </summary>
        public static void ApplyAppearanceToPlayer(PlayerController player, PlayerHairState? overrideState = null, int overrideOutfitIndex = -1, bool updateCache = true)
        {
            if (player == null) return;
            if (player.IsWolf) return;

            try
            {
                // The renderer is a non-public field read by name, and two spellings are tried.
                var meshRenderer = Traverse.Create(player).Field<SkinnedMeshRenderer>("villagerMeshRenderer").Value ?? Traverse.Create(player).Field<SkinnedMeshRenderer>("_villagerMeshRenderer").Value;

                if (meshRenderer == null || meshRenderer.material == null)
                {
                    return;
                }

                PlayerHairState state = overrideState ?? GetPlayerHairState(player);
                // A negative overrideOutfitIndex means the outfit is looked up through
                // LycansNewRoles, falling back to the player's index.
                int activeOutfitIndex = overrideOutfitIndex >= 0 ? overrideOutfitIndex : GetLycansNewRolesOutfitIndex(player.Ref, player.Index);

                Texture baseTexture = null;
                try
                {
                    baseTexture = ColorManager.GetTexture(activeOutfitIndex);
                }
                catch { }

                if (baseTexture == null)
                {
                    if (!OriginalTextures.TryGetValue(player.Ref, out baseTexture) || baseTexture == null)
                    {
                        baseTexture = meshRenderer.material.mainTexture;
                        if (baseTexture != null)
                        {
                            OriginalTextures[player.Ref] = baseTexture;
                        }
                    }
                }

                if (baseTexture == null) return;

                Texture tintedTexture = GetTintedTexture(baseTexture, activeOutfitIndex, state);
                // If tinting returns null, the material is left as it was and DisplayedTextures is
                // not updated.
                if (tintedTexture != null)
                {
                    meshRenderer.material.mainTexture = tintedTexture;
                    DisplayedTextures[player.Ref] = tintedTexture;
                }

                if (updateCache)
                {
                    PlayerHairStates[player.Ref] = state;
                }

                string hairDesc = state.IsCustom ? $"hex #{state.CustomHex}" : $"color #{state.PresetIndex}";
                Plugin.Logger.LogInfo($"[ApplyAppearance] Applied hair {hairDesc} to {player.Ref} (outfit {activeOutfitIndex})");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error applying appearance to {player.Ref}: {ex}");
            }
        }

        public static void ApplyAppearanceToPlayer(PlayerController player, int hairIndex, int overrideOutfitIndex = -1, bool updateCache = true)
        {
            PlayerHairState state = new PlayerHairState(hairIndex, null, GetHairInfo(hairIndex).TargetColor);
            ApplyAppearanceToPlayer(player, state, overrideOutfitIndex, updateCache);
        }

        /// <summary>
        /// Looked up once when the class is initialized. It may be null, in which case
        /// SyncAppearanceOverNetwork falls back to Traverse.
        /// </summary>
        private static readonly System.Reflection.MethodInfo RpcDefinePlayerDataMethod = AccessTools.Method(typeof(PlayerController), "Rpc_DefinePlayerData", new Type[] { typeof(NetworkPlayerData) });

        /// <summary>
        /// For preset 0 the base texture itself is returned, with no copy and no cache entry.
        /// Otherwise it returns the cached texture for this outfit and hair, or builds one: a
        /// readable copy of the base, tinted in one rectangle and then cached. Returned textures
        /// belong to the cache and can be destroyed by eviction or ClearTextureCache.
        /// </summary>
        public static Texture GetTintedTexture(Texture baseTexture, int outfitIndex, PlayerHairState hairState)
        {
            if (baseTexture == null) return null;

            if (!hairState.IsCustom && hairState.PresetIndex <= 0)
            {
                return baseTexture;
            }

            string cacheKey = hairState.IsCustom
                ? $"{outfitIndex}_hex_{hairState.CustomHex.ToUpper()}"
                : $"{outfitIndex}_h{hairState.PresetIndex}";

            // A hit moves the key to the end of the LRU list, marking it as most recently used.
            if (TextureCache.TryGetValue(cacheKey, out var cachedTex) && cachedTex != null)
            {
                TextureCacheLru.Remove(cacheKey);
                TextureCacheLru.AddLast(cacheKey);
                return cachedTex;
            }

            var readableBase = MakeReadable(baseTexture);
            // If no readable copy can be made, the untinted base is returned and nothing is
            // cached.
            if (readableBase == null) return baseTexture;

            Color32[] pixels = readableBase.GetPixels32();
            // The untouched copy is read for every test, so tinting decisions depend only on the
            // original pixels, never on ones already recoloured.
            Color32[] basePixels = (Color32[])pixels.Clone();
            int width = readableBase.width;
            int height = readableBase.height;

            // Region coordinates are given in a 2048-pixel reference space and scaled to the real
            // size. For example, width and height 1024 give a scale of 0.5, an x range of 0 to 362
            // and a y range of 248 to 680.
            float scaleX = width / 2048f;
            float scaleY = height / 2048f;

            Color32 targetHairColor = hairState.Color;
            byte hr = targetHairColor.r;
            byte hg = targetHairColor.g;
            byte hb = targetHairColor.b;

            // Touffe derrière de la tête
            ApplyHairTintRegion(
                pixels,
                basePixels,
                width,
                (int)(0 * scaleX),
                (int)(725 * scaleX),
                (int)(497 * scaleY),
                (int)(1360 * scaleY),
                hr, hg, hb);

            readableBase.SetPixels32(pixels);
            // Uploads the edited pixels to the GPU; without this the recolour would not appear on
            // screen.
            readableBase.Apply(false, false);
            readableBase.name = "Tinted_" + cacheKey;

            // Evicts the oldest entries that no player still wears and destroys their textures
            // before adding a new one, keeping at most MaxCachedTextures beside those still worn.
            var node = TextureCacheLru.First;
            while (TextureCache.Count >= MaxCachedTextures && node != null)
            {
                var oldest = node.Value;
                // The node is advanced before the current key may be removed, so the walk stays
                // valid after a removal.
                node = node.Next;
                if (TextureCache.TryGetValue(oldest, out var old) && DisplayedTextures.ContainsValue(old)) continue;
                TextureCacheLru.Remove(oldest);
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }
                TextureCache.Remove(oldest);
            }

            TextureCache[cacheKey] = readableBase;
            TextureCacheLru.AddLast(cacheKey);

            return readableBase;
        }

        public static Texture GetTintedTexture(Texture baseTexture, int outfitIndex, int hairIndex)
        {
            return GetTintedTexture(baseTexture, outfitIndex, new PlayerHairState(hairIndex, null, GetHairInfo(hairIndex).TargetColor));
        }

        /// <summary>
        /// Clamps the rectangle to the texture; the row count is pixels.Length / width. Inside it,
        /// bright near-grey pixels and bright warm pixels are left alone. Pixels within the brown
        /// ranges are replaced by the target colour scaled by their luminance divided by 75.
        /// </summary>
        private static void ApplyHairTintRegion(Color32[] pixels, Color32[] basePixels, int width, int minX, int maxX, int minY, int maxY, byte tr, byte tg, byte tb)
        {
            minX = Mathf.Clamp(minX, 0, width - 1);
            maxX = Mathf.Clamp(maxX, 0, width - 1);
            minY = Mathf.Clamp(minY, 0, pixels.Length / width - 1);
            maxY = Mathf.Clamp(maxY, 0, pixels.Length / width - 1);

            for (int y = minY; y <= maxY; y++)
            {
                int rowIndex = y * width;
                for (int x = minX; x <= maxX; x++)
                {
                    int idx = rowIndex + x;
                    Color32 pix = basePixels[idx];

                    if (Math.Abs(pix.r - pix.g) < 5 && Math.Abs(pix.g - pix.b) < 5 && pix.r > 160)
                    {
                        continue;
                    }

                    if (pix.r > 190 && pix.g > 130)
                    {
                        continue;
                    }

                    if (pix.r >= 20 && pix.r <= 155 && pix.g >= 15 && pix.g <= 125 && pix.b >= 10 && pix.b <= 85)
                    {
                        // Example: base (90, 68, 40) has a luminance of about 71.4, so value is
                        // about 0.95 and target (45, 95, 225) becomes (42, 90, 214). Brighter
                        // pixels can exceed the target, hence the clamp.
                        float value = (0.299f * pix.r + 0.587f * pix.g + 0.114f * pix.b) / 75f;
                        Color32 dest = pixels[idx];
                        dest.r = (byte)Mathf.Clamp((int)(tr * value), 0, 255);
                        dest.g = (byte)Mathf.Clamp((int)(tg * value), 0, 255);
                        dest.b = (byte)Mathf.Clamp((int)(tb * value), 0, 255);
                        pixels[idx] = dest;
                    }
                }
            }
        }

        /// <summary>
        /// Copies any texture, readable or not, into a new RGBA32 Texture2D without mipmaps. It
        /// blits the source to a temporary render texture and reads the pixels back. The previous
        /// active render texture is restored and the temporary one released; the caller owns the
        /// returned texture.
        /// </summary>
        internal static Texture2D MakeReadable(Texture source)
        {
            if (source == null) return null;

            RenderTexture temp = RenderTexture.GetTemporary(
                source.width, source.height, 0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);

            Graphics.Blit(source, temp);

            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = temp;

            Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, temp.width, temp.height), 0, 0);
            readable.Apply(false, false);

            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(temp);

            return readable;
        }

        /// <summary>
        /// Rebuilds the networked ID with the new hair tag, keeps the username, and sends both
        /// through the player's Rpc_DefinePlayerData so other clients can read the tag with
        /// ExtractHairState. Errors are logged, not thrown.
        /// </summary>
        public static void SyncAppearanceOverNetwork(PlayerController player, PlayerHairState hairState)
        {
            if (player == null) return;
            try
            {
                string newId = BuildCustomId(player.PlayerData.ID.ToString(), hairState);
                string username = player.PlayerData.Username.ToString();

                var newData = new NetworkPlayerData(newId, username);

                if (RpcDefinePlayerDataMethod != null)
                {
                    RpcDefinePlayerDataMethod.Invoke(player, new object[] { newData });
                }
                else
                {
                    Traverse.Create(player).Method("Rpc_DefinePlayerData", newData).GetValue();
                }

                Plugin.Logger.LogInfo($"[Network Sync] Appearance synchronized: (ID: {newId})");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error syncing appearance over network: {ex}");
            }
        }

        public static void SyncAppearanceOverNetwork(PlayerController player, int hair)
        {
            SyncAppearanceOverNetwork(player, new PlayerHairState(hair, null, GetHairInfo(hair).TargetColor));
        }

        /// <summary>
        /// Saves the hex first, so GetSavedHairState returns it later, then applies it locally,
        /// syncs it and refreshes the HUD. Without a local player it returns at once and nothing is
        /// saved.
        /// </summary>
        public static void SetCustomHair(string hex, Color32 color)
        {
            PlayerController localPlayer = PlayerController.Local;
            if (localPlayer == null) return;

            string cleanHex = hex.ToUpper();
            SetSavedHairHex(cleanHex);
            PlayerHairState state = new PlayerHairState(-1, cleanHex, color);

            ApplyAppearanceToPlayer(localPlayer, state, -1, true);
            SyncAppearanceOverNetwork(localPlayer, state);
            CustomizerHUD.ClearError();
            CustomizerHUD.Refresh();
            Plugin.Logger.LogInfo($"[SetCustomHair] Set custom hair color to #{cleanHex}");
        }

        /// <summary>
        /// Accepts only "#RRGGBB" after trimming, exactly seven characters; each failure shows a
        /// short HUD error and returns false. A valid colour returns true even when the current
        /// element is not Hair, in which case nothing is applied.
        /// </summary>
        public static bool ApplyClipboardHex()
        {
            try
            {
                string clipboardText = UnityEngine.GUIUtility.systemCopyBuffer;
                if (string.IsNullOrEmpty(clipboardText))
                {
                    Plugin.Logger.LogWarning("[ApplyClipboardHex] Clipboard is empty.");
                    CustomizerHUD.ShowError("Presse-papier vide");
                    return false;
                }

                clipboardText = clipboardText.Trim();
                if (clipboardText.Length != 7 || clipboardText[0] != '#')
                {
                    Plugin.Logger.LogWarning("[ApplyClipboardHex] Invalid clipboard format. Expected #RRGGBB (7 characters).");
                    CustomizerHUD.ShowError("Format invalide");
                    return false;
                }

                string hex = clipboardText.Substring(1);
                if (!TryParseHex(hex, out Color32 col))
                {
                    Plugin.Logger.LogWarning("[ApplyClipboardHex] Invalid hex characters in clipboard.");
                    CustomizerHUD.ShowError("Hex invalide");
                    return false;
                }

                if (CurrentElement == CustomizerElement.Hair)
                {
                    SetCustomHair(hex.ToUpper(), col);
                }

                CustomizerHUD.ClearError();
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged here, not its message or stack.
                Plugin.Logger.LogError("[ApplyClipboardHex] Error applying clipboard hex: " + ex.GetType().Name);
                CustomizerHUD.ShowError("Erreur");
                return false;
            }
        }

        public static bool HasCustomHair(PlayerController player)
        {
            return GetPlayerHairState(player).IsCustom;
        }

        /// <summary>
        /// Saves preset 0, applies and syncs it for the local player, then reapplies every player's
        /// stored state.
        /// </summary>
        public static void ResetAppearance()
        {
            SetSavedHair(0);
            SetSavedHairHex(string.Empty);

            PlayerController localPlayer = PlayerController.Local;
            if (localPlayer != null)
            {
                PlayerHairState defaultState = new PlayerHairState(0, null, HairColors[0].TargetColor);
                ApplyAppearanceToPlayer(localPlayer, defaultState, -1, true);
                SyncAppearanceOverNetwork(localPlayer, defaultState);
            }

            RefreshAllPlayersAppearance();
            CustomizerHUD.ClearError();
            CustomizerHUD.Refresh();
            Plugin.Logger.LogInfo("Character appearance reset to defaults.");
        }

        /// <summary>
        /// Steps through presets with wrap-around. With 20 presets, index 0 and delta -1 gives -1 %
        /// 20 = -1, which becomes 19. This is blocked while the local player has a custom colour
        /// until ResetAppearance clears it. The step starts from the saved index, not from the
        /// displayed state.
        /// </summary>
        public static void ChangeHair(int delta)
        {
            PlayerController localPlayer = PlayerController.Local;
            if (localPlayer == null) return;

            if (HasCustomHair(localPlayer))
            {
                return;
            }

            int count = HairColors.Length;
            int currentHair = GetSavedHair();
            int nextHair = (currentHair + delta) % count;
            if (nextHair < 0) nextHair += count;

            SetSavedHair(nextHair);

            PlayerHairState state = new PlayerHairState(nextHair, null, GetHairInfo(nextHair).TargetColor);
            ApplyAppearanceToPlayer(localPlayer, state, -1, true);
            SyncAppearanceOverNetwork(localPlayer, state);

            CustomizerHUD.ClearError();
            CustomizerHUD.Refresh();
        }

        /// <summary>
        /// Reapplies each non-wolf player's stored state, using the default outfit lookup for each.
        /// </summary>
        public static void RefreshAllPlayersAppearance()
        {
            try
            {
                PlayerController[] allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerController>();
                if (allPlayers == null) return;

                foreach (PlayerController p in allPlayers)
                {
                    if (p == null) continue;
                    if (p.IsWolf) continue;
                    
                    ApplyAppearanceToPlayer(p, null, -1, true);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error refreshing all players appearance: {ex}");
            }
        }
    }
}
