/*
 * Hooks the LycansNewRoles mod through reflection and Harmony postfixes, so that our recolour from
 * AppearanceService is applied again each time that mod repaints a villager skin, an illusion or a
 * player becoming visible. TryHook looks up the mod's registry and PlayerCustom types and caches
 * the GetPlayer method and the ColorIndex property. It then patches each target separately through
 * Patch, so a missing method skips only that one hook. GetOutfitIndex and ShownIdentity use the
 * cached members and return plain-player fallbacks when the mod's data is absent or a reflective
 * call throws. The customization Show and Hide postfixes keep CustomizerHUD open for as long as
 * that mod's colour editor is open.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using UnityEngine;

namespace ReLoupKing.Compat
{
    /// <summary>
    /// LycansNewRoles routes villager skin colour and Magician illusion skins through its own code.
    /// We hook its PlayerCustom colour path so favourite hues compose with such skins.
    /// </summary>
    public static class LycansNewRolesCompat
    {
        public const string Guid = "LycansNewRoles";

        /// <summary>
        /// Set by TryHook. It stays null if TryHook returns early, and then GetPlayerCustom returns
        /// null for every player, which puts every lookup on its fallback path.
        /// </summary>
        private static MethodInfo _getPlayerCustom;
        /// <summary>
        /// When this is null, GetOutfitIndex skips the mod's colour and goes straight to the
        /// saved-preference and Index fallbacks.
        /// </summary>
        private static PropertyInfo _colorIndex;

        public static void TryHook(Harmony harmony)
        {
            try
            {
                Type registryType = AccessTools.TypeByName("LycansNewRoles.PlayerCustomRegistry");
                Type customType = AccessTools.TypeByName("LycansNewRoles.PlayerCustom");
                // If either type is missing, no hook is installed and both cached members stay
                // null.
                if (registryType == null || customType == null)
                {
                    return;
                }

                // GetPlayer is invoked as a static method (null target) in GetPlayerCustom, with a
                // single PlayerRef argument.
                _getPlayerCustom = AccessTools.Method(registryType, "GetPlayer", new[] { typeof(PlayerRef) });
                _colorIndex = AccessTools.Property(customType, "ColorIndex");

                // Each Patch call catches and logs its own failure, so one renamed method in the
                // other mod does not stop the later hooks. A null args array matches the method by
                // name alone.
                Patch(harmony, "LycansNewRoles.LycansUtility", "UpdateVillagerSkinColor", null,
                    nameof(UpdateVillagerSkinColor_Postfix));
                Patch(harmony, "LycansNewRoles.PlayerCustom", "UpdateIllusion", new[] { typeof(bool) },
                    nameof(UpdateIllusion_Postfix));
                Patch(harmony, "LycansNewRoles.PlayerCustom", "UpdateVisible", new[] { typeof(bool) },
                    nameof(UpdateVisible_Postfix));
                Patch(harmony, "LycansNewRoles.MagicianIllusion", "TargetRefChanged", null,
                    nameof(TargetRefChanged_Postfix));
                Patch(harmony, "LycansNewRoles.UICustomizationComponent", "Show", null,
                    nameof(CustomizationShow_Postfix));
                Patch(harmony, "LycansNewRoles.UICustomizationComponent", "Hide", null,
                    nameof(CustomizationHide_Postfix));
            }
            catch (Exception ex)
            {
                // This only catches failures from type or member resolution above, because Patch
                // handles its own errors.
                Plugin.Logger.LogWarning($"LycansNewRoles integration disabled: {ex.Message}");
            }
        }

        private static void Patch(Harmony harmony, string typeName, string method, Type[] args, string postfix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(AccessTools.TypeByName(typeName), method, args);
                if (original == null)
                {
                    Plugin.Logger.LogWarning($"LycansNewRoles: {typeName}.{method} not found, hook skipped");
                    return;
                }
                // The postfix is resolved by name on this class, which is why the callers pass
                // nameof of a private static method here.
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(LycansNewRolesCompat), postfix));
                Plugin.Logger.LogInfo($"LycansNewRoles: hooked {typeName}.{method}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"LycansNewRoles: hooking {typeName}.{method} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the colour index in a fixed order: first the mod's ColorIndex when it is a
        /// non-negative int, then the saved FavoriteColor for the player with input authority, and
        /// otherwise player.Index. For example, ColorIndex of -1 with FavoriteColor set to 3 gives
        /// 3 for the local player, while a remote player with Index 5 gets 5.
        /// </summary>
        public static int GetOutfitIndex(PlayerController player)
        {
            object registryEntry = GetPlayerCustom(player.Ref);
            if (registryEntry != null && _colorIndex != null)
            {
                try
                {
                    object index = _colorIndex.GetValue(registryEntry);
                    // A negative or non-int value falls through to the fallbacks, as does any
                    // exception swallowed below.
                    if (index is int value && value >= 0)
                    {
                        return value;
                    }
                }
                catch (Exception)
                {
                }
            }
            // FavoriteColor is only consulted for the player this client controls.
            if (player.HasInputAuthority && PlayerPrefs.HasKey("FavoriteColor"))
            {
                return PlayerPrefs.GetInt("FavoriteColor", player.Index);
            }
            return player.Index;
        }

        /// <summary>
        /// Returns null when GetPlayer was not resolved or when invoking it throws, so callers
        /// treat both cases as "no entry from the other mod".
        /// </summary>
        private static object GetPlayerCustom(PlayerRef playerRef)
        {
            if (_getPlayerCustom == null)
            {
                return null;
            }
            try
            {
                return _getPlayerCustom.Invoke(null, new object[] { playerRef });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static PlayerController ControllerOf(object playerCustom)
        {
            if (playerCustom == null)
            {
                return null;
            }
            // Callers wrap this in their own try blocks.
            return Traverse.Create(playerCustom).Property<PlayerController>("PlayerController").Value;
        }

        // LycansNewRoles repaints the villager skin with its own colour; re-applying on top runs after its pass.
        private static void UpdateVillagerSkinColor_Postfix(SkinnedMeshRenderer villagerMeshRenderer, int skinIndex,
            int playerColorIndex, object playerCustom)
        {
            try
            {
                // Only skin 0 is recoloured; other skins keep the colour the mod painted.
                if (skinIndex != 0)
                {
                    return;
                }
                // Prefers the controller stored on the PlayerCustom argument, and otherwise climbs
                // from the renderer to its parent PlayerController.
                PlayerController player = ControllerOf(playerCustom)
                    ?? (villagerMeshRenderer != null ? villagerMeshRenderer.GetComponentInParent<PlayerController>() : null);
                if (player != null)
                {
                    // Passes the mod's own playerColorIndex, so the recolour is built on the index
                    // that the mod just painted with.
                    AppearanceService.Apply(player, null, playerColorIndex);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in UpdateVillagerSkinColor postfix: {ex}");
            }
        }

        // An illusion makes LNR repaint the player's skin; re-pin its appearance unless it shows the wolf model.
        private static void UpdateIllusion_Postfix(object __instance)
        {
            try
            {
                PlayerController player = ControllerOf(__instance);
                if (player == null || AppearanceService.ShowsWolfModel(player))
                {
                    return;
                }
                AppearanceService.Apply(player);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in UpdateIllusion postfix: {ex}");
            }
        }

        /// <summary>Whose appearance is shown for this player on screen: its LNR illusion target while one is active.</summary>
        public static PlayerController ShownIdentity(PlayerController player)
        {
            // Without an entry from the mod, the player is shown as itself.
            object registryEntry = GetPlayerCustom(player.Ref);
            if (registryEntry == null)
            {
                return player;
            }
            try
            {
                PlayerRef illusionTarget = Traverse.Create(registryEntry).Property<PlayerRef>("IllusionTarget").Value;
                // If reading IllusionTarget throws, the catch below falls back to the player
                // itself.
                return VisibleIdentity(player, illusionTarget);
            }
            catch (Exception)
            {
                return player;
            }
        }

        /// <summary>
        /// The checks run in order. With no local point-of-view player, the illusion target is used
        /// if one is set and registered, and otherwise the player. A confused viewer sees the
        /// viewer's own identity on everyone. A viewer with night vision, or a player with no
        /// illusion, shows the player itself. Otherwise the illusion target is shown, falling back
        /// to the player when the registry does not know the target.
        /// </summary>
        private static PlayerController VisibleIdentity(PlayerController player, PlayerRef illusionTarget)
        {
            PlayerController pov = PlayerController.Local != null && PlayerController.Local.LocalCameraHandler != null
                ? PlayerController.Local.LocalCameraHandler.PovPlayer : null;
            if (pov == null)
            {
                return illusionTarget != PlayerRef.None ? (PlayerRegistry.GetPlayer(illusionTarget) ?? player) : player;
            }
            object povEntry = GetPlayerCustom(pov.Ref);
            // The NetworkBool is cast to bool for the test.
            if (povEntry != null && (bool)Traverse.Create(povEntry).Property<NetworkBool>("Confused").Value)
            {
                return pov;
            }
            if (illusionTarget == PlayerRef.None || pov.PlayerEffectManager.NightVision)
            {
                return player;
            }
            return PlayerRegistry.GetPlayer(illusionTarget) ?? player;
        }

        // When LNR makes a player visible again, re-pin its appearance as after an illusion update.
        private static void UpdateVisible_Postfix(object __instance, bool visible)
        {
            try
            {
                if (ControllerOf(__instance) == null)
                {
                    return;
                }
                // Only becoming visible triggers a re-apply; hiding does nothing here.
                if (visible)
                {
                    UpdateIllusion_Postfix(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in UpdateVisible postfix: {ex}");
            }
        }

        // MagicianIllusion.TargetRefChanged repaints the illusion model from its target; re-apply the target's
        // appearance on that model right after.
        private static void TargetRefChanged_Postfix(object changed)
        {
            try
            {
                // Reads the Behaviour property of the change argument; a null value ends the
                // postfix without doing anything.
                object behaviour = Traverse.Create(changed).Property("Behaviour").GetValue();
                if (behaviour == null)
                {
                    return;
                }
                Traverse behaviourTraverse = Traverse.Create(behaviour);
                PlayerController target = PlayerRegistry.GetPlayer(behaviourTraverse.Property<PlayerRef>("TargetRef").Value);
                // Reads the illusion's private villager renderer, which is the mesh the mod
                // repainted.
                SkinnedMeshRenderer renderer =
                    behaviourTraverse.Field<SkinnedMeshRenderer>("_villagerMeshRenderer").Value;
                if (target == null || renderer == null)
                {
                    return;
                }
                // Paints the target's resolved appearance and outfit index straight onto the
                // illusion renderer, because that renderer does not belong to the target's own
                // PlayerController.
                AppearanceService.ApplyTexture(renderer, AppearanceService.Resolve(target), GetOutfitIndex(target));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in MagicianIllusion.TargetRefChanged postfix: {ex}");
            }
        }

        /// <summary>Shows our panel while LNR's own colour editor is open.</summary>
        private static void CustomizationShow_Postfix()
        {
            CustomizerHUD.SetVisible(true, null);
        }

        private static void CustomizationHide_Postfix()
        {
            // Closing the mod's editor hides our panel as well.
            CustomizerHUD.SetVisible(false, null);
        }
    }
}
