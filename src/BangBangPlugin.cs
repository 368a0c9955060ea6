/*
 * Plugin entry point that sets up the mod in Awake and themes the start-up screens through Harmony
 * postfixes. Awake binds the config entries, registers Russian and English strings, calls the
 * cover and music loaders, subscribes boss registration to Jotunn's vanilla-prefab event, and
 * applies every Harmony patch class in the assembly. Each patch class is applied on its own, so
 * one that fails is logged and the rest still apply. OnDestroy removes the event handler and every
 * patch made under the plugin GUID. The postfix classes below read EnableCustomMenuCover.Value, so
 * they depend on Awake having bound it first.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace BangBangMod
{
    /// <summary>
    /// BepInPlugin registers the plugin under the constants below, and BepInDependency makes
    /// BepInEx load Jotunn before this plugin.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class BangBangPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID in Awake, so UnpatchSelf in OnDestroy removes only
        /// patches made under this ID.
        /// </summary>
        public const string PluginGUID = "com.ixdatix.bangbang.wildhunt";
        public const string PluginName = "BangBang - Дикая охота";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so the static patch classes and helpers can log through it; it is null until
        /// Awake runs, which is why other code calls it with ?.
        /// </summary>
        internal static ManualLogSource ModLogger;

        // --- Config Entries ---
        public static ConfigEntry<float> NightRaidChance;
        public static ConfigEntry<bool> RequireEikthyrDefeated;
        public static ConfigEntry<float> BaseBossHealth;
        public static ConfigEntry<float> BaseKatanaSlashDamage;
        public static ConfigEntry<float> BaseRevolverDamage;
        public static ConfigEntry<float> ProgressionMultiplierScale;
        public static ConfigEntry<float> BossMusicVolume;
        public static ConfigEntry<string> CustomMusicFileName;

        /// <summary>
        /// Gate checked by every cover patch and helper before it touches any UI.
        /// </summary>
        public static ConfigEntry<bool> EnableCustomMenuCover;

        /// <summary>
        /// Stays null if Harmony construction throws, which is why OnDestroy checks it before
        /// unpatching.
        /// </summary>
        private Harmony m_harmony;

        /// <summary>
        /// Order matters: configs are bound first because the loaders and patches read them, and
        /// patches come last so they see bound entries.
        /// </summary>
        private void Awake()
        {
            ModLogger = Logger;

            // Bind Configs
            BindConfigs();

            // Localize boss name & event strings
            RegisterLocalizations();

            // Load the cover image and start loading the boss music
            WildHuntAssets.EnsureCoverSpriteLoaded();
            // Passes the plugin component as the host; the FejdStartup.Start postfix calls this
            // again with the menu component.
            WildHuntAssets.StartLoadingBossMusic(this);

            // Register custom prefabs and items when vanilla prefabs are available
            PrefabManager.OnVanillaPrefabsAvailable += WildHuntBossModule.RegisterBossAndWeapons;

            // Apply standard Harmony patches automatically!
            try
            {
                m_harmony = new Harmony(PluginGUID);
                // Scans every type in this assembly, including the patch classes nested in no
                // class at all, such as those at the end of this file.
                var patchTypes = typeof(BangBangPlugin).Assembly.GetTypes();
                foreach (var t in patchTypes)
                {
                    // inherit is false, so only classes carrying HarmonyPatch directly are
                    // patched; all other types are skipped.
                    var attributes = t.GetCustomAttributes(typeof(HarmonyPatch), false);
                    if (attributes != null && attributes.Length > 0)
                    {
                        // The per-class try lets one broken patch be logged by class name while
                        // the loop goes on; the outer catch covers Harmony construction or the
                        // type scan failing.
                        try
                        {
                            m_harmony.CreateClassProcessor(t).Patch();
                        }
                        catch (Exception patchEx)
                        {
                            Logger.LogError($"[BangBang] Harmony patch failed on {t.Name}: {patchEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[BangBang] Harmony initialization error: {ex}");
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded! Готовься к ночной 'Дикой охоте'!");
        }

        /// <summary>
        /// Removing the handler keeps Jotunn from calling boss registration after the plugin is
        /// gone; UnpatchSelf reverts only patches made under PluginGUID.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe to prevent memory leaks
            PrefabManager.OnVanillaPrefabsAvailable -= WildHuntBossModule.RegisterBossAndWeapons;
            if (m_harmony != null)
            {
                m_harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Config.Bind returns the value saved in the config file under the same section and key,
        /// or writes the default if none exists, so renaming a section or key resets the user's
        /// setting.
        /// </summary>
        private void BindConfigs()
        {
            // A fraction per night; the default 0.6 is the 60% the description gives.
            NightRaidChance = Config.Bind(
                "1. Событие Дикая охота (Wild Hunt Raid)",
                "NightRaidChance",
                0.6f,
                "Шанс начала набега 'Дикая охота' каждую ночь (0.60 = 60% каждую ночь)."
            );

            RequireEikthyrDefeated = Config.Bind(
                "1. Событие Дикая охота (Wild Hunt Raid)",
                "RequireEikthyrDefeated",
                true,
                "Если true — Олень начинает мстить по ночам после убийства первого босса Эйктюра (defeated_eikthyr)."
            );

            BaseBossHealth = Config.Bind(
                "2. Характеристики Босса и Масштабирование",
                "BaseBossHealth",
                900.0f,
                "Базовое здоровье босса на 1-м тире (после Эйктюра). Автоматически растёт с каждым убитым боссом вплоть до 13000+ HP!"
            );

            BaseKatanaSlashDamage = Config.Bind(
                "2. Характеристики Босса и Масштабирование",
                "BaseKatanaSlashDamage",
                36.0f,
                "Базовый рубящий урон катаны на 1-м тире (автоматически растёт после убийства Древнего, Массы Костей, Моудер, Яглута, Королевы, Фадера)."
            );

            BaseRevolverDamage = Config.Bind(
                "2. Характеристики Босса и Масштабирование",
                "BaseRevolverDamage",
                42.0f,
                "Базовый урон пули револьвера на 1-м тире (растёт с прогрессом убитых боссов)."
            );

            ProgressionMultiplierScale = Config.Bind(
                "2. Характеристики Босса и Масштабирование",
                "ProgressionMultiplierScale",
                1.0f,
                "Глобальный множитель сложности прогрессии босса (1.0 = стандартный баланс по биомам)."
            );

            BossMusicVolume = Config.Bind(
                "3. Музыка Dark Souls и Обложка Меню",
                "BossMusicVolume",
                0.8f,
                "Громкость босс-файт музыки Dark Souls III (Vordt of the Boreal Valley) от 0.0 до 1.5."
            );

            // The empty default means no custom file is configured.
            CustomMusicFileName = Config.Bind(
                "3. Музыка Dark Souls и Обложка Меню",
                "CustomMusicFileName",
                "",
                "Необязательно: имя своего аудиофайла (.mp3 / .ogg / .wav) в папке Music рядом с BangBang.dll (по умолчанию играет встроенный VordtBossTheme.mp3)."
            );

            EnableCustomMenuCover = Config.Bind(
                "3. Музыка Dark Souls и Обложка Меню",
                "EnableCustomMenuCover",
                true,
                "Заменять обложку главного меню, загрузочный экран и подзаголовок 'Deep North' на фотографию Оленя и надпись 'ДИКАЯ ОХОТА'."
            );
        }

        /// <summary>
        /// Adds token-to-text pairs through Jotunn's LocalizationManager; both languages define the
        /// same four tokens, so lookups by token get text in either language.
        /// </summary>
        private void RegisterLocalizations()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("Russian", new System.Collections.Generic.Dictionary<string, string>
            {
                { "enemy_wildhunt_deerboss", "Олень в пальто с Револьвером и Катаной!" },
                { "msg_wildhunt_start", "Дикая охота" },
                { "msg_wildhunt_end", "Дикая охота уходит в рассветный туман..." },
                { "msg_wildhunt_victory", "Олень в пальто повержен... до следующей ночи!" }
            });

            localization.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
            {
                { "enemy_wildhunt_deerboss", "Deer in a Coat with Revolver and Katana!" },
                { "msg_wildhunt_start", "Wild Hunt" },
                { "msg_wildhunt_end", "Wild Hunt disappears into the morning mist..." },
                { "msg_wildhunt_victory", "Deer in a Coat defeated... until next night!" }
            });
        }
    }

    /// <summary>
    /// Runs after the main menu starts: applies the cover, then calls the music loader again with
    /// the menu object as host.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class FejdStartup_Start_WildHuntCover_Patch
    {
        private static void Postfix(FejdStartup __instance)
        {
            MainMenuAndLoadingPatches.ApplyToFejdStartup(__instance);
            WildHuntAssets.StartLoadingBossMusic(__instance);
        }
    }

    /// <summary>
    /// SetupGui can run after Start, so the cover is applied again; the controller's guards keep
    /// this from building a second cover or banner.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
    public static class FejdStartup_SetupGui_WildHuntCover_Patch
    {
        private static void Postfix(FejdStartup __instance)
        {
            MainMenuAndLoadingPatches.ApplyToFejdStartup(__instance);
        }
    }

    /// <summary>
    /// Swaps the loading-screen art once the HUD exists.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class Hud_Awake_WildHuntLoadingCover_Patch
    {
        private static void Postfix(Hud __instance)
        {
            MainMenuAndLoadingPatches.ApplyToHudLoadingScreen(__instance);
        }
    }

    [HarmonyPatch(typeof(SceneLoader), "Start")]
    public static class SceneLoader_Start_WildHuntIntroCover_Patch
    {
        /// <summary>
        /// Returns without changes when the option is off or no cover sprite could be loaded.
        /// </summary>
        private static void Postfix(SceneLoader __instance)
        {
            if (__instance == null || !BangBangPlugin.EnableCustomMenuCover.Value) return;
            WildHuntAssets.EnsureCoverSpriteLoaded();
            if (WildHuntAssets.CoverSprite == null) return;

            try
            {
                // includeInactive is true, so a canvas that is still disabled is found as well.
                var canvas = __instance.GetComponentInChildren<Canvas>(true);
                if (canvas != null)
                {
                    var bgGo = new GameObject("WildHunt_BootSplashBg");
                    var rect = bgGo.AddComponent<RectTransform>();
                    rect.SetParent(canvas.transform, false);
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    // Sibling index 0 draws first in uGUI, so the image sits behind the splash's
                    // own elements; the zero offsets with full anchors stretch it over the whole
                    // canvas.
                    rect.SetSiblingIndex(0);

                    var img = bgGo.AddComponent<UnityEngine.UI.Image>();
                    img.sprite = WildHuntAssets.CoverSprite;
                    // Alpha 0.55 lets the canvas background show through; raycastTarget false lets
                    // clicks pass to the elements above it.
                    img.color = new Color(1f, 1f, 1f, 0.55f);
                    img.preserveAspect = false;
                    img.raycastTarget = false;
                }
            }
            catch {}
        }
    }
}
