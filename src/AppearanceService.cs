using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ReLoupKing
{
    /// <summary>
    /// Owns the local appearance and the three writes that make it visible:
    /// paint the mesh, publish the id, and remember it across restarts.
    ///
    /// Writes are debounced here; <see cref="FlushPending"/> runs them once
    /// input has settled.
    /// </summary>
    public static class AppearanceService
    {
        private const float ApplyDelay = 0.1f;
        private const float SyncDelay = 0.4f;

        // Unset until first read, then loaded from the saved appearance.
        private static Appearance? _local;
        private static bool _longIdWarned;

        /// <summary>
        /// Loads once on first use; later reads return the in-memory value even if the save
        /// changes.
        /// </summary>
        public static Appearance Local => _local ?? (_local = SavedAppearance.Load()).Value;

        /// <summary>
        /// The viewer's own local state is authoritative; another player's comes
        /// from their id.
        /// </summary>
        public static Appearance Resolve(PlayerController player)
        {
            // Own changes are applied before they are broadcast, so the id would still show the
            // old look.
            if (player.HasInputAuthority)
            {
                return Local;
            }
            return AppearanceCodec.Decode(player.PlayerData.ID.ToString()) ?? Appearance.Default;
        }

        private static readonly FieldInfo VillagerRendererField =
            AccessTools.Field(typeof(PlayerController), "villagerMeshRenderer");

        private static readonly MethodInfo RpcDefinePlayerData =
            AccessTools.Method(typeof(PlayerController), "Rpc_DefinePlayerData", new[] { typeof(NetworkPlayerData) });

        private static float _applyAt = -1f;
        private static float _syncAt = -1f;

        /// <summary>Slot the keyboard is acting on.</summary>
        public static Slot ActiveSlot { get; private set; } = Slot.Hair;

        /// <summary>True while the player is a wolf or shows the wolf mesh.</summary>
        public static bool ShowsWolfModel(PlayerController player)
            => player.IsWolf || player.IsWolfMeshEnabled();

        public static SkinnedMeshRenderer GetVillagerRenderer(PlayerController player)
            => player == null
                ? null
                : VillagerRendererField?.GetValue(player) as SkinnedMeshRenderer;

        /// <param name="appearance">
        /// Local edits have not been broadcast yet when this runs. Other players
        /// are resolved from the id the game network layer already delivered.
        /// </param>
        /// <remarks>
        /// The outfit is drawn from the part's factory texture rather than
        /// whatever the material holds, so a previous tint is never tinted again.
        /// </remarks>
        public static void Apply(PlayerController player, Appearance? appearance = null, int outfitIndex = -1)
        {
            if (player == null || ShowsWolfModel(player))
            {
                return;
            }

            try
            {
                SkinnedMeshRenderer renderer = GetVillagerRenderer(player);
                if (renderer == null)
                {
                    return;
                }

                // renderer.material gives a per-renderer instance, so tinting one villager does
                // not repaint the others.
                Material material = renderer.material;
                if (material == null)
                {
                    return;
                }

                // With the new roles the renderer may show another player's
                // identity; resolve to whose model it is and whose id it holds.
                PlayerController shown = appearance == null
                    ? ReLoupKing.Compat.LycansNewRolesCompat.ShownIdentity(player)
                    : player;

                Appearance chosen = appearance ?? Resolve(shown);

                // Role drafting applies new ColorManager indices after the spawn fires,
                // so a dye can no longer be pinned to the last pre-spawn value.
                if (outfitIndex < 0)
                {
                    outfitIndex = ReLoupKing.Compat.LycansNewRolesCompat.GetOutfitIndex(shown);
                }

                // When no outfit texture is found, the base behind the current texture is used so
                // an existing tint is not tinted again.
                Texture baseTexture = GetOutfitTexture(outfitIndex) ?? TextureTinter.BaseOf(material.mainTexture);
                Texture tinted = TextureTinter.Get(renderer, baseTexture, chosen);
                // Skips the assignment and log when the texture is unchanged, so repeated applies
                // stay quiet.
                if (tinted != null && material.mainTexture != tinted)
                {
                    material.mainTexture = tinted;
                    Plugin.Logger.LogInfo($"[Appearance] {player.Ref} (outfit {outfitIndex}): {chosen}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error applying appearance to {player.Ref}: {ex}");
            }
        }

        /// <summary>
        /// Applies the clothing and dye of an explicit outfit to one renderer.
        /// </summary>
        public static void ApplyTexture(SkinnedMeshRenderer renderer, Appearance a, int outfitIndex)
        {
            Material material = renderer.material;
            Texture tinted = TextureTinter.Get(renderer, GetOutfitTexture(outfitIndex), a);
            if (material != null && tinted != null)
            {
                material.mainTexture = tinted;
            }
        }

        public static void ApplyAll()
        {
            foreach (var player in UnityEngine.Object.FindObjectsOfType<PlayerController>())
            {
                Apply(player);
            }
        }

        private static Texture GetOutfitTexture(int outfitIndex)
        {
            try
            {
                return ColorManager.GetTexture(outfitIndex);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void NextSlot()
        {
            // Cycles through every slot, option slots included, wrapping from the last back to the
            // first.
            ActiveSlot = Catalog.Slots[((int)ActiveSlot + 1) % Catalog.Slots.Length];
            CustomizerHUD.Refresh();
        }

        public static void Cycle(int delta)
        {
            var slot = ActiveSlot;
            var a = Local;
            if (Catalog.IsColor(slot))
            {
                var current = a.GetColor(slot);
                // A custom color has no palette position, so stepping is ignored until a preset is
                // chosen again.
                if (current.IsCustom) return;
                var next = Catalog.Wrap(current.Preset, delta, Catalog.Count(slot));
                SetLocal(a.WithColor(slot, ColorChoice.FromPreset(slot, next)));
            }
            else
            {
                var next = Catalog.Wrap(a.GetOption(slot), delta, Catalog.Count(slot));
                SetLocal(a.WithOption(slot, next));
            }
        }

        /// <summary>
        /// Applies a hex color from the clipboard on the active slot.
        /// </summary>
        public static void PasteHex()
        {
            if (!Catalog.IsColor(ActiveSlot))
            {
                CustomizerHUD.ShowError("Non applicable");
                return;
            }

            // The clipboard may hold anything; it is trimmed and then only accepted if it parses
            // as hex.
            string clip = GUIUtility.systemCopyBuffer?.Trim();
            if (string.IsNullOrEmpty(clip))
            {
                CustomizerHUD.ShowError("Presse-papier vide");
                return;
            }

            if (!Rgb.TryParseHex(clip, out Rgb rgb))
            {
                CustomizerHUD.ShowError("Hex invalide");
                return;
            }

            SetLocal(Local.WithColor(ActiveSlot, ColorChoice.FromCustom(rgb)));
        }

        public static void Reset()
        {
            SetLocal(Appearance.Default);
        }

        public static void SetLocal(Appearance a)
        {
            _local = a;
            // Both deadlines restart on each change, so rapid key presses paint once after 0.1 s
            // and save and broadcast once after 0.4 s of quiet.
            _applyAt = Time.unscaledTime + ApplyDelay;
            _syncAt = Time.unscaledTime + SyncDelay;

            CustomizerHUD.ClearError();
            CustomizerHUD.Refresh();
        }

        /// <summary>
        /// Called once per frame. Runs the debounced writes.
        /// </summary>
        public static void FlushPending()
        {
            // -1 marks no pending write; timestamps are unscaled time so pausing the game does not
            // stall them.
            if (_applyAt < 0f && _syncAt < 0f) return;

            float now = Time.unscaledTime;
            var local = PlayerController.Local;

            if (_applyAt >= 0f && now >= _applyAt)
            {
                // Cleared before Apply so a throw or a missing local player does not retrigger
                // every frame; the change is then only painted by a later apply.
                _applyAt = -1f;
                if (local != null) Apply(local);
            }

            if (_syncAt >= 0f && now >= _syncAt)
            {
                _syncAt = -1f;
                // Saving happens even with no local player, so edits made outside a match still
                // persist.
                SavedAppearance.Save(Local);
                if (local != null) Broadcast(local);
            }
        }

        /// <summary>
        /// Saves a pending change right away instead of waiting for the debounce.
        /// </summary>
        public static void SaveNow()
        {
            // Only the save is brought forward; the pending broadcast is dropped with it.
            if (_syncAt < 0f) return;
            _syncAt = -1f;
            SavedAppearance.Save(Local);
        }

        private static void Broadcast(PlayerController local)
        {
            try
            {
                var current = local.PlayerData;
                // The ID passes through unchanged here, so the appearance tag must be added where
                // the game reads the ID, with TagLocalId.
                var resynced = new NetworkPlayerData(current.ID.ToString(), current.Username.ToString());

                RpcDefinePlayerData.Invoke(local, new object[] { resynced });
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error broadcasting appearance: {ex}");
            }
        }

        /// <summary>
        /// Returns the local player's ID with the current appearance encoded.
        /// Falls back to the untagged ID if the payload would not fit.
        /// </summary>
        public static string TagLocalId(string id)
        {
            string tagged = AppearanceCodec.Encode(id, Local);

            if (tagged.Length > AppearanceCodec.MaxIdLength)
            {
                if (!_longIdWarned)
                {
                    _longIdWarned = true;
                    Plugin.Logger.LogWarning(
                        $"Player ID too long to carry the appearance ({tagged.Length} > {AppearanceCodec.MaxIdLength}); other players will see the default look.");
                }
                // Returns the id with every tag stripped, so an over-long id is never sent
                // carrying a stale look.
                return AppearanceCodec.StripTags(id);
            }

            return tagged;
        }
    }
}
