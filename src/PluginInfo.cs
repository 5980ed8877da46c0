using BepInEx.Configuration;

namespace ReLoupKing
{
    public static class PluginInfo
    {
        public const string Guid = "com.dev.reloupking";
        public const string Name = "ReLoupKing";
        public const string Version = "2.0.0";
    }

    /// <summary>One recolourable part of the character's visual, keyed to its native texture slot.</summary>
    public enum Slot
    {
        Style,
        Hair,
        Skin,
        PantsCut,
        Pants,
        Boots,
    }
}
