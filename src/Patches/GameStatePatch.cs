/*
 * Re-applies every player's appearance when the game enters the Lobby, InGame or Debrief state.
 * After GameState spawns, it subscribes to those states' onEnter events on the private state
 * machine. Each entry calls ApplyAll at once and again 0.25 s later through a coroutine on the
 * same GameState, so characters that finish loading just after the change still get recoloured.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReLoupKing.Patches
{
    /// <summary>
    /// Re-applies the recolour whenever the game announces a scene change (Lobby, InGame, Debrief),
    /// and schedules a delayed re-apply so late-loading characters still get coloured.
    /// </summary>
    [HarmonyPatch(typeof(GameState))]
    public static class GameStatePatch
    {
        /// <summary>
        /// Priority.Last runs this after other postfixes on Spawned.
        /// </summary>
        [HarmonyPatch("Spawned")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Spawned_Postfix(GameState __instance)
        {
            try
            {
                // StateMachine is a non-public field read through Traverse. If it is null, no
                // state subscription is made and the state-change re-apply never runs.
                StateMachine<GameState.EGameState> stateMachine = Traverse.Create(__instance)
                    .Field<StateMachine<GameState.EGameState>>("StateMachine").Value;
                if (stateMachine == null)
                {
                    return;
                }
                GameState.EGameState[] scenes =
                {
                    GameState.EGameState.Lobby,
                    GameState.EGameState.InGame,
                    GameState.EGameState.Debrief,
                };
                foreach (GameState.EGameState scene in scenes)
                {
                    // Each lambda captures this GameState, so Reapply can start its coroutine on
                    // it.
                    stateMachine[scene].onEnter += _ => Reapply(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in GameState.Spawned postfix: {ex}");
            }
        }

        private static void Reapply(GameState gameState)
        {
            try
            {
                AppearanceService.ApplyAll();
                if (gameState != null)
                {
                    // The coroutine is owned by the GameState, so Unity stops it if that object is
                    // destroyed or deactivated before it finishes.
                    gameState.StartCoroutine(ReapplyLater(0.25f));
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error re-applying appearances on state change: {ex}");
            }
        }

        private static IEnumerator ReapplyLater(float seconds)
        {
            // WaitForSeconds counts scaled time, so a time scale of 0 holds back the second pass.
            yield return new WaitForSeconds(seconds);
            AppearanceService.ApplyAll();
        }
    }
}
