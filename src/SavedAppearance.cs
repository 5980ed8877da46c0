using UnityEngine;

namespace ReLoupKing
{
    /// <summary>
    /// Keeps the local appearance between sessions in PlayerPrefs, under one key, as the codec's
    /// payload.
    /// </summary>
    public static class SavedAppearance
    {
        private const string PrefsKey = "RELOUPKING_APPEARANCE";

        /// <summary>
        /// A missing or unreadable value gives the game's colours.
        /// </summary>
        public static Appearance Load()
        {
            return AppearanceCodec.Decode(PlayerPrefs.GetString(PrefsKey, string.Empty)) ?? Appearance.Default;
        }

        public static void Save(Appearance appearance)
        {
            PlayerPrefs.SetString(PrefsKey, AppearanceCodec.Encode(string.Empty, appearance));
            PlayerPrefs.Save();
        }
    }
}
