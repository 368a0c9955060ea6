/*
 * Main-menu component that draws a full-screen cover picture behind the menu and replaces the
 * expansion subtitle with a "ДИКАЯ ОХОТА" banner. Initialize stores the menu and runs both
 * builders; each one guards itself, so repeated Initialize calls do not duplicate the cover or the
 * banner. LateUpdate stays idle until Initialize has set m_fs and a cover was built. Each frame it
 * hides the cover while the character-select or credits screen is open and pins the cover back to
 * the first sibling slot. The subtitle search works only on lowercased object, text and sprite
 * names, and the last match wins.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BangBangMod
{
    public class WildHuntMenuController : MonoBehaviour
    {
        /// <summary>
        /// Written into every matched subtitle text and into both banner labels.
        /// </summary>
        private const string TitleText = "ДИКАЯ ОХОТА";

        private FejdStartup m_fs;
        private GameObject m_mainMenuRoot;
        /// <summary>
        /// Non-null once the cover is built, and that stops later builds.
        /// </summary>
        private GameObject m_coverRoot;
        private GameObject m_subtitleObj;
        /// <summary>
        /// Set only after the banner is built; once it is true, later Initialize calls skip the
        /// subtitle search.
        /// </summary>
        private bool m_subtitleReplaced;

        /// <summary>
        /// m_fs and m_mainMenuRoot are overwritten on each call; the builders return early after
        /// their first successful run.
        /// </summary>
        public void Initialize(FejdStartup fs, GameObject mainMenuGo)
        {
            m_fs = fs;
            m_mainMenuRoot = mainMenuGo;
            BuildFullScreenCoverBackground(mainMenuGo);
            ReplaceExpansionTitleWithWildHunt(mainMenuGo);
        }

        private void BuildFullScreenCoverBackground(GameObject mainMenuGo)
        {
            // Without a sprite nothing is built, m_coverRoot stays null and LateUpdate does
            // nothing.
            if (m_coverRoot != null || WildHuntAssets.CoverSprite == null) return;

            // The cover parents to the nearest Canvas up the tree, so it fills the whole screen
            // rather than just the menu panel; with no canvas it falls back to the menu object.
            var canvas = mainMenuGo.GetComponentInParent<Canvas>();
            Transform parent = canvas != null ? canvas.transform : mainMenuGo.transform;

            // Dark backdrop behind everything
            m_coverRoot = new GameObject("WildHunt_FullScreenCover");
            var rootRect = m_coverRoot.AddComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            StretchToParent(rootRect);
            // First sibling draws first, putting the cover behind the menu; LateUpdate restores
            // this if the order changes.
            rootRect.SetSiblingIndex(0);

            var backdrop = m_coverRoot.AddComponent<Image>();
            backdrop.color = new Color(0.04f, 0.04f, 0.06f, 1f);
            backdrop.raycastTarget = false;

            // Cover photo, filling the screen while keeping its aspect
            var photoGo = new GameObject("WildHunt_Photo");
            var photoRect = photoGo.AddComponent<RectTransform>();
            photoRect.SetParent(rootRect, false);
            StretchToParent(photoRect);

            var photo = photoGo.AddComponent<Image>();
            photo.sprite = WildHuntAssets.CoverSprite;
            photo.color = Color.white;
            photo.raycastTarget = false;

            // EnvelopeParent grows the photo until it covers the parent on both axes at the set
            // aspect: a 1920x1080 texture gives 1.777, and in a 1600x1200 parent the photo becomes
            // about 2133x1200, running past the left and right edges.
            var fitter = photoGo.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            var coverTex = WildHuntAssets.CoverTexture;
            // The height check avoids dividing by zero; without a usable texture the ratio falls
            // back to 1.5.
            if (coverTex != null && coverTex.height > 0)
            {
                fitter.aspectRatio = (float)coverTex.width / coverTex.height;
            }
            else
            {
                fitter.aspectRatio = 1.5f;
            }

            // Left-side shade so the menu buttons stay readable
            var shadeGo = new GameObject("WildHunt_MenuReadabilityShade");
            var shadeRect = shadeGo.AddComponent<RectTransform>();
            shadeRect.SetParent(rootRect, false);
            shadeRect.anchorMin = Vector2.zero;
            // Anchors span the left 38% of the width and the full height.
            shadeRect.anchorMax = new Vector2(0.38f, 1f);
            shadeRect.offsetMin = Vector2.zero;
            shadeRect.offsetMax = Vector2.zero;

            var shade = shadeGo.AddComponent<Image>();
            shade.sprite = BuildHorizontalGradientSprite();
            // The color multiplies the gradient, so the shade's alpha is 0.58 at the left edge,
            // falling to 0 at its right edge.
            shade.color = new Color(0f, 0f, 0f, 0.58f);
            shade.raycastTarget = false;
        }

        private static void StretchToParent(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds a new 64x4 white texture whose alpha is (1 - t)^1.6, where t = px / 63: px 0
        /// gives 1, px 63 gives 0, and t 0.5 gives about 0.33, so it fades faster than linearly.
        /// Clamp wrapping stops the opaque edge from bleeding into the clear edge when sampled.
        /// </summary>
        private static Sprite BuildHorizontalGradientSprite()
        {
            int width = 64;
            int height = 4;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            var pixels = new Color[width * height];
            for (int px = 0; px < width; px++)
            {
                float t = (float)px / (width - 1);
                float alpha = Mathf.Pow(1f - t, 1.6f);
                for (int py = 0; py < height; py++)
                {
                    // Row-major index: each of the 4 rows gets the same alpha for a given column.
                    pixels[py * width + px] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            // The sprite covers the whole texture with a centered pivot.
            return Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
        }

        private void ReplaceExpansionTitleWithWildHunt(GameObject mainMenuGo)
        {
            if (m_subtitleReplaced) return;

            // The search starts at the canvas so that subtitles outside the menu panel are found
            // too.
            var canvas = mainMenuGo.GetComponentInParent<Canvas>();
            Transform searchRoot = canvas != null ? canvas.transform : mainMenuGo.transform;
            Transform logo = null;
            Transform subtitle = null;
            TMP_FontAsset font = null;

            // Replace text-based expansion subtitles
            foreach (var text in searchRoot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null) continue;
                // The first font found is kept for the banner so it matches the menu; if none is
                // found, the labels keep TextMeshPro's default.
                if (font == null && text.font != null) font = text.font;

                // Null text is treated as empty. Every match is rewritten to TitleText, and the
                // last one becomes the banner anchor.
                string content = (text.text ?? "").ToLowerInvariant();
                string objName = text.gameObject.name.ToLowerInvariant();
                if (content.Contains("deep north") || content.Contains("ashlands") || content.Contains("mistlands") ||
                    content.Contains("hearth") || content.Contains("дальний север") || content.Contains("пепельные") ||
                    objName.Contains("deepnorth") || objName.Contains("ashlands") || objName.Contains("sublogo") ||
                    objName.Contains("expansion"))
                {
                    text.text = TitleText;
                    subtitle = text.transform;
                }
            }

            // Find the main game logo
            foreach (var t in searchRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                string objName = t.name.ToLowerInvariant();
                // Exact names only; the logo == null check keeps the first hit.
                if ((objName == "logo" || objName == "valheimlogo" || objName == "mainlogo") && logo == null)
                {
                    logo = t;
                }
            }

            // Hide image-based expansion subtitles
            foreach (var img in searchRoot.GetComponentsInChildren<Image>(true))
            {
                // Skips the cover's own backdrop, photo and shade so they are never hidden.
                if (img == null || img.gameObject == m_coverRoot) continue;
                if (m_coverRoot != null && img.transform.IsChildOf(m_coverRoot.transform)) continue;

                string objName = img.gameObject.name.ToLowerInvariant();
                string spriteName = (img.sprite != null ? img.sprite.name : "").ToLowerInvariant();

                // Exact logo names are accepted only if the name holds none of the expansion
                // fragments; this is used only when the Transform pass found no logo.
                bool isMainLogo = (objName == "logo" || spriteName == "valheim_logo" || spriteName == "logo")
                    && !objName.Contains("deep") && !objName.Contains("north") && !objName.Contains("ash") && !objName.Contains("mist")
                    && !objName.Contains("sub");
                if (isMainLogo && logo == null)
                {
                    logo = img.transform;
                }

                // Substring match on the object or sprite name; "north" is broad, so any name
                // containing it counts.
                bool isSubtitle = objName.Contains("deepnorth") || objName.Contains("deep_north") || objName.Contains("north") ||
                                  objName.Contains("ashland") || objName.Contains("mistland") || objName.Contains("hearth") ||
                                  objName.Contains("sublogo") || objName.Contains("update_logo") || objName.Contains("expansion") ||
                                  spriteName.Contains("deepnorth") || spriteName.Contains("deep_north") || spriteName.Contains("ashland") ||
                                  spriteName.Contains("mistland") || spriteName.Contains("sublogo");

                // Extra rule for images under the logo (not the logo itself): a child named with
                // logo, text or title, or sitting below y -10, counts as a subtitle unless it is a
                // glow, spark or smoke effect; for example, "SubText" at y -40 gets hidden.
                if (!isSubtitle && logo != null && img.transform != logo && img.transform.IsChildOf(logo))
                {
                    RectTransform imgRect = img.rectTransform;
                    if (imgRect != null &&
                        (objName.Contains("logo") || objName.Contains("text") || objName.Contains("title") || imgRect.anchoredPosition.y < -10f) &&
                        !objName.Contains("glow") && !objName.Contains("spark") && !objName.Contains("smoke"))
                    {
                        isSubtitle = true;
                    }
                }

                if (isSubtitle)
                {
                    subtitle = img.transform;
                    // Only the Image is disabled, so the object and its layout stay; the last
                    // hidden image becomes the banner anchor.
                    img.enabled = false;
                }
            }

            // Place the title banner where the subtitle was, under the logo, or above the menu
            Transform bannerParent;
            Vector2 bannerPosition = Vector2.zero;
            // Placement falls through three cases: into the subtitle's parent with its anchors
            // copied; else under the logo, 78 units below its center; else under the menu, 230
            // units above its center.
            if (subtitle != null)
            {
                bannerParent = subtitle.parent;
            }
            else if (logo != null)
            {
                bannerParent = logo;
                bannerPosition = new Vector2(0f, -78f);
            }
            else
            {
                bannerParent = mainMenuGo.transform;
                bannerPosition = new Vector2(0f, 230f);
            }

            m_subtitleObj = new GameObject("WildHunt_TitleBanner");
            var bannerRect = m_subtitleObj.AddComponent<RectTransform>();
            bannerRect.SetParent(bannerParent, false);
            // If the subtitle is a plain Transform rather than a RectTransform, the cast is null
            // and the banner keeps its default rect settings.
            if (subtitle != null)
            {
                var subtitleRect = subtitle as RectTransform;
                if (subtitleRect != null)
                {
                    bannerRect.anchorMin = subtitleRect.anchorMin;
                    bannerRect.anchorMax = subtitleRect.anchorMax;
                    bannerRect.pivot = subtitleRect.pivot;
                    bannerRect.anchoredPosition = subtitleRect.anchoredPosition;
                }
            }
            else
            {
                bannerRect.anchorMin = new Vector2(0.5f, 0.5f);
                bannerRect.anchorMax = new Vector2(0.5f, 0.5f);
                bannerRect.pivot = new Vector2(0.5f, 0.5f);
                bannerRect.anchoredPosition = bannerPosition;
            }
            // The same 720x84 box is used in every placement case.
            bannerRect.sizeDelta = new Vector2(720f, 84f);

            // Drop shadow
            var shadow = AddTitleLabel(bannerRect, "WildHunt_TitleShadow", font, new Vector2(3f, -3f));
            shadow.color = new Color(0.03f, 0.01f, 0.01f, 0.92f);

            // Main title with a gold-to-red gradient
            var title = AddTitleLabel(bannerRect, "WildHunt_TitleText", font, Vector2.zero);
            // The vertex gradient shows only with enableVertexGradient on; its corners run gold at
            // the top to red at the bottom.
            title.enableVertexGradient = true;
            var top = new Color(1f, 0.9f, 0.55f, 1f);
            var bottom = new Color(0.92f, 0.32f, 0.14f, 1f);
            title.colorGradient = new VertexGradient(top, top, bottom, bottom);

            m_subtitleReplaced = true;
            BangBangPlugin.ModLogger?.LogInfo("[WildHuntMenu] Applied custom 'ДИКАЯ ОХОТА' cover & title on Main Menu!");
        }

        /// <summary>
        /// Stretches the label over its parent with equal min and max offsets, so it is shifted
        /// without being resized; the font is replaced only when one was found.
        /// </summary>
        private static TextMeshProUGUI AddTitleLabel(RectTransform parent, string name, TMP_FontAsset font, Vector2 offset)
        {
            var go = new GameObject(name);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offset;
            rect.offsetMax = offset;

            var label = go.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = TitleText;
            label.fontSize = 42f;
            label.fontStyle = FontStyles.Bold;
            label.characterSpacing = 10f;
            label.alignment = TextAlignmentOptions.Center;
            // NoWrap keeps the title on one line even if it runs wider than the 720-unit box.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// SetActive is called only when the state must change: for example, with credits open
        /// screenOpen is true, and if activeSelf is also true, the cover is hidden.
        /// </summary>
        private void LateUpdate()
        {
            if (m_coverRoot == null || m_fs == null) return;

            bool screenOpen = MainMenuAndLoadingPatches.IsCharacterOrCreditsScreenOpen(m_fs);
            if (m_coverRoot.activeSelf == screenOpen)
            {
                m_coverRoot.SetActive(!screenOpen);
            }

            // If other UI was inserted ahead of the cover, it is moved back to index 0 so it stays
            // behind the menu.
            if (m_coverRoot.transform.GetSiblingIndex() != 0)
            {
                m_coverRoot.transform.SetSiblingIndex(0);
            }
        }
    }
}
