/*
 * Hooks the game's attack, death, music, random-event and console code to run a night-time boss
 * raid. Melee swings by a character carrying WildHuntBossComponent are scaled by its current
 * damage multiplier, and that boss's death ends the raid. WildHuntMusicController is one
 * persistent object that fades its own looping boss track in while the local player is near a live
 * boss, and ducks the game's music by the same amount. WildHuntRaidManager registers the wild_hunt
 * event, rolls on the server once per game day at night whether to start it, and spawns the boss
 * near a chosen player. It resets the event when the boss dies, vanishes or daylight arrives.
 * s_spawningFromCode keeps the event-start patch from spawning a second boss when the manager
 * starts the event itself.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace BangBangMod
{
    // =========================================================================
    // ГЛОБАЛЬНЫЙ ПАТЧ МЕЛЕЕГО ОРУЖИЯ, ЩИТОВ И БРОНИ ИГРОКА
    // =========================================================================
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    public static class Attack_DoMeleeAttack_WildHuntKatanaScale_Patch
    {
        /// <summary>
        /// Attack keeps its wielder in a non-public field, so it is read by reflection. If the
        /// field is not found, the prefix does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_attackCharField = AccessTools.Field(typeof(Attack), "m_character");

        private static void Prefix(Attack __instance, ref float ___m_damageMultiplier)
        {
            if (__instance == null || s_attackCharField == null) return;

            Humanoid hum = s_attackCharField.GetValue(__instance) as Humanoid;
            if (hum == null) return;

            WildHuntBossComponent bossComp = hum.GetComponent<WildHuntBossComponent>();
            if (bossComp != null)
            {
                // Runs before the swing is resolved, so this attack uses the boss's current
                // multiplier; a stored 1.0 and a multiplier of 1.5 give 1.5. A slash sound also
                // plays 1.4 m above the boss's feet on every swing.
                ___m_damageMultiplier *= bossComp.CurrentDamageMultiplier;
                // Звучит испепеляющий лязг и визг металлической стали катаны Хэлблейда!
                WildHuntBossComponent.PlayLoudSlashSfx(hum.transform.position + Vector3.up * 1.4f);
            }
        }
    }

    // =========================================================================
    // ТРАНСЛЯЦИЯ ПОБЕДЫ В СЕТЬ СЕРВЕРА ПРИ ЕГО СМЕРТИ
    // =========================================================================
    [HarmonyPatch(typeof(BaseAI), "OnDeath")]
    public static class BaseAI_OnDeath_WildHuntBossDefeated_Patch
    {
        private static void Prefix(BaseAI __instance)
        {
            if (__instance == null) return;

            WildHuntBossComponent bossComp = __instance.GetComponent<WildHuntBossComponent>();
            if (bossComp != null)
            {
                // Reported as a kill whatever caused the death, so the victory path runs whenever
                // a boss's AI dies.
                WildHuntRaidManager.NotifyBossVanishedOrDied(true);
            }
        }
    }

    // =========================================================================
    // ЕГО ПРОИГРЫВАТЕЛЬ МУЗЫКИ И ЛОКАЛЬНЫЙ ПЛАВНЫЙ КРОССФЕЙД
    // =========================================================================
    public class WildHuntMusicController : MonoBehaviour
    {
        public const string MusicTrackName = "WildHuntBossMusic";
        /// <summary>
        /// Single instance created by EnsureInstance and kept across scene loads; later calls reuse
        /// it.
        /// </summary>
        private static WildHuntMusicController s_instance;

        private AudioSource m_bossAudioSource;
        private float m_fadeAlpha = 0f;
        private bool m_shouldPlay = false;
        private float m_checkTimer = 0f;
        /// <summary>
        /// MusicMan's own AudioSource, read by reflection so its volume can be lowered while the
        /// boss track plays.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_musicManSourceField = AccessTools.Field(typeof(MusicMan), "m_musicSource");

        public static void EnsureInstance()
        {
            if (s_instance != null) return;

            GameObject container = new GameObject("WildHunt_DarkSoulsMusicPlayer");
            UnityEngine.Object.DontDestroyOnLoad(container);
            s_instance = container.AddComponent<WildHuntMusicController>();
        }

        /// <summary>
        /// If a track with this name already exists, its clip, loop flag and volume are refreshed
        /// in place instead of adding a duplicate. Otherwise a new looping, non-ambient entry is
        /// appended. While MusicMan or the clip is missing, the call changes nothing.
        /// </summary>
        public static void RegisterBossMusicInMusicMan()
        {
            if (MusicMan.instance == null || WildHuntAssets.VordtBossMusicClip == null) return;

            List<MusicMan.NamedMusic> list = MusicMan.instance.m_music;
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].m_name == MusicTrackName)
                {
                    list[i].m_clips = new AudioClip[] { WildHuntAssets.VordtBossMusicClip };
                    list[i].m_loop = true;
                    list[i].m_volume = BangBangPlugin.BossMusicVolume.Value;
                    return;
                }
            }

            MusicMan.NamedMusic bossTrack = new MusicMan.NamedMusic();
            bossTrack.m_name = MusicTrackName;
            bossTrack.m_clips = new AudioClip[] { WildHuntAssets.VordtBossMusicClip };
            bossTrack.m_volume = BangBangPlugin.BossMusicVolume.Value;
            bossTrack.m_fadeInTime = 1.5f;
            bossTrack.m_alwaysFadeout = true;
            bossTrack.m_loop = true;
            bossTrack.m_resume = false;
            bossTrack.m_enabled = true;
            bossTrack.m_ambientMusic = false;

            list.Add(bossTrack);
        }

        /// <summary>
        /// The boss track plays through a separate 2D AudioSource (spatial blend 0) at top
        /// priority. It starts silent so Update can fade it in.
        /// </summary>
        private void Awake()
        {
            m_bossAudioSource = gameObject.AddComponent<AudioSource>();
            m_bossAudioSource.playOnAwake = false;
            m_bossAudioSource.loop = true;
            m_bossAudioSource.spatialBlend = 0f;
            m_bossAudioSource.priority = 0;
            m_bossAudioSource.volume = 0f;
            m_bossAudioSource.ignoreListenerPause = false;
        }

        private void Update()
        {
            // Unscaled time keeps fades running while the game is paused. Capping at 0.25 s stops
            // one long frame from jumping the fade.
            float dt = Time.unscaledDeltaTime;
            if (dt > 0.25f) dt = 0.25f;

            // The boss-proximity check runs at most four times a second; in between, the last
            // result is reused.
            m_checkTimer -= dt;
            if (m_checkTimer <= 0f)
            {
                m_checkTimer = 0.25f;
                m_shouldPlay = ShouldPlayBossMusicNow();
            }

            AudioClip clipToPlay = WildHuntAssets.VordtBossMusicClip;
            if (m_shouldPlay && clipToPlay != null)
            {
                if (m_bossAudioSource.clip != clipToPlay)
                {
                    m_bossAudioSource.clip = clipToPlay;
                }
                if (!m_bossAudioSource.isPlaying)
                {
                    m_bossAudioSource.Play();
                }
                // Fading in at 0.75 per second reaches full level from silence in about 1.33 s.
                // Fading out below at 0.55 per second takes about 1.8 s.
                m_fadeAlpha = Mathf.MoveTowards(m_fadeAlpha, 1f, dt * 0.75f);
            }
            else
            {
                m_fadeAlpha = Mathf.MoveTowards(m_fadeAlpha, 0f, dt * 0.55f);
                // The source is stopped only once fully faded, so a fade-out can be reversed
                // without the track restarting.
                if (m_fadeAlpha <= 0.001f && m_bossAudioSource.isPlaying)
                {
                    m_bossAudioSource.Stop();
                }
            }

            if (m_fadeAlpha > 0.001f)
            {
                // Final volume is fade × configured volume (clamped to 0–1.5) × 0.35 while paused;
                // fade 0.5, volume 1.0 and paused give 0.175.
                float playerTargetVolume = Mathf.Clamp(BangBangPlugin.BossMusicVolume.Value, 0f, 1.5f);
                float pauseMult = Game.IsPaused() ? 0.35f : 1f;
                m_bossAudioSource.volume = m_fadeAlpha * playerTargetVolume * pauseMult;

                // Приглушает штатную музыку игры пропорционально нарастанию боссовой темы
                if (MusicMan.instance != null && s_musicManSourceField != null)
                {
                    AudioSource vanillaSource = s_musicManSourceField.GetValue(MusicMan.instance) as AudioSource;
                    if (vanillaSource != null && vanillaSource.clip != clipToPlay)
                    {
                        // Unless the game's source is already playing the boss clip itself, its
                        // volume is scaled by the complement of the fade, for example by 0.25 at a
                        // fade of 0.75.
                        vanillaSource.volume *= 1f - m_fadeAlpha;
                    }
                }
            }
        }

        /// <summary>
        /// True when the local player is alive and within 85 m of any live, active boss. Destroyed
        /// entries are pruned from the shared list on the way.
        /// </summary>
        private static bool ShouldPlayBossMusicNow()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return false;
            if (WildHuntBossComponent.ActiveInstances.Count == 0) return false;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = WildHuntBossComponent.ActiveInstances.Count - 1; i >= 0; i--)
            {
                WildHuntBossComponent boss = WildHuntBossComponent.ActiveInstances[i];
                if (boss == null)
                {
                    WildHuntBossComponent.ActiveInstances.RemoveAt(i);
                    continue;
                }
                if (!boss.IsAliveAndActive) continue;

                float dist = Vector3.Distance(playerPos, boss.transform.position);
                if (dist <= 85f)
                {
                    return true;
                }
            }

            return false;
        }
    }

    // =========================================================================
    // РЕГИСТРАЦИЯ ДОРОЖКИ В MusicMan И ЗАПУСК ЗАГРУЗКИ МУЗЫКИ БОССА
    // =========================================================================
    [HarmonyPatch(typeof(MusicMan), "Awake")]
    public static class MusicMan_Awake_WildHunt_Patch
    {
        /// <summary>
        /// Each time MusicMan wakes, this makes sure the player object exists, starts loading the
        /// clip and registers the track.
        /// </summary>
        private static void Postfix(MusicMan __instance)
        {
            WildHuntMusicController.EnsureInstance();
            WildHuntAssets.StartLoadingBossMusic(__instance);
            WildHuntMusicController.RegisterBossMusicInMusicMan();
        }
    }

    // =========================================================================
    // ДИКАЯ ОХОТА - АВТОМАТИЧЕСКИЙ НОЧНОЙ РАЙД И РАНДОМНЫЕ ПОЯВЛЕНИЯ
    // =========================================================================
    public static class WildHuntRaidManager
    {
        public const string EventName = "wild_hunt";
        private static bool s_wildHuntActiveNow = false;
        /// <summary>
        /// Game day on which the night roll was last made, so each day gets at most one roll; -1
        /// means none yet.
        /// </summary>
        private static int s_lastRolledDay = -1;
        /// <summary>
        /// Seconds until the next scheduler check; the first check comes 4 s after ticking begins,
        /// then every 4 s.
        /// </summary>
        private static float s_nightCheckTimer = 4f;
        /// <summary>
        /// Set only while StartWildHuntAtPosition starts the event, so the SetRandomEventByName
        /// postfix leaves boss spawning to the manager.
        /// </summary>
        private static bool s_spawningFromCode = false;

        public static bool IsSpawningFromCode => s_spawningFromCode;

        /// <summary>
        /// Adds the event at most once per RandEventSystem, matched by name.
        /// </summary>
        public static void RegisterEventInRandEventSystem(RandEventSystem res)
        {
            if (res == null || res.m_events == null) return;

            for (int i = 0; i < res.m_events.Count; i++)
            {
                if (res.m_events[i] != null && res.m_events[i].m_name == EventName)
                {
                    return;
                }
            }

            RandomEvent hunt = new RandomEvent();
            hunt.m_name = EventName;
            hunt.m_enabled = true;
            // Not random, so the game's own random-event rolls never choose it; it starts only
            // through SetRandomEventByName.
            hunt.m_random = false;
            hunt.m_duration = 900f;
            hunt.m_nearBaseOnly = false;
            hunt.m_pauseIfNoPlayerInArea = false;
            hunt.m_eventRange = 96f;
            // All biome flags set, so any biome qualifies.
            hunt.m_biome = ~Heightmap.Biome.None;
            hunt.m_requiredGlobalKeys = new List<string> { "defeated_eikthyr" };
            hunt.m_notRequiredGlobalKeys = new List<string>();

            hunt.m_startMessage = "$msg_wildhunt_start";
            hunt.m_endMessage = "$msg_wildhunt_end";

            hunt.m_forceMusic = WildHuntMusicController.MusicTrackName;
            hunt.m_forceEnvironment = "Misty";
            // The event's spawn list is empty; the boss is spawned by this class instead.
            hunt.m_spawn = new List<SpawnSystem.SpawnData>();

            res.m_events.Add(hunt);

            if (BangBangPlugin.ModLogger != null)
            {
                BangBangPlugin.ModLogger.LogInfo("[WildHuntRaid] Registered 'wild_hunt' ('Дикая охота') event in RandEventSystem!");
            }
        }

        /// <summary>
        /// Server-side tick driven from RandEventSystem.FixedUpdate. While the hunt runs, it moves
        /// the event centre onto the first tracked boss and ends everything at daylight unless a
        /// boss has the ignore-daylight flag. Otherwise, every 4 s at night, it rolls once per game
        /// day.
        /// </summary>
        public static void UpdateNightlyHuntScheduler(RandEventSystem res, float dt)
        {
            if (res == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (EnvMan.instance == null || ZoneSystem.instance == null) return;

            RandomEvent current = res.GetCurrentRandomEvent();

            if (current != null && current.m_name == EventName)
            {
                s_wildHuntActiveNow = true;
                // Keeps the event area centred on the boss as it moves.
                if (WildHuntBossComponent.ActiveInstances.Count > 0 && WildHuntBossComponent.ActiveInstances[0] != null)
                {
                    current.m_pos = WildHuntBossComponent.ActiveInstances[0].transform.position;
                }

                if (EnvMan.IsDaylight() && !HasIgnoreDaylightBoss())
                {
                    DespawnAllActiveWildHuntBosses();
                    res.ResetRandomEvent();
                    s_wildHuntActiveNow = false;
                    return;
                }
            }
            else
            {
                s_wildHuntActiveNow = false;
            }

            s_nightCheckTimer -= dt;
            if (s_nightCheckTimer > 0f) return;
            s_nightCheckTimer = 4f;

            if (!EnvMan.IsNight()) return;
            // With the config option on, no roll happens until the Eikthyr global key is set; the
            // event itself also lists that key as required.
            if (BangBangPlugin.RequireEikthyrDefeated.Value && !ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"))
                return;

            int currentDay = EnvMan.instance.GetDay();
            if (currentDay == s_lastRolledDay) return;

            Player targetPlayer = PickOutdoorTargetPlayer();
            if (targetPlayer == null) return;

            // These checks come before s_lastRolledDay is stored. A night with no eligible player,
            // a running event or a live boss is therefore retried on the next 4 s check instead of
            // using up the day's roll.
            if (res.GetCurrentRandomEvent() != null) return;
            if (WildHuntBossComponent.ActiveInstances.Count > 0) return;

            s_lastRolledDay = currentDay;

            float chance = Mathf.Clamp01(BangBangPlugin.NightRaidChance.Value);
            float roll = UnityEngine.Random.value;
            if (BangBangPlugin.ModLogger != null)
            {
                BangBangPlugin.ModLogger.LogInfo($"[WildHuntRaid] Night {currentDay} roll: {roll:F2} vs chance {chance:F2}");
            }

            // Chance is clamped to 0–1. A chance of 0.3 and a roll of 0.25 start the hunt, while a
            // roll of 0.4 leaves that day without one.
            if (roll <= chance)
            {
                StartWildHuntAtPosition(res, targetPlayer.transform.position, false);
            }
        }

        /// <summary>
        /// True if any live boss has WildHunt_IgnoreDaylight set on its network object, which
        /// SpawnSingleWildHuntBossAt sets when its flag is true.
        /// </summary>
        private static bool HasIgnoreDaylightBoss()
        {
            for (int i = 0; i < WildHuntBossComponent.ActiveInstances.Count; i++)
            {
                WildHuntBossComponent boss = WildHuntBossComponent.ActiveInstances[i];
                if (boss != null && boss.IsAliveAndActive)
                {
                    ZNetView nview = boss.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        if (nview.GetZDO().GetBool("WildHunt_IgnoreDaylight", false))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Picks uniformly among players who are alive, outdoors and below a height of 3000. If
        /// none qualify, it falls back to the local player under the same tests, else null.
        /// </summary>
        private static Player PickOutdoorTargetPlayer()
        {
            List<Player> players = Player.GetAllPlayers();
            if (players != null && players.Count > 0)
            {
                List<Player> eligible = new List<Player>();
                for (int i = 0; i < players.Count; i++)
                {
                    Player p = players[i];
                    if (p != null && !p.IsDead() && !p.InInterior() && p.transform.position.y < 3000f)
                    {
                        eligible.Add(p);
                    }
                }
                if (eligible.Count > 0)
                {
                    return eligible[UnityEngine.Random.Range(0, eligible.Count)];
                }
            }

            if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.InInterior() && Player.m_localPlayer.transform.position.y < 3000f)
            {
                return Player.m_localPlayer;
            }

            return null;
        }

        /// <summary>
        /// Starts the event at the given point, then spawns or returns the boss. With a null
        /// RandEventSystem, only the boss is spawned.
        /// </summary>
        public static GameObject StartWildHuntAtPosition(RandEventSystem res, Vector3 centerPos, bool ignoreDaylightForTesting)
        {
            // The flag is cleared in finally so a throw from event setup cannot leave the
            // SetRandomEventByName postfix muted.
            s_spawningFromCode = true;
            try
            {
                if (res != null)
                {
                    RegisterEventInRandEventSystem(res);
                    res.SetRandomEventByName(EventName, centerPos);
                }
            }
            finally
            {
                s_spawningFromCode = false;
            }

            s_wildHuntActiveNow = true;

            return SpawnSingleWildHuntBossAt(centerPos, ignoreDaylightForTesting);
        }

        /// <summary>
        /// Spawns at most one boss; if a live boss is already tracked, it is returned instead.
        /// Otherwise the prefab is placed 18–28 m from the centre facing it, with a smoke effect,
        /// and its AI is alerted and set to hunt players.
        /// </summary>
        public static GameObject SpawnSingleWildHuntBossAt(Vector3 centerPos, bool ignoreDaylightForTesting)
        {
            s_wildHuntActiveNow = true;

            if (WildHuntBossComponent.ActiveInstances.Count > 0)
            {
                for (int i = 0; i < WildHuntBossComponent.ActiveInstances.Count; i++)
                {
                    if (WildHuntBossComponent.ActiveInstances[i] != null && WildHuntBossComponent.ActiveInstances[i].IsAliveAndActive)
                    {
                        return WildHuntBossComponent.ActiveInstances[i].gameObject;
                    }
                }
            }

            GameObject bossPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WildHuntBossModule.BossPrefabName) : null;
            if (bossPrefab == null)
            {
                if (BangBangPlugin.ModLogger != null)
                {
                    BangBangPlugin.ModLogger.LogError("[WildHuntRaid] Could not find BossPrefab in ZNetScene!");
                }
                return null;
            }

            Vector3 spawnPos = FindGroundSpawnPointNearPlayer(centerPos, 18f, 28f);
            // With the fallback point 16 m along +Z and 1 m up, the boss faces back toward the
            // centre.
            Quaternion spawnRot = Quaternion.LookRotation((centerPos - spawnPos).normalized, Vector3.up);

            if (WildHuntBossModule.VanillaSmokeDespawnEffects != null)
            {
                WildHuntBossModule.VanillaSmokeDespawnEffects.Create(spawnPos + Vector3.up * 1.0f, Quaternion.identity, null, 1.4f, -1, default(ZDOID));
            }

            GameObject boss = UnityEngine.Object.Instantiate(bossPrefab, spawnPos, spawnRot);

            // Marks this boss so HasIgnoreDaylightBoss keeps the event running in daytime.
            if (ignoreDaylightForTesting)
            {
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    nview.GetZDO().Set("WildHunt_IgnoreDaylight", true);
                }
            }

            MonsterAI ai = boss.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
                ai.Alert();
            }

            return boss;
        }

        /// <summary>
        /// Tries up to 20 random points on a ring around the centre and takes the first whose solid
        /// ground is no more than 0.5 m below water level, raised 0.5 m above that ground. Ground
        /// at water level −0.3 passes; −0.8 fails.
        /// </summary>
        private static Vector3 FindGroundSpawnPointNearPlayer(Vector3 center, float minRadius, float maxRadius)
        {
            for (int i = 0; i < 20; i++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(minRadius, maxRadius);
                Vector3 pt = center + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);

                float height;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pt, out height, 1000))
                {
                    float waterLevel = ZoneSystem.instance.m_waterLevel;
                    if (height >= waterLevel - 0.5f)
                    {
                        return new Vector3(pt.x, height + 0.5f, pt.z);
                    }
                }
            }

            // When no point qualified, falls back to 16 m along +Z and 1 m up, without a ground
            // check.
            return center + Vector3.forward * 16f + Vector3.up * 1f;
        }

        /// <summary>
        /// Asks each live tracked boss to vanish rather than destroying it here.
        /// </summary>
        public static void DespawnAllActiveWildHuntBosses()
        {
            for (int i = WildHuntBossComponent.ActiveInstances.Count - 1; i >= 0; i--)
            {
                WildHuntBossComponent boss = WildHuntBossComponent.ActiveInstances[i];
                if (boss != null && boss.IsAliveAndActive)
                {
                    boss.VanishIntoMorningMist();
                }
            }
        }

        /// <summary>
        /// Shows the victory message only for kills. If this manager thinks a wild_hunt event is
        /// running, the server resets it. The active flag is cleared on every machine.
        /// </summary>
        public static void NotifyBossVanishedOrDied(bool killedByPlayer)
        {
            if (killedByPlayer && MessageHud.instance != null)
            {
                // Сообщение о победе в центре экрана
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_wildhunt_victory", 0, null, false, true);
            }

            if (s_wildHuntActiveNow && RandEventSystem.instance != null)
            {
                RandomEvent current = RandEventSystem.instance.GetCurrentRandomEvent();
                if (current != null && current.m_name == EventName)
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        RandEventSystem.instance.ResetRandomEvent();
                    }
                }
            }
            s_wildHuntActiveNow = false;
        }

        public static void RegisterConsoleCommands()
        {
            new Terminal.ConsoleCommand("wildhunt", "Starts the 'Дикая охота' (Wild Hunt) raid boss immediately near your player (works day or night for testing!)", args =>
            {
                if (Player.m_localPlayer == null)
                {
                    args.Context.AddString("Запустите мир перед вызовом 'wildhunt'!");
                    return;
                }

                // Computed only to report in the reply.
                WildHuntBossComponent.CalculateProgressionTier(out int tier, out float health, out float mult);

                // Passes true for ignore-daylight so a test boss spawned in daytime is not
                // dismissed by the scheduler.
                StartWildHuntAtPosition(RandEventSystem.instance, Player.m_localPlayer.transform.position, true);
                args.Context.AddString($"[BangBang] Началась 'Дикая охота'! Призван Олень в пальто (Тир боссов: {tier}, HP: {health:F0}, Множитель урона: x{mult:F2})");
            });
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    public static class RandEventSystem_Start_WildHunt_Patch
    {
        private static void Postfix(RandEventSystem __instance)
        {
            WildHuntRaidManager.RegisterEventInRandEventSystem(__instance);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    public static class RandEventSystem_FixedUpdate_WildHunt_Patch
    {
        /// <summary>
        /// Feeds the scheduler the fixed timestep each physics tick, so its 4 s timer counts game
        /// time.
        /// </summary>
        private static void Postfix(RandEventSystem __instance)
        {
            WildHuntRaidManager.UpdateNightlyHuntScheduler(__instance, Time.fixedDeltaTime);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEventByName")]
    public static class RandEventSystem_SetRandomEventByName_WildHuntSpawn_Patch
    {
        /// <summary>
        /// Covers wild_hunt events started by anything other than the manager: if no boss is
        /// tracked, the server spawns one with the ignore-daylight flag.
        /// </summary>
        private static void Postfix(RandEventSystem __instance, string name, Vector3 pos)
        {
            if (WildHuntRaidManager.IsSpawningFromCode) return;

            if (name == WildHuntRaidManager.EventName)
            {
                if (WildHuntBossComponent.ActiveInstances.Count == 0)
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        WildHuntRaidManager.SpawnSingleWildHuntBossAt(pos, true);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    public static class Terminal_InitTerminal_WildHuntCommand_Patch
    {
        /// <summary>
        /// Only the first InitTerminal call registers the command.
        /// </summary>
        private static bool s_cmdRegistered = false;

        private static void Postfix()
        {
            if (s_cmdRegistered) return;
            s_cmdRegistered = true;

            // A failure here is logged as a warning and the flag stays set, so registration is not
            // retried.
            try
            {
                WildHuntRaidManager.RegisterConsoleCommands();
            }
            catch (Exception ex)
            {
                if (BangBangPlugin.ModLogger != null)
                {
                    BangBangPlugin.ModLogger.LogWarning("[WildHunt] Console command registration warning: " + ex.Message);
                }
            }
        }
    }
}
