/*
 * Drives the host with and without the other roles mod (the lnr flag) and checks two things: hooks
 * are installed only when that mod is present, and the outfit and hair each viewer sees come from
 * the mod's colour, the saved favourite or the player index. The checks also cover illusions,
 * night vision, confusion, skin repaints and visibility toggles. Each test feeds one
 * semicolon-separated script to Run. It then reads the "player N" lines that every show prints,
 * often only the last one.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ReLoupKing.Tests.HostProcess;

namespace ReLoupKing.Tests
{
    public class CompatTests
    {
        /// <summary>
        /// Bob carries an rk tag and carl a legacy hair tag, while alice is bare; the trailing "; "
        /// lets a test append its own commands straight after.
        /// </summary>
        private const string Players = "join 1 alice; join 2 bob#rk=1XEqs0000; join 3 carl#hair=3; ";

        [Fact]
        public void HooksAreInstalledOnlyWhenTheOtherModIsThere()
        {
            // Exactly six hook lines are expected, so adding or removing a hooked member means
            // changing this count.
            Assert.Equal(6, Run("quit", lnr: true).Count(l => l.StartsWith("[Info   :ReLoupKing] LycansNewRoles: hooked")));
            string[] alone = Run("quit");
            Assert.DoesNotContain(alone, l => l.Contains("LycansNewRoles"));
            Assert.Contains("[Info   :ReLoupKing] ReLoupKing 2.0.0 loaded", alone);
        }

        [Fact]
        public void OutfitComesFromTheModsColourThenTheLocalFavouriteThenThePlayersIndex()
        {
            // PlayerPrefs is pointed at a fresh folder and reloaded before the favourite is
            // written, and the same folder is passed to Run, so the host reads this favourite and
            // no other test's.
            string folder = NewFolder();
            PlayerPrefs.FilePath = Path.Combine(folder, "PlayerPrefs.txt");
            PlayerPrefs.Reload();
            PlayerPrefs.SetInt("FavoriteColor", 4);
            PlayerPrefs.Save();
            // Alice has no mod colour and gets the favourite 4, bob gets the mod's 5, and carl's
            // colour of -1 leaves him on outfit3, the texture for his player index.
            string[] lines = Run(Players + "lnr color 2 5; lnr color 3 -1; show", folder, lnr: true);
            Assert.Contains("texture=outfit4", Last(lines, "player 1"));
            Assert.Contains("texture=outfit5 hair=#12AB34", Last(lines, "player 2"));
            Assert.Contains("texture=outfit3 hair=#D2551E", Last(lines, "player 3"));
        }

        [Fact]
        public void IllusionsShowTheTargetsLookUnlessTheViewerSeesThroughOrIsConfused()
        {
            // The three shows give a normal view, a view with alice's night vision on and a view
            // with alice confused, so carl[0], carl[1] and carl[2] follow that order.
            string[] lines = Run(Players + "join 4 wolfy#rk=07000 wolf; lnr color 2 5; lnr illusion 3 2; lnr illusion 4 2; show; "
                + "nightvision 1 on; show; nightvision 1 off; lnr confused 1 on; show", lnr: true);
            string[] carl = lines.Where(l => l.StartsWith("player 3")).ToArray();
            Assert.Contains("texture=outfit5 hair=#12AB34", carl[0]);
            Assert.Contains("texture=outfit3 hair=#D2551E", carl[1]);
            // Confusion shows outfit1 with the plain colours instead of either carl's or bob's
            // look.
            Assert.Contains("texture=outfit1 hair=#5A4428 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#5F4E3E", carl[2]);
            Assert.Contains("texture=outfit1 hair=#5A4428 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#5F4E3E", Last(lines, "player 2"));
            // Every line for the wolf player reads outfit5 with hair #5A4428, whichever of the
            // three views is active.
            Assert.All(lines.Where(l => l.StartsWith("player 4")), l => Assert.Contains("texture=outfit5 hair=#5A4428", l));
        }

        [Fact]
        public void SkinRepaintsAndVisibilityReapplyTheLook()
        {
            // After the visibility is switched off and on again, bob's third line is back to
            // outfit2 with his tagged hair, so turning visible on reapplies the look taken from
            // his id.
            string[] lines = Run(Players + "lnr skin 2 0 7; show; lnr skin 2 1 8; show; lnr visible 2 off; lnr visible 2 on; show", lnr: true);
            string[] bob = lines.Where(l => l.StartsWith("player 2")).ToArray();
            Assert.Contains("texture=outfit7 hair=#12AB34", bob[0]);
            Assert.Contains("texture=outfit8 hair=#5A4428", bob[1]);
            Assert.Contains("texture=outfit2 hair=#12AB34", bob[2]);
        }

        [Fact]
        public void MagiciansIllusionShowsTheTargetsLook()
        {
            // Each show prints an "illusion 1" line naming the current target, and its look
            // follows the target as it changes from bob to carl.
            string[] lines = Run(Players + "lnr color 2 6; lnr magician 1 2; show; lnr magician 1 3; show", lnr: true);
            string[] illusion = lines.Where(l => l.StartsWith("illusion 1")).ToArray();
            Assert.StartsWith("illusion 1 target=2 texture=outfit6 hair=#12AB34 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#F5D7C3", illusion[0]);
            Assert.StartsWith("illusion 1 target=3 texture=outfit3 hair=#D2551E", illusion[1]);
        }
    }
}
