/*
 * Checks the customiser panel: when it appears or hides, how K locks and unlocks it and how its
 * arrows, eraser, colour picker and clipboard row change each slot. J, L and the scroll wheel act
 * on the selected slot. The tests also cover Catalog wrapping and clamping, Rgb hex parsing and
 * HSV round trips, and the conditions under which keys are ignored. Labels are read as printed
 * French text: arrows "< >" appear only while the panel is unlocked.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Xunit;
using static ReLoupKing.Tests.HostProcess;

namespace ReLoupKing.Tests
{
    public class PanelTests
    {
        [Fact]
        public void PanelOpensAndClosesWithTheMirrorTheOtherModsScreenAndThePreviewCamera()
        {
            string[] lines = Run("join 1 alice; mirror on; show; mirror off; show");
            Assert.Equal(new[] { "Coiffure Classique", "Jambes Pantalon", "Cheveux 1/20", "Peau 1/20", "Pantalon 1/20", "Bottes 1/20", "[K] Personnaliser" },
                lines.Where(l => l.Contains("/20") || l.StartsWith("Coiffure") || l.StartsWith("Jambes") || l.StartsWith("[K]")));
            // The second show comes after the mirror is turned off and prints no panel.
            Assert.Single(lines, "Coiffure Classique");

            // K is pressed while the other mod's screen and the preview camera are on. The
            // unlocked label appears in exactly one show and "Personnaliser" in none, so the panel
            // is hidden in the other shows.
            lines = Run("join 1 alice; lnr custom show; preview on; key K; frames 1; show; preview off; show; lnr custom show; lnr custom hide; show", lnr: true);
            Assert.Single(lines, "[K] Verrouiller");
            Assert.DoesNotContain("[K] Personnaliser", lines);
        }

        [Fact]
        public void KUnlocksAndLocksThePanel()
        {
            string[] lines = Run(Unlocked + "; show; key K; frames 1; show");
            Assert.Equal(new[] { "Coiffure < Classique >", "[K] Verrouiller", "Coiffure Classique", "[K] Personnaliser" },
                lines.Where(l => l.StartsWith("Coiffure") || l.StartsWith("[K]")));
        }

        [Fact]
        public void ArrowsCycleAndWrapFromPresetsAndFreeColours()
        {
            // Puts a colour on the clipboard and applies it to skin through the palette, giving
            // skin a free colour rather than a preset.
            string free = "clipboard #12AB34; " + Click("SkinRow/PaletteBtn") + "; " + Click("ClipboardOption");
            string[] lines = Run(Unlocked + "; " + Click("HairRow/PrevBtn") + "; " + Click("PantsCutRow/NextBtn") + "; show; "
                + Click("HairRow/NextBtn") + "; " + Click("PantsCutRow/NextBtn") + "; show; "
                + free + "; " + Click("SkinRow/NextBtn") + "; show; " + free + "; " + Click("SkinRow/PrevBtn") + "; show");
            // From 1, Prev wraps to 20/20 and Next wraps back to 1/20.
            Assert.Equal(new[] { "Cheveux < 20/20 >", "Cheveux < 1/20 >", "Cheveux < 1/20 >", "Cheveux < 1/20 >" }, lines.Where(l => l.StartsWith("Cheveux")));
            Assert.Equal(new[] { "Jambes < Short >", "Jambes < Pantalon >" }, lines.Where(l => l.StartsWith("Jambes")).Take(2));
            // Choosing the short cut renames the pants row to "Short".
            Assert.Equal("Short < 1/20 >", lines.Single(l => l.StartsWith("Short")));
            // From a free colour, Next enters the presets at 1/20 and Prev at 20/20.
            Assert.Equal(new[] { "Peau < 1/20 >", "Peau < 1/20 >", "Peau < 1/20 >", "Peau < 20/20 >" }, lines.Where(l => l.StartsWith("Peau")));
        }

        [Fact]
        public void EraserResetsItsRow()
        {
            // Two Nexts take 1 to 3, and the eraser returns the row to 1.
            string[] lines = Run(Unlocked + "; " + Click("BootsRow/NextBtn") + "; " + Click("BootsRow/NextBtn") + "; show; " + Click("BootsRow/ResetBtn") + "; show");
            Assert.Equal(new[] { "Bottes < 3/20 >", "Bottes < 1/20 >" }, lines.Where(l => l.StartsWith("Bottes")));
        }

        [Fact]
        public void PickerSetsALiveFreeColourThatValiderKeepsAndAnnulerUndoes()
        {
            // Pressing the hue map's centre picks hue 0.5, and dragging the saturation-value map
            // to its corner gives full saturation and value, which makes #00FFFF.
            string drag = Click("HairRow/PaletteBtn") + "; point HueMap 0.5 0.5; press; frames 1; release; point SvMap 0.5 0.5; press; frames 1; point SvMap 1 1; frames 1; release; frames 1";
            string[] lines = Run(Unlocked + "; " + drag + "; show; frames 6; show; " + Click("ConfirmBtn") + "; show; "
                + Click("HairRow/NextBtn") + "; " + drag + "; " + Click("CancelBtn") + "; frames 7; show");
            // While the picker is open the row shows the live colour without arrows. Valider keeps
            // the colour, and Annuler after a Next brings back 1/20.
            Assert.Equal(new[] { "Cheveux  #00FFFF", "Cheveux  #00FFFF", "Cheveux < #00FFFF >", "Cheveux < 1/20 >" }, lines.Where(l => l.StartsWith("Cheveux")));
            string[] players = lines.Where(l => l.StartsWith("player 1")).ToArray();
            Assert.Contains("hair=#5A4428", players[0]);
            Assert.Contains("hair=#00FFFF", players[1]);
            // The model painted after Annuler has the default hair again.
            Assert.Contains("hair=#5A4428", players[3]);
        }

        [Fact]
        public void ClipboardRowShowsOnlyAValidColourAndAppliesIt()
        {
            string open = Unlocked + "; " + Click("HairRow/PaletteBtn");
            foreach (string text in new[] { "#12AB34", "12ab34" })
            {
                string[] lines = Run(open + "; clipboard " + text + "; frames 1; show; " + Click("ClipboardOption") + "; show");
                // Text with or without '#', in either case, shows as "#12AB34" in upper case.
                Assert.Contains("Coller presse-papier   #12AB34", lines);
                Assert.Equal("Cheveux < #12AB34 >", Last(lines, "Cheveux"));
            }
            // Empty, five-digit and non-hex text show no clipboard row.
            foreach (string text in new[] { "", "#12AB3", "hello" })
            {
                string[] lines = Run(open + "; clipboard " + text + "; frames 1; show");
                Assert.DoesNotContain(lines, l => l.StartsWith("Coller"));
            }
        }

        [Fact]
        public void JMovesToTheNextSlotLResetsItAndTheWheelCyclesIt()
        {
            // One J selects skin, two scrolls take it from 1 to 3 and L resets it to 1. Four more
            // presses of J cycle back to the style row, where scroll -1 gives "Mi-longue".
            string[] lines = Run("join 1 alice; mirror on; frames 1; key J; frames 1; scroll 1; frames 1; scroll 1; frames 1; show; key L; frames 1; show; "
                + "key J; frames 1; key J; frames 1; key J; frames 1; key J; frames 1; scroll -1; frames 1; show");
            Assert.Equal(new[] { "Peau 3/20", "Peau 1/20", "Peau 1/20" }, lines.Where(l => l.StartsWith("Peau")));
            Assert.Equal("Coiffure Mi-longue", Last(lines, "Coiffure"));
        }

        [Fact]
        public void CatalogWrapsBothWaysAndClampsOutOfRangeToZero()
        {
            Assert.Equal(19, Catalog.Wrap(0, -1, 20));
            Assert.Equal(0, Catalog.Wrap(19, 1, 20));
            Assert.Equal(0, Catalog.Clamp(-1, 20));
            // Clamp sends an out-of-range value to 0, not to the nearest bound, so 20 becomes 0
            // and not 19.
            Assert.Equal(0, Catalog.Clamp(20, 20));
            Assert.Equal(19, Catalog.Clamp(19, 20));
        }

        [Fact]
        public void RgbParsesSixHexDigitsAndRoundTripsThroughHsv()
        {
            // Surrounding spaces and a leading '#' are accepted, and ToHex prints upper case
            // without '#'.
            Assert.True(Rgb.TryParseHex(" #12ab34 ", out Rgb c));
            Assert.Equal("12AB34", c.ToHex());
            foreach (string bad in new[] { null, "", "#12AB3", "+12AB34", "0x12AB", "12AB3G" })
            {
                Assert.False(Rgb.TryParseHex(bad, out _));
            }
            foreach (Rgb color in new[] { new Rgb(210, 85, 30), new Rgb(0, 0, 255), new Rgb(40, 195, 80), new Rgb(128, 128, 128), new Rgb(255, 0, 128) })
            {
                color.ToHsv(out float h, out float s, out float v);
                Assert.Equal(color, Rgb.FromHsv(h, s, v));
            }
            // Hue 1 wraps round to red, the same as hue 0.
            Assert.Equal(new Rgb(255, 0, 0), Rgb.FromHsv(1f, 1f, 1f));
        }
    }

    [Collection("in-process host")]
    public class KeyGatingTests
    {
        private readonly InProcessHost _host;

        public KeyGatingTests(InProcessHost host) => _host = host;

        /// <summary>
        /// Waits one frame so the key is handled, then reports whether the panel is unlocked.
        /// </summary>
        private bool PressK()
        {
            _host.Host.Run("key K");
            _host.Host.Run("frames 1");
            return CustomizerHUD.IsUnlocked;
        }

        [Fact]
        public void KFreesTheCursorThroughTheGame()
        {
            GameUI ui = GameManager.Instance.gameUI;
            Assert.True(PressK());
            // Unlocking also frees the game cursor, and locking hands it back.
            Assert.True(ui.CursorActive);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.False(PressK());
            Assert.False(ui.CursorActive);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void KeysDoNothingWithATextFieldFocusedASettingsMenuOutsideTheLobbyOrWithoutTheMirror()
        {
            GameUI ui = GameManager.Instance.gameUI;
            var field = new GameObject("Field", typeof(TMP_InputField));
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            // A focused text field blocks K.
            EventSystem.current.currentSelectedGameObject = field;
            Assert.False(PressK());
            EventSystem.current.currentSelectedGameObject = null;

            ui.IsSettingMenuOpen = true;
            Assert.False(PressK());
            ui.IsSettingMenuOpen = false;

            _host.Host.Run("state ingame");
            Assert.False(PressK());
            _host.Host.Run("state lobby");

            _host.Host.Run("mirror off");
            // With the mirror off, K does nothing even when the HUD is forced visible.
            CustomizerHUD.SetVisible(true);
            Assert.False(PressK());
            // Each blocking condition is undone before the next one, because the host is shared.
            _host.Host.Run("mirror on");
        }
    }
}
