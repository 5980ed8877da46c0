// Stand-in for the other mod, LycansNewRoles: only the members that the plug-in's compatibility
// hooks reach, each doing that mod's plain work. Its skin repaint dresses a villager in the outfit of
// a colour index, an illusion shows its target's outfit, and a magician's illusion model is painted
// from its target. The host creates the entries and calls these as the mod would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fusion;
using UnityEngine;

namespace LycansNewRoles
{
    /// <summary>The mod's data for one player.</summary>
    public sealed class PlayerCustom
    {
        public PlayerCustom(PlayerController playerController) => PlayerController = playerController;

        public PlayerController PlayerController { get; }
        /// <summary>The outfit chosen in the mod's colour editor; negative when none is chosen.</summary>
        public int ColorIndex { get; set; } = -1;
        public PlayerRef IllusionTarget { get; set; }
        public NetworkBool Confused { get; set; }

        /// <summary>The outfit this player is seen in: its illusion target's, else its own.</summary>
        internal int OutfitIndex()
        {
            PlayerController shown = PlayerRegistry.GetPlayer(IllusionTarget) ?? PlayerController;
            PlayerCustom custom = PlayerCustomRegistry.GetPlayer(shown.Ref);
            return custom != null && custom.ColorIndex >= 0 ? custom.ColorIndex : shown.Index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateIllusion(bool force)
        {
            LycansUtility.UpdateVillagerSkinColor(PlayerController.GetComponentInChildren<SkinnedMeshRenderer>(true), 0, OutfitIndex(), this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisible(bool visible)
        {
            SkinnedMeshRenderer villager = PlayerController.GetComponentInChildren<SkinnedMeshRenderer>(true);
            villager.gameObject.SetActive(visible);
            if (visible)
            {
                villager.material.mainTexture = ColorManager.GetTexture(OutfitIndex());
            }
        }
    }

    public static class PlayerCustomRegistry
    {
        private static readonly Dictionary<PlayerRef, PlayerCustom> Players = new Dictionary<PlayerRef, PlayerCustom>();

        public static PlayerCustom GetPlayer(PlayerRef playerRef) => Players.TryGetValue(playerRef, out PlayerCustom p) ? p : null;

        public static PlayerCustom Register(PlayerController player) => Players[player.Ref] = new PlayerCustom(player);

        public static void Remove(PlayerRef playerRef) => Players.Remove(playerRef);
    }

    public static class LycansUtility
    {
        /// <summary>Dresses the villager in the outfit texture of the colour index.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateVillagerSkinColor(SkinnedMeshRenderer villagerMeshRenderer, int skinIndex, int playerColorIndex, PlayerCustom playerCustom)
        {
            villagerMeshRenderer.material.mainTexture = ColorManager.GetTexture(playerColorIndex);
        }
    }

    /// <summary>A magician's illusion: a villager model dressed as its target.</summary>
    public class MagicianIllusion : NetworkBehaviour
    {
        private SkinnedMeshRenderer _villagerMeshRenderer;

        public PlayerRef TargetRef { get; set; }

        private void Awake()
        {
            var model = new GameObject("IllusionVillager", typeof(SkinnedMeshRenderer));
            model.transform.SetParent(transform, false);
            _villagerMeshRenderer = model.GetComponent<SkinnedMeshRenderer>();
            _villagerMeshRenderer.sharedMaterial = new Material(Shader.Find("Villager"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TargetRefChanged(Changed<MagicianIllusion> changed)
        {
            MagicianIllusion illusion = changed.Behaviour;
            PlayerController target = PlayerRegistry.GetPlayer(illusion.TargetRef);
            if (target != null)
            {
                PlayerCustom custom = PlayerCustomRegistry.GetPlayer(target.Ref);
                illusion._villagerMeshRenderer.material.mainTexture = ColorManager.GetTexture(custom?.OutfitIndex() ?? target.Index);
            }
        }
    }

    /// <summary>The mod's customization screen.</summary>
    public class UICustomizationComponent : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
