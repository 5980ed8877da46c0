using System.Collections.Generic;
using Fusion;
using LycansNewRoles;
using UnityEngine;

namespace ReLoupKing.Example
{
    /// <summary>
    /// The host's commands for the other mod's stand-in. Kept apart so that its assembly loads only
    /// when the host is started with --lnr.
    /// </summary>
    internal static class LnrHost
    {
        /// <summary>
        /// Illusions are created on first use and kept, keyed by the number in the command. The
        /// sorting orders the lines of Show.
        /// </summary>
        private static readonly SortedDictionary<int, MagicianIllusion> Illusions = new SortedDictionary<int, MagicianIllusion>();
        private static UICustomizationComponent _customization;

        public static void Start()
        {
            _customization = new GameObject("UICustomization").AddComponent<UICustomizationComponent>();
            // Starts inactive, so the panel stays hidden until "lnr custom show".
            _customization.gameObject.SetActive(false);
        }

        public static void Register(PlayerController player) => PlayerCustomRegistry.Register(player);

        public static void Remove(PlayerRef playerRef) => PlayerCustomRegistry.Remove(playerRef);

        /// <summary>What the viewer sees changed: the mod updates every illusion.</summary>
        public static void UpdateIllusions(SortedDictionary<int, PlayerController> players)
        {
            foreach (PlayerController player in players.Values)
            {
                PlayerCustomRegistry.GetPlayer(player.Ref).UpdateIllusion(true);
            }
        }

        public static void Run(string[] a, SortedDictionary<int, PlayerController> players)
        {
            // a[1] is the subcommand. a[2] is a player number for every subcommand except
            // "custom", where it is show or hide. For "lnr color 2 5", player 2 gets colour index
            // 5. An unknown number throws KeyNotFoundException, which Host.Run catches.
            PlayerController player = a[1] == "custom" ? null : players[int.Parse(a[2])];
            PlayerCustom custom = player != null ? PlayerCustomRegistry.GetPlayer(player.Ref) : null;
            switch (a[1])
            {
                case "color":
                    custom.ColorIndex = int.Parse(a[3]);
                    custom.UpdateIllusion(true);
                    break;
                case "illusion":
                    // "none" clears the target. Otherwise the word is a player number, and its Ref
                    // becomes the target.
                    custom.IllusionTarget = a[3] == "none" ? PlayerRef.None : players[int.Parse(a[3])].Ref;
                    custom.UpdateIllusion(true);
                    break;
                case "confused":
                    custom.Confused = a[3] == "on";
                    // Confusion changes what viewers see of others, so every illusion is
                    // refreshed, not just this one.
                    UpdateIllusions(players);
                    break;
                case "skin":
                    // Passes two integers, a[3] and a[4], together with the player's renderer,
                    // found even when inactive.
                    LycansUtility.UpdateVillagerSkinColor(player.GetComponentInChildren<SkinnedMeshRenderer>(true), int.Parse(a[3]), int.Parse(a[4]), custom);
                    break;
                case "visible":
                    custom.UpdateVisible(a[3] == "on");
                    break;
                case "magician":
                    // a[2] names the illusion, but the lookup at the start of Run also reads it as
                    // a player number, so it must match a joined player.
                    if (!Illusions.TryGetValue(int.Parse(a[2]), out MagicianIllusion illusion))
                    {
                        illusion = Illusions[int.Parse(a[2])] = new GameObject("MagicianIllusion" + a[2]).AddComponent<MagicianIllusion>();
                    }
                    illusion.TargetRef = players[int.Parse(a[3])].Ref;
                    // Called by hand with a Changed wrapper, as Fusion's change callback would be
                    // after TargetRef is set.
                    MagicianIllusion.TargetRefChanged(new Changed<MagicianIllusion>(illusion));
                    break;
                case "custom":
                    // Any word other than "show" hides the panel.
                    if (a[2] == "show") _customization.Show(); else _customization.Hide();
                    break;
                default:
                    System.Console.WriteLine("unknown command: lnr " + a[1]);
                    break;
            }
        }

        /// <summary>A line a magician's illusion model, as for a player.</summary>
        public static void Show()
        {
            foreach (var (n, illusion) in Illusions)
            {
                System.Console.WriteLine($"illusion {n} target={illusion.TargetRef.PlayerId} {Host.Describe(illusion.GetComponentInChildren<SkinnedMeshRenderer>(true))}");
            }
        }
    }
}
