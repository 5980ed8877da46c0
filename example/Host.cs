using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReLoupKing.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx would, sets up the lobby of the game's
    /// stand-in and runs the commands of the README, as the game and its players would.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Number of generated outfits, so ColorManager.Textures holds indices 0 to 9, named
        /// outfit0 to outfit9.
        /// </summary>
        private const int Outfits = 10;
        /// <summary>
        /// Side of each generated outfit in pixels. TextureTinter regions use a 0..2048 space, so
        /// every region coordinate is scaled by 256/2048, that is divided by 8.
        /// </summary>
        private const int OutfitSize = 256;

        private readonly bool _lnr;
        /// <summary>
        /// Keyed by the number given in the commands. Being sorted, Show lists the players in
        /// ascending order.
        /// </summary>
        private readonly SortedDictionary<int, PlayerController> _players = new SortedDictionary<int, PlayerController>();
        private GameUI _gameUI;
        private GameState _gameState;
        private PreviewCamera _previewCamera;

        public Host(bool lnr)
        {
            _lnr = lnr;
        }

        /// <summary>
        /// An unknown number throws KeyNotFoundException, which Run reports as a bad command.
        /// </summary>
        public PlayerController Player(int n) => _players[n];

        public void Start()
        {
            if (_lnr)
            {
                // Loaded before the plug-in assembly, so the other mod is already present when the
                // plug-in components are created. Without --lnr it is never loaded.
                Assembly.Load("LycansNewRoles");
            }
            Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ReLoupKing.dll"));
            // Every type in the assembly that derives from BaseUnityPlugin is started, not only
            // the first one.
            foreach (Type type in plugins.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                // The attribute supplies the name and version for the log line and the GUID that
                // names the plug-in's GameObject.
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                new GameObject(info.GUID).AddComponent(type);
            }
            // Outfit receives each index 0..9, so slot i holds the texture named "outfit" + i,
            // which Describe later reports.
            ColorManager.Textures = Enumerable.Range(0, Outfits).Select(Outfit).ToArray();
            var manager = new GameObject("GameManager").AddComponent<GameManager>();
            manager.gameUI = new GameObject("GameUI").AddComponent<GameUI>();
            _gameUI = manager.gameUI;
            _gameState = new GameObject("GameState").AddComponent<GameState>();
            // Called by hand, as Fusion would do on spawn, before the first state change below.
            _gameState.Spawned();
            _previewCamera = new GameObject("PreviewCamera").AddComponent<PreviewCamera>();
            _gameState.ChangeState(GameState.EGameState.Lobby);
            if (_lnr)
            {
                // Runs only after the game objects exist, so the other mod's customization
                // component joins a scene that is already built.
                LnrHost.Start();
            }
        }

        /// <summary>
        /// A placeholder outfit: mid grey, with each slot's game colour in its TextureTinter region.
        /// </summary>
        private static Texture Outfit(int index)
        {
            // The name is what TextureTinter.BaseOf and Describe read back, for example "outfit2"
            // for index 2.
            var texture = new Texture2D(OutfitSize, OutfitSize, TextureFormat.RGBA32, false) { name = "outfit" + index };
            // Starts fully grey and opaque. Only the region rectangles below are recoloured.
            var pixels = Enumerable.Repeat(new Color32(128, 128, 128, 255), OutfitSize * OutfitSize).ToArray();
            foreach (var region in TextureTinter.Regions)
            {
                // Uses the first palette entry of the region's slot, so sampling any region of a
                // fresh outfit gives the game's own colour.
                Rgb game = Catalog.Palette(region.Slot)[0];
                // Bounds are inclusive and scaled with integer division. For example, MinX 80 and
                // MaxX 159 give 80*256/2048 = 10 and 159*256/2048 = 19, so pixels 10 to 19 are
                // painted.
                for (int y = region.MinY * OutfitSize / 2048; y <= region.MaxY * OutfitSize / 2048; y++)
                    for (int x = region.MinX * OutfitSize / 2048; x <= region.MaxX * OutfitSize / 2048; x++)
                        pixels[y * OutfitSize + x] = new Color32(game.R, game.G, game.B, 255);
            }
            // Rows start at the bottom, as in the texture stub, so y counts upward from row 0.
            texture.SetPixels32(pixels);
            return texture;
        }

        /// <summary>Runs one command; false once the host quits.</summary>
        public bool Run(string line)
        {
            // Empty entries are dropped, so repeated spaces do no harm. A blank line yields no
            // words and is ignored.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
            {
                return true;
            }
            try
            {
                switch (a[0])
                {
                    // The form is "join n id", with an optional fourth word "wolf" that spawns the
                    // player as a wolf.
                    case "join": Join(int.Parse(a[1]), a[2], a.Length > 3 && a[3] == "wolf"); break;
                    // Replaces only the ID and keeps the current username, sending it through the
                    // same RPC a client would use.
                    case "id": Player(int.Parse(a[1])).Rpc_DefinePlayerData(new NetworkPlayerData(a[2], Player(int.Parse(a[1])).PlayerData.Username)); break;
                    // Sets the flag first, then rebuilds the model for the same state.
                    case "wolf": Player(int.Parse(a[1])).IsWolf = a[2] == "on"; Player(int.Parse(a[1])).UpdateModel(a[2] == "on"); break;
                    case "leave": Leave(int.Parse(a[1])); break;
                    // The state name is matched case-insensitively. An unknown name throws
                    // ArgumentException, which the filter below catches.
                    case "state": _gameState.ChangeState(Enum.Parse<GameState.EGameState>(a[1], true)); break;
                    case "mirror": _gameUI.ShowPregameShortcutSkin(a[1] == "on"); break;
                    case "preview": if (a[1] == "on") _previewCamera.DisplayPreviewCamera(true); else _previewCamera.DisableCamera(); break;
                    case "key": Input.QueueKey(Enum.Parse<KeyCode>(a[1], true)); break;
                    case "scroll": Input.QueueScroll(Number(a[1])); break;
                    case "point": Input.PointAt(Find(a[1]), Number(a[2]), Number(a[3])); break;
                    case "press": Input.Press(); break;
                    case "release": Input.Release(); break;
                    // Takes everything after "clipboard " from the trimmed line, since the word
                    // has 9 characters and index 10 skips the space. "clipboard #FF8800" sets
                    // "#FF8800". A bare "clipboard" empties the buffer.
                    case "clipboard": GUIUtility.systemCopyBuffer = line.Trim().Length > 9 ? line.Trim().Substring(10) : string.Empty; break;
                    // Steps the engine n times. Zero or a negative count steps nothing.
                    case "frames": for (int i = int.Parse(a[1]); i > 0; i--) Engine.Step(); break;
                    case "show": Show(); break;
                    // The when guards make these cases fall through to the unknown-command default
                    // when the host runs without --lnr.
                    case "lnr" when _lnr: LnrHost.Run(a, _players); break;
                    // Night vision changes what the viewer sees, so every illusion is refreshed,
                    // not only this player's.
                    case "nightvision" when _lnr: Player(int.Parse(a[1])).PlayerEffectManager.NightVision = a[2] == "on"; LnrHost.UpdateIllusions(_players); break;
                    // Returning false tells the caller to stop reading commands.
                    case "quit": Engine.Quit(); return false;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                Console.WriteLine($"bad command: {line} ({e.Message})");
            }
            return true;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same whatever the machine's locale.
        /// </summary>
        private static float Number(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The first player to join is the local one; its client then sends its player data.</summary>
        private void Join(int n, string id, bool wolf)
        {
            var player = new GameObject("Player" + n).AddComponent<PlayerController>();
            player.Ref = PlayerRef.FromIndex(n);
            player.Index = n;
            player.IsWolf = wolf;
            // Checked before the new player is added: only a join into an empty table becomes
            // local, so after everyone has left, the next join is local again.
            if (_players.Count == 0)
            {
                player.HasInputAuthority = true;
                PlayerController.Local = player;
                player.LocalCameraHandler.PovPlayer = player;
            }
            // Stored before the registry call and the RPC below, so the table already holds the
            // player while they run.
            _players[n] = player;
            if (_lnr)
            {
                LnrHost.Register(player);
            }
            player.UpdateModel(wolf);
            // The username is always "Player" + n. The id command later keeps it.
            player.Rpc_DefinePlayerData(new NetworkPlayerData(id, "Player" + n));
        }

        private void Leave(int n)
        {
            PlayerController player = Player(n);
            // Despawned runs as Fusion would run it before the object goes away. The other mod's
            // registry entry is dropped last, using the Ref still held by the player.
            player.Despawned();
            UnityEngine.Object.Destroy(player.gameObject);
            _players.Remove(n);
            if (_lnr)
            {
                LnrHost.Remove(player.Ref);
            }
        }

        /// <summary>
        /// Unity's Transform.Find returns null while the HUD has not been built, and Show and Find
        /// check for that.
        /// </summary>
        private Transform Panel => _gameUI.transform.Find("Canvas/ReLoupKingHUD");

        /// <summary>The element under the panel whose name path ends with the given path.</summary>
        private RectTransform Find(string path)
        {
            var found = new List<Transform>();
            void Walk(Transform t, string at)
            {
                if (at.EndsWith("/" + path)) found.Add(t);
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), at + "/" + t.GetChild(i).name);
            }
            // A missing panel throws ArgumentException, which Run reports as a bad command.
            Walk(Panel ?? throw new ArgumentException("the panel was never shown"), string.Empty);
            return found.Count == 1 ? (RectTransform)found[0] : throw new ArgumentException($"{found.Count} elements match {path}");
        }

        /// <summary>
        /// The panel's active texts in order (one line a horizontal row), then a line a player.
        /// </summary>
        private void Show()
        {
            // An inactive panel prints nothing, but the player lines still follow.
            if (Panel != null && Panel.gameObject.activeInHierarchy)
            {
                ShowTexts(Panel);
            }
            foreach (var (n, player) in _players)
            {
                // The true argument includes inactive children, so the skinned renderer is found
                // even while the model is hidden.
                Console.WriteLine($"player {n} id={player.PlayerData.ID} {Describe(player.GetComponentInChildren<SkinnedMeshRenderer>(true))}");
            }
            if (_lnr)
            {
                LnrHost.Show();
            }
        }

        private static void ShowTexts(Transform t)
        {
            // An inactive node hides its whole subtree.
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            // A node with a HorizontalLayoutGroup prints all its descendant texts on one line and
            // stops recursing. Any other node prints only its own text, then visits its children.
            bool row = t.GetComponent<HorizontalLayoutGroup>() != null;
            // Drops empty texts and strips rich-text tags that contain no angle brackets, so
            // "<b>Hair</b> 3" prints as "Hair 3".
            string text = string.Join(" ", (row ? Texts(t) : new[] { t.GetComponent<TMP_Text>() })
                .Where(x => x != null && x.text.Length > 0).Select(x => Regex.Replace(x.text, "<[^<>]*>", string.Empty)));
            if (text.Length > 0)
            {
                Console.WriteLine(text);
            }
            for (int i = 0; !row && i < t.childCount; i++)
            {
                ShowTexts(t.GetChild(i));
            }
        }

        /// <summary>
        /// Visits depth first, a node before its children, and skips inactive subtrees, so a row's
        /// texts come out in hierarchy order.
        /// </summary>
        private static IEnumerable<TMP_Text> Texts(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            if (t.GetComponent<TMP_Text>() is TMP_Text own) yield return own;
            for (int i = 0; i < t.childCount; i++)
                foreach (TMP_Text x in Texts(t.GetChild(i))) yield return x;
        }

        /// <summary>The texture's base, the colours at the centre of each TextureTinter region, and the hair piece.</summary>
        internal static string Describe(Renderer renderer)
        {
            // The material's main texture must be a Texture2D, or the cast throws.
            var texture = (Texture2D)renderer.sharedMaterial.mainTexture;
            Color32[] pixels = texture.GetPixels32();
            var line = "texture=" + TextureTinter.BaseOf(texture).name;
            foreach (var region in TextureTinter.Regions)
            {
                // Takes the centre of the region in 2048 space and scales it to this texture. With
                // a 256 texture and MinY 800, MaxY 900: the centre 850 becomes 850*256/2048 = 106,
                // so the row offset is 106*width.
                Color32 c = pixels[(region.MinY + region.MaxY) / 2 * texture.height / 2048 * texture.width + (region.MinX + region.MaxX) / 2 * texture.width / 2048];
                // Each channel prints as two upper-case hex digits, giving #RRGGBB.
                line += $" {region.Name}=#{c.r:X2}{c.g:X2}{c.b:X2}";
            }
            MeshRenderer piece = renderer.GetComponentInChildren<MeshRenderer>(true);
            // With no piece, default is never printed, because the line then says "none".
            Color32 hair = piece != null ? piece.sharedMaterial.color : default;
            return line + " hairstyle=" + (piece != null ? $"#{hair.r:X2}{hair.g:X2}{hair.b:X2}" : "none");
        }
    }
}
