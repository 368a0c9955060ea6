/*
 * Drives the game through a Game instance and checks, through rendered UI trees and direct
 * Transform lookups, that a cover image is placed behind the splash, main menu and loading screen,
 * that the menu subtitle is replaced with a fixed title and that a title banner is added. The
 * later tests build bare canvases with Ui, Node, Label and Picture, then run
 * WildHuntMenuController through Apply to probe how the subtitle is found and where the banner
 * lands. Png and Chunk write a real PNG file so that a cover placed beside the plugin assembly can
 * be loaded, and that file is deleted again so the other tests see the embedded cover.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BangBangExample;
using BangBangMod;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BangBangTests
{
    public class MenuTests
    {
        /// <summary>
        /// Text that every replaced subtitle and the banner must show; its absence from all output
        /// is how the disabled-setting test proves nothing was rewritten.
        /// </summary>
        private const string Title = "ДИКАЯ ОХОТА";

        [Fact]
        public void SplashHasTheDimmedCoverAsItsCanvasFirstChild()
        {
            using var game = new Game();
            Assert.Contains("SplashCanvas\n    WildHunt_BootSplashBg [image: WildHuntCoverSprite, alpha 0.55]\n    Background [image: splash_bkg]", game.Output.ToString());
        }

        [Fact]
        public void MenuHasCoverFirstAndBannerAndHidesItWhileAScreenIsOpen()
        {
            using var game = new Game();
            Transform canvas = game.Host.Menu.CanvasRoot.transform;
            // UGUI draws children in sibling order, so index 0 is what keeps the cover behind
            // every other menu element.
            Transform cover = canvas.GetChild(0);
            Assert.Equal("WildHunt_FullScreenCover", cover.name);
            Assert.Same(WildHuntAssets.CoverSprite, cover.Find("WildHunt_Photo").GetComponent<Image>().sprite);
            string menu = Screens.Render(canvas.gameObject);
            Assert.Contains($"ExpansionSubtitle \"{Title}\"", menu);
            Assert.Contains($"WildHunt_TitleText \"{Title}\"", menu);
            Assert.DoesNotContain("Deep North", menu);

            // Opening each screen must hide the cover, and "back" must bring it back as the
            // Canvas's first child; running two screens in a row shows that hiding and restoring
            // work more than once.
            foreach (string screen in new[] { "characters", "credits" })
            {
                Assert.DoesNotContain("WildHunt_FullScreenCover", game.Run(screen));
                Assert.Contains("Canvas\n  WildHunt_FullScreenCover", game.Run("back"));
            }
            // Pushing Background ahead of the cover means the next "back" has to put the cover at
            // index 0 again by itself, not just re-enable it.
            canvas.Find("Background").SetSiblingIndex(0);
            game.Run("back");
            Assert.Equal(0, cover.GetSiblingIndex());
        }

        [Fact]
        public void LoadingScreenShowsTheCover()
        {
            using var game = new Game();
            game.Run("play");
            // includeInactive also finds images that are hidden at this moment, and ToDictionary
            // throws on a repeated name, so each of the three names must occur only once under the
            // loading screen root.
            var images = game.Host.Hud.LoadingScreenRoot.GetComponentsInChildren<Image>(true).ToDictionary(i => i.name);
            Assert.Same(WildHuntAssets.CoverSprite, images["Bkg"].sprite);
            Assert.Same(WildHuntAssets.CoverSprite, images["LoadingImage"].sprite);
            Assert.Equal(Color.white, images["Bkg"].color);
            // The progress bar keeps its own sprite; only the background and the loading art take
            // the cover.
            Assert.NotSame(WildHuntAssets.CoverSprite, images["LoadingProgress"].sprite);
        }

        [Fact]
        public void SettingOffLeavesSplashMenuAndLoadingScreenAlone()
        {
            using var game = new Game("EnableCustomMenuCover = false");
            // Visits every place the cover would appear: a screen and back on the menu, then the
            // loading screen on play.
            game.Run("characters", "back", "play");
            string output = game.Output.ToString();
            Assert.DoesNotContain("WildHunt_", output);
            Assert.DoesNotContain("WildHuntCoverSprite", output);
            Assert.DoesNotContain(Title, output);
            Assert.Contains("ExpansionSubtitle \"Deep North\"", output);
            Assert.Contains("LoadingImage [image: loading_art]", output);
            // With the setting off the controller is not attached at all, rather than attached and
            // idle.
            Assert.Null(game.Host.Menu.GetComponent<WildHuntMenuController>());
        }

        [Fact]
        public void SubtitleIsFoundByLabelTextByNameAndByALogoChildImage()
        {
            using var game = new Game();

            var (menu, _) = Ui();
            // Only its text can mark Caption as the subtitle; the banner then takes the label's
            // parent and its anchored position, here (0, -40).
            var byText = Label("Caption", menu.transform, "Ashlands update", -40f);
            Transform banner = Apply(menu);
            Assert.Equal(Title, byText.text);
            Assert.Same(menu.transform, banner.parent);
            Assert.Equal(new Vector2(0f, -40f), ((RectTransform)banner).anchoredPosition);

            (menu, _) = Ui();
            var byName = Label("SubLogo", menu.transform, "whatever", 0f);
            // Tagline's unrelated text must survive, which shows that labels are picked by name or
            // text rather than all rewritten.
            var plain = Label("Tagline", menu.transform, "Play now", 0f);
            Apply(menu);
            Assert.Equal(Title, byName.text);
            Assert.Equal("Play now", plain.text);

            (menu, _) = Ui();
            Transform logo = Picture("Logo", menu.transform, 0f).transform;
            // Both child images sit at y -50, yet only Art is hidden while Glow and the logo's own
            // image stay on, so just one child image counts as the subtitle, and the banner takes
            // its place under the logo.
            var sub = Picture("Art", logo, -50f);
            var glow = Picture("Glow", logo, -50f);
            banner = Apply(menu);
            Assert.False(sub.enabled);
            Assert.True(glow.enabled);
            Assert.True(logo.GetComponent<Image>().enabled);
            Assert.Same(logo, banner.parent);
            Assert.Equal(new Vector2(0f, -50f), ((RectTransform)banner).anchoredPosition);
        }

        [Fact]
        public void BannerGoesUnderTheLogoWithoutASubtitleElseAboveTheMenu()
        {
            using var game = new Game();
            var (menu, canvas) = Ui();
            Transform logo = Picture("Logo", menu.transform, 0f).transform;
            // With a logo but no subtitle, the banner hangs under the logo at (0, -78).
            Transform banner = Apply(menu);
            Assert.Same(logo, banner.parent);
            Assert.Equal(new Vector2(0f, -78f), ((RectTransform)banner).anchoredPosition);
            // The cover lands ahead of the Background that Ui created first.
            Assert.Equal("WildHunt_FullScreenCover", canvas.GetChild(0).name);

            (menu, _) = Ui();
            // With neither a logo nor a subtitle, the banner is placed on the menu itself at (0,
            // 230).
            banner = Apply(menu);
            Assert.Same(menu.transform, banner.parent);
            Assert.Equal(new Vector2(0f, 230f), ((RectTransform)banner).anchoredPosition);
        }

        [Fact]
        public void CoverFileBesideTheDllReplacesTheEmbeddedCoverAndSetsTheRatio()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(BangBangPlugin).Assembly.Location), "WildHuntCover.png");
            // The file is written before the Game starts, so the cover is read during start; 6 by
            // 2 pixels gives the ratio 6 / 2 = 3, checked below to three decimals.
            File.WriteAllBytes(path, Png(6, 2));
            try
            {
                using var game = new Game();
                Assert.Equal(6, WildHuntAssets.CoverTexture.width);
                Assert.Equal(2, WildHuntAssets.CoverTexture.height);
                var photo = game.Host.Menu.CanvasRoot.transform.GetChild(0).Find("WildHunt_Photo");
                Assert.Equal(3f, photo.GetComponent<AspectRatioFitter>().aspectRatio, 3);
            }
            finally { File.Delete(path); }
        }

        private static (GameObject menu, Transform canvas) Ui()
        {
            // Mirrors the order of a real menu canvas, Background first and then MainMenu, so the
            // cover has to be inserted ahead of an existing child.
            var canvas = Node("Canvas", null);
            canvas.AddComponent<Canvas>();
            Node("Background", canvas.transform);
            return (Node("MainMenu", canvas.transform), canvas.transform);
        }

        private static Transform Apply(GameObject menu)
        {
            // Single throws unless exactly one banner exists anywhere under the menu's parent,
            // inactive ones included, so every call also checks that the controller made exactly
            // one banner.
            new GameObject("fs").AddComponent<WildHuntMenuController>().Initialize(null, menu);
            return menu.transform.parent.GetComponentsInChildren<Transform>(true).Single(t => t.name == "WildHunt_TitleBanner");
        }

        private static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            // Adding RectTransform replaces the plain Transform, which lets callers set
            // anchoredPosition; with a null parent the node stays a scene root.
            go.AddComponent<RectTransform>().SetParent(parent, false);
            return go;
        }

        private static TextMeshProUGUI Label(string name, Transform parent, string text, float y)
        {
            var go = Node(name, parent);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, y);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        private static Image Picture(string name, Transform parent, float y)
        {
            var go = Node(name, parent);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, y);
            return go.AddComponent<Image>();
        }

        private static byte[] Png(int w, int h)
        {
            // Each PNG scanline is one filter-type byte followed by three bytes per RGB pixel; all
            // zeros mean no filtering and black pixels, so 6 by 2 gives 2 * (1 + 18) = 38 bytes
            // before zlib compression.
            var raw = new byte[h * (1 + w * 3)];
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(raw);
            var png = new MemoryStream();
            // The fixed PNG file signature that every PNG file must begin with.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // Width and height are big-endian 32-bit fields with only the low byte filled, so both
            // must stay under 256; the trailing bytes set 8-bit depth and RGB colour with the
            // default compression, filter and interlace methods.
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            // A chunk's CRC covers the type name and the data, but not the length field.
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint c = ~0u;
            // Bitwise CRC-32 with the reflected polynomial that PNG uses; the register starts at
            // all ones, and its inverse is what gets written.
            foreach (byte b in body) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            Be(s, (uint)data.Length);
            s.Write(body);
            Be(s, ~c);
        }

        /// <summary>
        /// PNG stores every multi-byte integer big-endian, most significant byte first.
        /// </summary>
        private static void Be(Stream s, uint v) => s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
    }
}
