/*
 * Keeps Mirror's camera reference and PreviewActive flag in step with the game's PreviewCamera,
 * refreshes the customizer HUD when the preview opens and hides it when the camera is disabled.
 */
using HarmonyLib;

namespace ReLoupKing.Patches
{
    [HarmonyPatch(typeof(PreviewCamera))]
    public static class PreviewCameraPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(PreviewCamera __instance)
        {
            // Storing the camera on Awake lets Mirror.IsOpen query it before any preview has been
            // shown.
            Mirror.Camera = __instance;
        }

        [HarmonyPatch("DisplayPreviewCamera")]
        [HarmonyPostfix]
        public static void DisplayPreviewCamera_Postfix(PreviewCamera __instance, bool active)
        {
            Mirror.Camera = __instance;
            Mirror.PreviewActive = active;
            if (active)
            {
                // The HUD is refreshed only on opening; closing is handled by DisableCamera.
                CustomizerHUD.Refresh();
            }
        }

        [HarmonyPatch("DisableCamera")]
        [HarmonyPostfix]
        public static void DisableCamera_Postfix()
        {
            // The preview flag is cleared here too, so Mirror.IsOpen reports closed through this
            // path as well.
            Mirror.PreviewActive = false;
            CustomizerHUD.SetVisible(false, null);
        }
    }
}
