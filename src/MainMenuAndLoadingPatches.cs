/*
 * Helpers that reach private fields of the main-menu and HUD objects through reflection and put
 * the cover art in place. FieldInfo handles are looked up once, and each use checks them for null,
 * so a field that is not found makes that step do nothing. ApplyToFejdStartup attaches or reuses
 * one WildHuntMenuController on the startup object and hands it the main menu, while
 * ApplyToHudLoadingScreen swaps loading-screen sprites directly. IsCharacterOrCreditsScreenOpen is
 * polled by the controller each frame to decide whether its cover is shown.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace BangBangMod
{
    public static class MainMenuAndLoadingPatches
    {
        /// <summary>
        /// AccessTools.Field returns null when no such field exists; every reader below checks for
        /// that before calling GetValue.
        /// </summary>
        private static readonly FieldInfo s_fsMainMenuField = AccessTools.Field(typeof(FejdStartup), "m_mainMenu");
        private static readonly FieldInfo s_fsCharSelectField = AccessTools.Field(typeof(FejdStartup), "m_characterSelectScreen");
        private static readonly FieldInfo s_fsCreditsField = AccessTools.Field(typeof(FejdStartup), "m_creditsPanel");
        private static readonly FieldInfo s_hudLoadingImgField = AccessTools.Field(typeof(Hud), "m_loadingImage");
        private static readonly FieldInfo s_hudLoadingScreenField = AccessTools.Field(typeof(Hud), "m_loadingScreen");

        /// <summary>
        /// May run more than once, from both the Start and the SetupGui postfixes; GetComponent
        /// before AddComponent keeps a single controller per object, and Initialize is called on it
        /// each time.
        /// </summary>
        internal static void ApplyToFejdStartup(FejdStartup fs)
        {
            if (fs == null || !BangBangPlugin.EnableCustomMenuCover.Value) return;
            WildHuntAssets.EnsureCoverSpriteLoaded();
            if (WildHuntAssets.CoverSprite == null) return;

            var mainMenu = s_fsMainMenuField != null ? s_fsMainMenuField.GetValue(fs) as GameObject : null;
            if (mainMenu == null) return;

            var controller = fs.gameObject.GetComponent<WildHuntMenuController>();
            if (controller == null)
            {
                controller = fs.gameObject.AddComponent<WildHuntMenuController>();
            }
            controller.Initialize(fs, mainMenu);
        }

        internal static void ApplyToHudLoadingScreen(Hud hud)
        {
            if (hud == null || !BangBangPlugin.EnableCustomMenuCover.Value) return;
            WildHuntAssets.EnsureCoverSpriteLoaded();
            if (WildHuntAssets.CoverSprite == null) return;

            try
            {
                // The as-casts yield null if the field holds another type, and that branch is then
                // skipped.
                var loadingImage = s_hudLoadingImgField != null ? s_hudLoadingImgField.GetValue(hud) as Image : null;
                if (loadingImage != null)
                {
                    loadingImage.sprite = WildHuntAssets.CoverSprite;
                    loadingImage.color = Color.white;
                    loadingImage.preserveAspect = false;
                }

                var loadingScreen = s_hudLoadingScreenField != null ? s_hudLoadingScreenField.GetValue(hud) as CanvasGroup : null;
                if (loadingScreen != null)
                {
                    // includeInactive is true, so hidden children are covered too; names are
                    // lowercased first, so an object named "LoadingBkg" matches through "bkg".
                    foreach (var img in loadingScreen.GetComponentsInChildren<Image>(true))
                    {
                        if (img == null) continue;
                        string objName = img.gameObject.name.ToLowerInvariant();
                        if (objName.Contains("bkg") || objName.Contains("background") || objName.Contains("loadingimage"))
                        {
                            img.sprite = WildHuntAssets.CoverSprite;
                            img.color = Color.white;
                            img.preserveAspect = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings, so HUD setup continues even if the swap
                // stops halfway.
                BangBangPlugin.ModLogger?.LogWarning("[WildHuntMenu] Loading screen patch warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the character-select or credits panel is active in the hierarchy,
        /// meaning it and all its parents are active; returns false for a null argument or when
        /// neither field is found.
        /// </summary>
        public static bool IsCharacterOrCreditsScreenOpen(FejdStartup fs)
        {
            if (fs == null) return false;

            var charSelect = s_fsCharSelectField != null ? s_fsCharSelectField.GetValue(fs) as GameObject : null;
            if (charSelect != null && charSelect.activeInHierarchy) return true;

            var credits = s_fsCreditsField != null ? s_fsCreditsField.GetValue(fs) as GameObject : null;
            if (credits != null && credits.activeInHierarchy) return true;

            return false;
        }
    }
}
