/*
 * Checks AppearanceManager's hair handling against the shared in-process host. It covers the saved
 * preset and custom hex, the hair tag carried in player IDs, hex parsing, tinting of the hair
 * rectangle, the bounded texture cache, network sync and the refresh of every player. Each test
 * leaves the host and saved state as it found them: players it joins are removed, IDs are reset,
 * and appearance is reset. The tests share one host and run one after another.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ReLoupKing.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time and injects the collection's shared
    /// fixture, so every test sees the same host and players.
    /// </summary>
    [Collection("in-process host")]
    public class AppearanceManagerTests
    {
        private readonly InProcessHost _host;

        public AppearanceManagerTests(InProcessHost host) => _host = host;

        private static Texture2D Outfit(Color32 color)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.SetPixels32(Enumerable.Repeat(color, 64 * 64).ToArray());
            return texture;
        }

        /// <summary>
        /// The colour of the game's first hair preset. Outfits filled with it look like untinted
        /// hair.
        /// </summary>
        private static readonly Color32 GameHair = AppearanceManager.HairColors[0].TargetColor;

        [Fact]
        public void SavedHairPresetAndHexAreReadBackWithTheHexFirst()
        {
            // A valid hex is later expected to come back uppercased, as a colour of 255, 136, 0.
            // The invalid "zz" is expected to leave both the preset and its saved PlayerPrefs
            // value at 5.
            AppearanceManager.SetSavedHair(5);
            Assert.Equal(5, AppearanceManager.GetSavedHairState().PresetIndex);
            AppearanceManager.SetSavedHairHex("ff8800");
            PlayerHairState state = AppearanceManager.GetSavedHairState();
            Assert.Equal("FF8800", state.CustomHex);
            Assert.Equal(new Color32(255, 136, 0, 255), state.Color);
            AppearanceManager.SetSavedHairHex("zz");
            Assert.Equal(5, AppearanceManager.GetSavedHairState().PresetIndex);
            Assert.Equal("5", PlayerPrefs.GetInt(AppearanceManager.PREFS_HAIR_KEY).ToString());
        }

        [Fact]
        public void ChangeHairWrapsBothWaysAndWaitsWhileAFreeColourIsSet()
        {
            AppearanceManager.ResetAppearance();
            // From preset 0, a step back is expected to wrap to 19, and a step forward from 19
            // back to 0.
            AppearanceManager.ChangeHair(-1);
            Assert.Equal(19, AppearanceManager.GetSavedHair());
            AppearanceManager.ChangeHair(1);
            Assert.Equal(0, AppearanceManager.GetSavedHair());
            GUIUtility.systemCopyBuffer = "#FF8800";
            Assert.True(AppearanceManager.ApplyClipboardHex());
            // While a free colour is set, stepping is expected to leave the preset at 0 and keep
            // the hex. A reset then clears the hex, and player 1 no longer reads as custom.
            AppearanceManager.ChangeHair(1);
            Assert.Equal(0, AppearanceManager.GetSavedHair());
            Assert.Equal("FF8800", AppearanceManager.GetSavedHairHex());
            AppearanceManager.ResetAppearance();
            Assert.Equal(string.Empty, AppearanceManager.GetSavedHairHex());
            Assert.False(AppearanceManager.GetPlayerHairState(_host.Host.Player(1)).IsCustom);
        }

        [Fact]
        public void ClipboardHexNeedsHashAndSixHexDigitsAndShowsWhyOnThePanel()
        {
            // Each bad clipboard text must be refused and must leave a panel line ending with its
            // message: empty input, missing '#', seven digits and non-hex digits each give their
            // own message.
            foreach (var (text, error) in new[] { ("", "Presse-papier vide"), ("FF8800", "Format invalide"), ("#FF88001", "Format invalide"), ("#GG8800", "Hex invalide") })
            {
                GUIUtility.systemCopyBuffer = text;
                Assert.False(AppearanceManager.ApplyClipboardHex());
                Assert.Contains(_host.Show(), l => l.EndsWith(error));
            }
            AppearanceManager.ResetAppearance();
        }

        [Fact]
        public void IdsCarryTheHairTagAndReadItBack()
        {
            // The expectations: an existing tag is replaced, preset 0 removes the tag, and a
            // custom hex is written as "H" plus upper-case digits. An out-of-range preset such as
            // 99 reads back as 19. A custom tag reads as preset 0 and no tag as -1, and stripping
            // the tag keeps the text that follows it.
            Assert.Equal("bob#hair=5", AppearanceManager.BuildCustomId("bob#hair=HFF0000", 5));
            Assert.Equal("bob", AppearanceManager.BuildCustomId("bob#hair=3", 0));
            Assert.Equal("bob#hair=HFF8800", AppearanceManager.BuildCustomId("bob", new PlayerHairState(-1, "ff8800", default)));
            Assert.Equal(19, AppearanceManager.ExtractHairState("bob#hair=99")!.Value.PresetIndex);
            Assert.Equal("FF8800", AppearanceManager.ExtractHairState("bob#hair=Hff8800")!.Value.CustomHex);
            Assert.Equal(0, AppearanceManager.ExtractHair("bob#hair=HFF8800"));
            Assert.Equal(-1, AppearanceManager.ExtractHair("bob"));
            Assert.Equal("bob!", AppearanceManager.CleanAppearanceTags("bob#hair=HFF0000!"));
        }

        [Fact]
        public void HexParsingAcceptsSixDigitsWithOrWithoutHash()
        {
            // Surrounding spaces, the '#' and lower case are expected to be accepted. Null, empty,
            // five or seven digits and a non-hex digit are refused.
            Assert.True(AppearanceManager.TryParseHex(" #5a4428 ", out Color32 color));
            Assert.Equal(GameHair, color);
            foreach (string bad in new[] { null, "", "5A442", "#5A44288", "5A44G8" })
            {
                Assert.False(AppearanceManager.TryParseHex(bad, out _));
            }
        }

        [Fact]
        public void TintingChangesOnlyTheHairRectangleAndSkipsPresetZero()
        {
            AppearanceManager.ClearTextureCache();
            Texture2D outfit = Outfit(GameHair);
            // Preset 0 is expected to return the very same texture instance, with no copy.
            Assert.Same(outfit, AppearanceManager.GetTintedTexture(outfit, 0, 0));
            Color32[] pixels = ((Texture2D)AppearanceManager.GetTintedTexture(outfit, 0, 1)).GetPixels32();
            // Pixel index y*64+x: (10, 30) lies inside the hair rectangle and takes the preset
            // colour, while (40, 30) and (10, 5) lie outside and keep the original.
            Assert.Equal(new Color32(228, 199, 104, 255), pixels[30 * 64 + 10]);
            Assert.Equal(GameHair, pixels[30 * 64 + 40]);
            Assert.Equal(GameHair, pixels[5 * 64 + 10]);
        }

        [Fact]
        public void TintCacheKeepsThirtyTwoAndDestroysTheLeastRecentlyUsedThatNoPlayerWears()
        {
            AppearanceManager.ClearTextureCache();
            Texture2D outfit = Outfit(GameHair);
            Texture[] tinted = Enumerable.Range(0, 32).Select(i => AppearanceManager.GetTintedTexture(outfit, i, 1)).ToArray();
            // Asking again for the first entry is a cache hit that makes it the most recent. So
            // when a 33rd entry arrives, entry 1, now the least recently used, is evicted.
            Assert.Same(tinted[0], AppearanceManager.GetTintedTexture(outfit, 0, 1));
            AppearanceManager.GetTintedTexture(outfit, 32, 1);
            // Destroyed Unity objects compare equal to null, which is how eviction shows here.
            Assert.True(tinted[1] == null);
            Assert.False(tinted[0] == null);
            Assert.False(tinted[2] == null);
            _host.Host.Run("join 5 eve");
            // The worn texture must survive 40 new entries that would push out every other cached
            // texture.
            AppearanceManager.ApplyAppearanceToPlayer(_host.Host.Player(5), 4, 40);
            Material worn = _host.Host.Player(5).GetComponentInChildren<SkinnedMeshRenderer>(true).material;
            foreach (int i in Enumerable.Range(0, 40)) AppearanceManager.GetTintedTexture(outfit, i, 2);
            Assert.False(worn.mainTexture == null);
            // Player 5 is removed so that later tests see only the host's usual players.
            _host.Host.Run("leave 5");
        }

        [Fact]
        public void SyncSendsTheHairTagThatOtherPlayersPaint()
        {
            AppearanceManager.SyncAppearanceOverNetwork(_host.Host.Player(2), 3);
            // After the sync, player 2's ID carries the tag, and the Host line shows its outfit
            // with the hair region painted. The id command then restores the plain ID.
            Assert.Contains(_host.Show(), l => l.StartsWith("player 2 id=bob#hair=3 texture=outfit2 hair=#D2551E"));
            _host.Host.Run("id 2 bob");
        }

        [Fact]
        public void RefreshPaintsEveryPlayerButWolves()
        {
            _host.Host.Run("join 5 eve#hair=4");
            _host.Host.Run("join 6 wolfy#hair=4 wolf");
            // Caches are cleared first, so the refresh has to build player 5's tinted texture
            // anew, named after player 5 and hair 4.
            AppearanceManager.ClearAllPlayerCaches();
            AppearanceManager.RefreshAllPlayersAppearance();
            Assert.Equal("Tinted_5_h4", _host.Host.Player(5).GetComponentInChildren<SkinnedMeshRenderer>(true).material.mainTexture.name);
            // The wolf keeps its plain outfit even though its ID also carries a hair tag.
            Assert.Equal("outfit6", _host.Host.Player(6).GetComponentInChildren<SkinnedMeshRenderer>(true).material.mainTexture.name);
            // For this player the given fallback index, 7, is expected back.
            Assert.Equal(7, AppearanceManager.GetLycansNewRolesOutfitIndex(_host.Host.Player(5).Ref, 7));
            _host.Host.Run("leave 5");
            _host.Host.Run("leave 6");
        }
    }
}
