/*
 * Patches PlayerController so the recolour follows the player's lifecycle. Before the player-data
 * RPC it tags the local player's ID, and it re-applies the appearance when player data changes or
 * a non-wolf model is rebuilt. On despawn it hands the villager renderer to TextureTinter.Release.
 * In Update, only for the input-authority player, it flushes pending appearance work every frame.
 * When the game is in the Lobby, no settings menu is open and the mirror is open, it also ticks
 * the customizer HUD, reads the J/K/L keys and the scroll wheel, and re-applies the local
 * appearance at most every 0.25 s.
 */
using System;
using Fusion;
using HarmonyLib;
using ReLoupKing.Compat;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReLoupKing.Patches
{
    [HarmonyPatch(typeof(PlayerController))]
    public static class PlayerControllerPatch
    {
        private const float EnforceInterval = 0.25f;
        /// <summary>
        /// This timestamp is shared across instances, but only the input-authority instance gets
        /// past the early returns to use it.
        /// </summary>
        private static float _nextEnforce;

        [HarmonyPatch("Rpc_DefinePlayerData")]
        [HarmonyPrefix]
        public static void Rpc_DefinePlayerData_Prefix(PlayerController __instance, ref NetworkPlayerData networkPlayerData)
        {
            try
            {
                // Only this client's own player data is tagged.
                if (!__instance.HasInputAuthority)
                {
                    return;
                }
                string id = networkPlayerData.ID.ToString();
                string tagged = AppearanceService.TagLocalId(id);
                // The argument is replaced only when tagging changed the ID, and the username is
                // copied across unchanged. Because it is passed by ref, the original RPC sends the
                // replaced data.
                if (tagged != id)
                {
                    networkPlayerData = new NetworkPlayerData(tagged, networkPlayerData.Username.ToString());
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in Rpc_DefinePlayerData prefix: {ex}");
            }
        }

        [HarmonyPatch("OnPlayerDataChanged")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void OnPlayerDataChanged_Postfix(Changed<PlayerController> changed)
        {
            // Changed.Behaviour is the controller whose networked data changed, so remote players
            // are recoloured too.
            AppearanceService.Apply(changed.Behaviour);
        }

        [HarmonyPatch("UpdateModel")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void UpdateModel_Postfix(PlayerController __instance, bool isWolf)
        {
            try
            {
                // The wolf model is left as the game built it.
                if (!isWolf)
                {
                    AppearanceService.Apply(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in UpdateModel postfix: {ex}");
            }
        }

        [HarmonyPatch("Despawned")]
        [HarmonyPostfix]
        public static void Despawned_Postfix(PlayerController __instance)
        {
            try
            {
                // The renderer is looked up before despawn completes and passed to
                // TextureTinter.Release.
                SkinnedMeshRenderer renderer = AppearanceService.GetVillagerRenderer(__instance);
                if (renderer != null)
                {
                    TextureTinter.Release(renderer);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in Despawned postfix: {ex}");
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void Update_Postfix(PlayerController __instance)
        {
            try
            {
                if (!__instance.HasInputAuthority)
                {
                    return;
                }
                // This runs every frame for the local player in any game state, ahead of the
                // lobby-only gate below.
                AppearanceService.FlushPending();

                if (GameManager.LocalGameState != GameState.EGameState.Lobby)
                {
                    return;
                }
                GameUI gameUI = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
                // Customizer input is blocked while either settings menu is open, so clicks and
                // scrolls there don't change colours.
                if (gameUI == null || gameUI.IsGameSettingMenuOpen || gameUI.IsSettingMenuOpen)
                {
                    return;
                }
                if (!Mirror.IsOpen)
                {
                    return;
                }
                CustomizerHUD.Tick();

                // Hotkeys are ignored while a text field has focus, so typing J, K or L in a field
                // does not change the appearance.
                if (!TextInputFocused())
                {
                    if (Input.GetKeyDown(KeyCode.J))
                    {
                        AppearanceService.NextSlot();
                    }
                    if (Input.GetKeyDown(KeyCode.K))
                    {
                        AppearanceService.ToggleMenuLock();
                    }
                    if (Input.GetKeyDown(KeyCode.L))
                    {
                        AppearanceService.Reset();
                    }
                    float scroll = Input.mouseScrollDelta.y;
                    // The ±0.1 dead zone ignores tiny scroll deltas; one notch up cycles the
                    // active slot by +1 and one notch down by -1.
                    if (scroll > 0.1f)
                    {
                        AppearanceService.CycleSlot(AppearanceService.ActiveSlot, 1);
                    }
                    else if (scroll < -0.1f)
                    {
                        AppearanceService.CycleSlot(AppearanceService.ActiveSlot, -1);
                    }
                }

                // Unscaled time keeps the throttle running even when the time scale is 0. For
                // example, a re-apply at 10.0 s schedules the next one for 10.25 s.
                if (Time.unscaledTime >= _nextEnforce)
                {
                    _nextEnforce = Time.unscaledTime + EnforceInterval;
                    AppearanceService.Apply(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in PlayerController.Update postfix: {ex}");
            }
        }

        /// <summary>
        /// Counts both the legacy UGUI InputField and the TextMeshPro input field as text input.
        /// </summary>
        private static bool TextInputFocused()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && (selected.GetComponent<InputField>() != null
                || selected.GetComponent<TMPro.TMP_InputField>() != null);
        }
    }
}
