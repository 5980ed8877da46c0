using HarmonyLib;

namespace ReLoupKing.Patches
{
    /// <summary>
    /// Tracks whether the preview mirror hosting the picker is open, including the pregame shortcut-skin preview.
    /// </summary>
    public static class Mirror
    {
        /// <summary>
        /// Set from PreviewCamera.Awake and refreshed on every DisplayPreviewCamera call.
        /// </summary>
        internal static PreviewCamera Camera;
        internal static bool PreviewActive;
        internal static bool ShortcutSkinActive;

        /// <summary>
        /// Open if any of the three sources reports it; each flag is cleared only by its own patch.
        /// </summary>
        public static bool IsOpen =>
            PreviewActive || ShortcutSkinActive || (Camera != null && Camera.IsPreviewCameraActive);
    }

    [HarmonyPatch(typeof(GameUI))]
    public static class GameUIPatch
    {
        [HarmonyPatch("ShowPregameShortcutSkin")]
        [HarmonyPostfix]
        public static void ShowPregameShortcutSkin_Postfix(GameUI __instance, bool active)
        {
            // The pregame shortcut preview opens and closes the picker together with its own flag.
            Mirror.ShortcutSkinActive = active;
            CustomizerHUD.SetVisible(active, __instance);
        }
    }
}
