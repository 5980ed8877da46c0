/*
 * Covers the appearance pipeline end to end. The local model is repainted after a short delay, and
 * the look is written into the player id once it settles. Other players' ids are decoded into
 * their models, the look is saved between runs and AppearanceCodec encodes and decodes tags.
 * TextureTinter recolours one texture per renderer. The in-process tests share one host, so each
 * one returns it to the lobby and removes the players it added.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ReLoupKing.Tests.HostProcess;

namespace ReLoupKing.Tests
{
    public class LookTests
    {
        /// <summary>
        /// Repeats one Click count times, joined with "; " into a single script fragment.
        /// </summary>
        private static string Clicks(string path, int count) => string.Join("; ", Enumerable.Repeat(Click(path), count));

        [Fact]
        public void LocalModelIsPaintedATenthOfASecondAfterAChangeAndAgainWithoutANewTexture()
        {
            // Alice's lines in order come from these points: right after the pants change, then
            // six frames later, then seven frames after seven hair steps and a style step. The
            // last two come after sixty idle frames and after a second style step.
            string[] lines = Run(Unlocked + "; join 2 bob#rk=07000 wolf; " + Click("PantsCutRow/NextBtn") + "; show; frames 6; show; "
                + Clicks("HairRow/NextBtn", 7) + "; " + Click("StyleRow/NextBtn") + "; frames 7; show; frames 60; show; "
                + Click("StyleRow/NextBtn") + "; frames 7; show");
            string[] alice = lines.Where(l => l.StartsWith("player 1")).ToArray();
            // The first line still shows the old legs, so the change is not painted in the same
            // frame.
            Assert.Contains("legs=#5F4E3E", alice[0]);
            Assert.Contains("legs=#F5D7C3", alice[1]);
            Assert.Contains("hair=#28C350 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#F5D7C3 hairstyle=#28C350", alice[2]);
            Assert.EndsWith("hairstyle=none", alice[4]);
            Assert.Contains("texture=outfit2 hair=#5A4428", Last(lines, "player 2"));
            int idle = Array.IndexOf(lines, alice[2]);
            // The slice from the third line up to the fourth must hold no "[Appearance]" log
            // lines, so the idle frames paint nothing.
            Assert.DoesNotContain(lines.Skip(idle).Take(Array.IndexOf(lines, alice[3], idle + 1) - idle), l => l.Contains("[Appearance]"));
        }

        [Fact]
        public void LookIsSentInTheIdAfterItSettlesAndTheDefaultLookSendsTheBareId()
        {
            // Split(' ')[2] is the "id=..." field and Substring(3) strips "id=". The tag is still
            // missing after 20 frames but present after 24, and a reset to the default look goes
            // back to the bare id.
            string[] lines = Run(Unlocked + "; " + Click("HairRow/NextBtn") + "; frames 20; show; frames 4; show; "
                + Click("HairRow/ResetBtn") + "; frames 24; show");
            Assert.Equal(new[] { "alice", "alice#rk=01000", "alice" },
                lines.Where(l => l.StartsWith("player 1")).Select(l => l.Split(' ')[2].Substring(3)));
        }

        [Fact]
        public void AnIdTooLongForTheTagGoesUntaggedWithOneWarning()
        {
            // A 60-character id leaves no room for the tag, and two separate changes must still
            // produce only one warning.
            string id = new string('a', 60);
            string[] lines = Run($"join 1 {id}; mirror on; frames 1; key K; frames 1; " + Click("HairRow/NextBtn") + "; frames 30; "
                + Click("HairRow/NextBtn") + "; frames 30; show");
            Assert.StartsWith($"player 1 id={id} ", Last(lines, "player 1"));
            Assert.Single(lines, l => l.StartsWith("[Warning:ReLoupKing] Player ID too long"));
        }

        [Fact]
        public void OtherPlayersIdsArePaintedOnJoinIdChangeAndModelChange()
        {
            // Eve and fay carry rk tags that Decode rejects, and gus starts bare before an id
            // change gives him a tag. Toggling bob's wolf form on and off forces his model to be
            // rebuilt.
            string[] lines = Run("join 1 alice; join 2 bob#rk=1XEqs0000; join 3 carl#hair=3; join 4 dan#hair=HFF8800; join 5 eve#rk=9; "
                + "join 6 fay#rk=0zzzz; join 7 gus; show; id 7 gus#rk=30000; wolf 2 on; wolf 2 off; show");
            Assert.Contains("hair=#12AB34 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#F5D7C3", Last(lines, "player 2"));
            Assert.Contains("texture=outfit3 hair=#D2551E", Last(lines, "player 3"));
            Assert.Contains("hair=#FF8800", Last(lines, "player 4"));
            // Rejected tags fall back to the default look, the same one an untagged player gets.
            Assert.Contains("hair=#5A4428 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#5F4E3E hairstyle=none", Last(lines, "player 5"));
            Assert.Contains("hair=#5A4428 skin=#F5D7C3 pants=#5F4E3E boots=#5F3C2D legs=#5F4E3E hairstyle=none", Last(lines, "player 6"));
            Assert.EndsWith("legs=#5F4E3E hairstyle=none", lines.First(l => l.StartsWith("player 7")));
            // The first gus line shows the default, and the last one shows the look from his new
            // tag.
            Assert.EndsWith("legs=#F5D7C3 hairstyle=#5A4428", Last(lines, "player 7"));
        }

        [Fact]
        public void SavedLookComesBackOnTheNextStartEvenWhenQuitRightAfterTheChange()
        {
            string folder = NewFolder();
            // The run quits in the same script as the change, so the save must happen at once
            // rather than after the settling delay.
            Run(Unlocked + "; " + Click("HairRow/NextBtn") + "; quit", folder);
            string[] lines = Run("join 1 alice; show", folder);
            Assert.StartsWith("player 1 id=alice#rk=01000 texture=outfit1 hair=#F0D26E", Last(lines, "player 1"));
        }

        [Fact]
        public void CodecRoundTripsEverySlotAndPacksStyleWithTheCut()
        {
            Appearance look = new Appearance(1, 1, ColorChoice.FromCustom(new Rgb(210, 85, 30)), ColorChoice.FromPreset(Slot.Skin, 19),
                ColorChoice.FromCustom(new Rgb(0, 0, 0)), ColorChoice.FromPreset(Slot.Boots, 10));
            // Encoding replaces the legacy "#hair=" tag with a single rk tag.
            string id = AppearanceCodec.Encode("bob#hair=3", look);
            Assert.Equal("bob#rk=3X0lUejXAAAAa", id);
            Assert.Equal(look, AppearanceCodec.Decode(id));
            // Encoding the default look removes any tag and leaves the bare id.
            Assert.Equal("bob", AppearanceCodec.Encode(id, Appearance.Default));
            // One tag digit holds both style and pants cut: "2" decodes to style 1 with cut 0.
            Assert.Equal(1, AppearanceCodec.Decode("x#rk=20000")!.Value.Style);
            Assert.Equal(0, AppearanceCodec.Decode("x#rk=20000")!.Value.PantsCut);
        }

        [Fact]
        public void CodecReadsLegacyHairTagsAndRejectsMalformedOnes()
        {
            Assert.Equal(ColorChoice.FromPreset(Slot.Hair, 3), AppearanceCodec.Decode("carl#hair=3")!.Value.Hair);
            Assert.Equal(ColorChoice.FromCustom(new Rgb(255, 136, 0)), AppearanceCodec.Decode("dan#hair=HFF8800")!.Value.Hair);
            // An out-of-range legacy preset clamps to preset 0 instead of being rejected.
            Assert.Equal(ColorChoice.FromPreset(Slot.Hair, 0), AppearanceCodec.Decode("x#hair=99")!.Value.Hair);
            // An rk tag is still read when a legacy hair tag comes before it.
            Assert.Equal(ColorChoice.FromPreset(Slot.Skin, 2), AppearanceCodec.Decode("x#hair=3#rk=00200")!.Value.Skin);
            // Every malformed or missing tag yields null, never a partial look.
            foreach (string bad in new[] { "x#rk=", "x#rk=9", "x#rk=a0000", "x#rk=0zzzz", "x#rk=0X12", "x#rk=0X!!!!000", "x#rk=000000", "x" })
            {
                Assert.Null(AppearanceCodec.Decode(bad));
            }
            // A full-length tag with an out-of-range first digit still decodes, and the style
            // falls back to the default.
            Assert.Equal(Appearance.Default.Style, AppearanceCodec.Decode("x#rk=90000")!.Value.Style);
        }

        [Fact]
        public void UnreadableSavedLookLoadsTheDefault()
        {
            PlayerPrefs.FilePath = Path.Combine(NewFolder(), "PlayerPrefs.txt");
            PlayerPrefs.Reload();
            Assert.Equal(Appearance.Default, SavedAppearance.Load());
            // Writes the prefs file directly as key, tab, value, so that Load meets a tag the
            // codec rejects.
            File.WriteAllText(PlayerPrefs.FilePath, "RELOUPKING_APPEARANCE\t#rk=0zzzz\n");
            PlayerPrefs.Reload();
            Assert.Equal(Appearance.Default, SavedAppearance.Load());
        }
    }

    public class TextureTinterTests
    {
        /// <summary>
        /// The first hair preset is the colour the tinter searches for inside the hair region.
        /// </summary>
        private static readonly Rgb HairGame = Catalog.Palette(Slot.Hair)[0];

        /// <summary>A 512-pixel texture: hair colour at (10, 150), a darker strand at (20, 150), grey at (30, 150), pants colour at (10, 300).</summary>
        private static Texture2D Outfit()
        {
            // The size is fixed at 512 because At indexes with a width of 512.
            var texture = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "outfit" };
            Color32[] pixels = new Color32[512 * 512];
            pixels[150 * 512 + 10] = new Color32(HairGame.R, HairGame.G, HairGame.B, 255);
            pixels[150 * 512 + 20] = new Color32(72, 54, 32, 255);
            pixels[150 * 512 + 30] = new Color32(128, 128, 128, 255);
            Rgb pants = Catalog.Palette(Slot.Pants)[0];
            pixels[300 * 512 + 300] = new Color32(pants.R, pants.G, pants.B, 255);
            texture.SetPixels32(pixels);
            return texture;
        }

        private static Color32 At(Texture texture, int x, int y) => ((Texture2D)texture).GetPixels32()[y * 512 + x];

        [Fact]
        public void TintsEachSlotInItsScaledRegionKeepingTheShading()
        {
            var renderer = new GameObject("r", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            Texture2D outfit = Outfit();
            Appearance look = Appearance.Default.WithColor(Slot.Hair, ColorChoice.FromCustom(new Rgb(0, 200, 100)));
            Texture tinted = TextureTinter.Get(renderer, outfit, look);
            Assert.Equal(new Color32(0, 200, 100, 255), At(tinted, 10, 150));
            // The darker strand keeps its shading relative to the hair colour, so the target's 200
            // and 100 become 159 and 79, about four fifths.
            Assert.Equal(new Color32(0, 159, 79, 255), At(tinted, 20, 150));
            // Grey is not the hair colour and stays as it is.
            Assert.Equal(new Color32(128, 128, 128, 255), At(tinted, 30, 150));
            // Pants keep the default colour, so their pixel is copied unchanged.
            Assert.Equal(At(outfit, 300, 300), At(tinted, 300, 300));
            Assert.Equal(new Color32(0, 0, 0, 0), At(tinted, 10, 100));
            // The source outfit is still unchanged after tinting.
            Assert.Equal(new Color32(HairGame.R, HairGame.G, HairGame.B, 255), At(outfit, 10, 150));
        }

        [Fact]
        public void HoldsOneTextureARendererUntilTheLookChangesOrItIsReleased()
        {
            var renderer = new GameObject("r", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            Texture2D outfit = Outfit();
            Appearance look = Appearance.Default.WithOption(Slot.PantsCut, 1);
            // With no base texture Get returns null, and with the default look it returns the base
            // itself.
            Assert.Null(TextureTinter.Get(renderer, null, look));
            Assert.Same(outfit, TextureTinter.Get(renderer, outfit, Appearance.Default));
            Texture first = TextureTinter.Get(renderer, outfit, look);
            Assert.Same(first, TextureTinter.Get(renderer, outfit, look));
            // BaseOf maps a tinted texture back to its source.
            Assert.Same(outfit, TextureTinter.BaseOf(first));
            Texture second = TextureTinter.Get(renderer, outfit, look.WithOption(Slot.Style, 1));
            Assert.NotSame(first, second);
            // Changing the look destroys the previous tinted texture (Unity's == reports destroyed
            // objects as null), and Release destroys the current one.
            Assert.True(first == null);
            TextureTinter.Release(renderer);
            Assert.True(second == null);
            // For a texture it does not hold, BaseOf returns the argument itself.
            Assert.Same(second, TextureTinter.BaseOf(second));
        }
    }

    /// <summary>
    /// The collection shares one InProcessHost across these classes, so they don't run in parallel,
    /// and each test has to restore the state it changes.
    /// </summary>
    [Collection("in-process host")]
    public class InProcessLookTests
    {
        private readonly InProcessHost _host;

        public InProcessLookTests(InProcessHost host) => _host = host;

        private Renderer RendererOf(int n) => _host.Host.Player(n).GetComponentInChildren<SkinnedMeshRenderer>(true);

        [Fact]
        public void StateChangesRepaintAtOnceAndAQuarterSecondLater()
        {
            _host.Host.Run("frames 16");
            _host.Host.Run("join 3 carl#rk=07000");
            Renderer renderer = RendererOf(3);
            // Resetting the material to the plain texture lets the test detect a repaint by
            // reference.
            renderer.material.mainTexture = ColorManager.GetTexture(3);
            _host.Host.Run("state ingame");
            // A state change repaints at once.
            Assert.NotSame(ColorManager.GetTexture(3), renderer.material.mainTexture);
            renderer.material.mainTexture = ColorManager.GetTexture(3);
            _host.Host.Run("frames 12");
            // After 12 frames there is no second repaint yet, but after 16 frames there is.
            Assert.Same(ColorManager.GetTexture(3), renderer.material.mainTexture);
            _host.Host.Run("frames 4");
            Assert.NotSame(ColorManager.GetTexture(3), renderer.material.mainTexture);
            _host.Host.Run("state lobby");
            _host.Host.Run("leave 3");
        }

        [Fact]
        public void LeavingReleasesThePlayersTintedTexture()
        {
            _host.Host.Run("join 4 dan#rk=07000");
            Texture tinted = RendererOf(4).material.mainTexture;
            // A tagged player's model holds a tinted copy, not the base texture.
            Assert.NotSame(tinted, TextureTinter.BaseOf(tinted));
            _host.Host.Run("leave 4");
            // Leaving destroys that copy.
            Assert.True(tinted == null);
            Assert.Same(tinted, TextureTinter.BaseOf(tinted));
        }
    }
}
