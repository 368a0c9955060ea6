/*
 * Exercises the world side: the wildhunt console command, the wild_hunt random event, the nightly
 * raid scheduler and its gates, despawning at dawn, Russian messages, the one-boss rule, spawn
 * placement near water and the progression tier. Rolls counts the scheduler's roll log lines in
 * all output so far. CheckRolls calls the scheduler once directly and reports whether it logged a
 * new roll, which lets each gate be tested without waiting through a night.
 */
using System.Text.RegularExpressions;
using BangBangMod;
using UnityEngine;
using Xunit;

namespace BangBangTests
{
    public class WorldTests
    {
        private static RandomEvent Current => RandEventSystem.instance.GetCurrentRandomEvent();
        private static Vector3 At(Game game) => game.Host.Player.transform.position;
        /// <summary>
        /// Counts over the whole output, so only the difference between two calls is meaningful.
        /// </summary>
        private static int Rolls(Game game) => Regex.Matches(game.Output.ToString(), @"\[WildHuntRaid\] Night \d+ roll:").Count;

        private static bool CheckRolls(Game game)
        {
            int before = Rolls(game);
            // Each call passes 5 seconds of elapsed time.
            WildHuntRaidManager.UpdateNightlyHuntScheduler(RandEventSystem.instance, 5f);
            return Rolls(game) > before;
        }

        [Fact]
        public void WildhuntCommandAnswersAtTheMenuAndSpawnsTheBossInTheWorld()
        {
            using var game = new Game();
            // Without a world, the command only replies with a message.
            Assert.Contains("[Terminal] Запустите мир перед вызовом 'wildhunt'!", game.Run("wildhunt"));
            game.Run("play");
            game.Host.Terminal.TryRunCommand("wildhunt");
            // Default scale and no boss keys: tier 1, 900 HP and damage x1.00.
            Assert.Contains("(Тир боссов: 1, HP: 900, Множитель урона: x1.00)", game.Output.ToString());
            Assert.Contains("[Message] Wild Hunt", game.Output.ToString());
            Assert.Equal(WildHuntRaidManager.EventName, Current.m_name);
            // The boss spawns on a ring 18 to 28 units around the player; the extra 0.01 allows
            // for float error.
            Assert.InRange(Vector3.Distance(Assert.Single(WildHuntBossComponent.ActiveInstances).transform.position, At(game)), 18f, 28.01f);

            // After Bonemass's key the tier rises to 3, with 3015 HP and x2.15 damage.
            Assert.Contains("(Тир боссов: 3, HP: 3015, Множитель урона: x2.15)", game.Run("setkey defeated_bonemass", "wildhunt"));
        }

        [Fact]
        public void EventWildHuntStartedByTheGameSpawnsOneBoss()
        {
            using var game = new Game();
            game.Run("play", "event wild_hunt", "wait 1");
            Assert.Single(WildHuntBossComponent.ActiveInstances);
            Assert.Equal(WildHuntRaidManager.EventName, Current.m_name);
        }

        [Fact]
        public void NightRaidNeedsTheKeyRollsStartsTheEventAndSpawnsTheBoss()
        {
            using var game = new Game("NightRaidChance = 1");
            game.Run("play", "tod 0.9", "wait 6");
            // At night but without the Eikthyr key, no roll happens and neither an event nor a
            // boss starts.
            Assert.Equal(0, Rolls(game));
            Assert.Null(Current);
            Assert.Empty(WildHuntBossComponent.ActiveInstances);

            // With the key and a chance of 1, the first night's roll starts the event, with its
            // boss at the event position.
            Assert.Contains("[WildHuntRaid] Night 1 roll:", game.Run("setkey defeated_eikthyr", "wait 6"));
            Assert.Contains("vs chance 1.00", game.Output.ToString());
            var boss = Assert.Single(WildHuntBossComponent.ActiveInstances);
            Assert.Equal(WildHuntRaidManager.EventName, Current.m_name);
            Assert.True(Vector3.Distance(Current.m_pos, boss.transform.position) < 2f);
        }

        [Fact]
        public void DawnEndsTheRaidAndItsBossButNotABossThatIgnoresDaylight()
        {
            using var game = new Game();
            game.Run("play", "tod 0.9");
            // The final argument false makes this raid's boss leave at dawn, at tod 0.5, and the
            // event ends with it.
            WildHuntRaidManager.StartWildHuntAtPosition(RandEventSystem.instance, At(game), false);
            Assert.Single(WildHuntBossComponent.ActiveInstances);
            Assert.Contains("[Message] Wild Hunt disappears into the morning mist...", game.Run("tod 0.5", "wait 3"));
            Assert.Empty(WildHuntBossComponent.ActiveInstances);
            Assert.Null(Current);

            // A single boss spawned with false also leaves at dawn, even though no event is
            // running.
            WildHuntRaidManager.SpawnSingleWildHuntBossAt(At(game), false);
            Assert.Contains("[Message] Wild Hunt disappears into the morning mist...", game.Run("wait 3"));
            Assert.Empty(WildHuntBossComponent.ActiveInstances);

            // A boss summoned by the command stays through daytime and keeps the event running.
            Assert.DoesNotContain("morning mist", game.Run("wildhunt", "wait 3"));
            Assert.Single(WildHuntBossComponent.ActiveInstances);
            Assert.Equal(WildHuntRaidManager.EventName, Current.m_name);
        }

        [Fact]
        public void MessagesReadInRussian()
        {
            // The second argument selects Russian, and every message must come out in that
            // language.
            using var game = new Game(null, "Russian");
            Assert.Contains("[Message] Дикая охота", game.Run("play", "wildhunt"));
            WildHuntRaidManager.DespawnAllActiveWildHuntBosses();
            Assert.Contains("[Message] Дикая охота уходит в рассветный туман...", game.Output.ToString());
            Assert.DoesNotContain("[Message] Wild Hunt", game.Output.ToString());
        }

        [Fact]
        public void SchedulerRollsOnlyPastEveryGate()
        {
            using var game = new Game("NightRaidChance = 1");
            game.Run("play", "tod 0.9");
            Assert.False(CheckRolls(game)); // key
            BangBangPlugin.RequireEikthyrDefeated.Value = false;
            Assert.True(CheckRolls(game));
            Assert.Equal(WildHuntRaidManager.EventName, Current.m_name);
            Assert.Single(WildHuntBossComponent.ActiveInstances);

            // Despawning ends the event after a short wait, yet the same night still gives no
            // second roll.
            WildHuntRaidManager.DespawnAllActiveWildHuntBosses();
            game.Run("wait 0.1");
            Assert.Null(Current);
            Assert.False(CheckRolls(game)); // rolled

            BangBangPlugin.RequireEikthyrDefeated.Value = true;
            // Crossing midnight into day 2 resets the night's roll, but now daytime blocks it.
            game.Run("tod 0.9999", "wait 1", "setkey defeated_eikthyr", "tod 0.5");
            Assert.Equal(2, EnvMan.instance.GetDay());
            Assert.False(CheckRolls(game)); // day

            // Another running event blocks the roll.
            game.Run("tod 0.9", "event army_eikthyr");
            Assert.False(CheckRolls(game)); // event
            RandEventSystem.instance.ResetRandomEvent();

            // An existing boss blocks the roll until it is despawned.
            WildHuntRaidManager.SpawnSingleWildHuntBossAt(At(game), true);
            Assert.False(CheckRolls(game)); // boss
            WildHuntRaidManager.DespawnAllActiveWildHuntBosses();
            game.Run("wait 0.1");
            Assert.True(CheckRolls(game));
        }

        [Fact]
        public void OnlyOneBossAtATime()
        {
            using var game = new Game();
            game.Run("play");
            GameObject boss = WildHuntRaidManager.SpawnSingleWildHuntBossAt(At(game), true);
            // A second spawn request returns the existing boss instead of making a new one, and
            // starting the event does not add another either.
            Assert.Same(boss, WildHuntRaidManager.SpawnSingleWildHuntBossAt(At(game) + Vector3.right * 50f, false));
            game.Run("event wild_hunt");
            Assert.Same(boss, Assert.Single(WildHuntBossComponent.ActiveInstances).gameObject);
        }

        [Fact]
        public void SpawnRingOnGroundAndFallbackWhenTheGroundIsUnderWater()
        {
            using var game = new Game();
            game.Run("play");
            ZoneSystem zones = ZoneSystem.instance;
            var center = new Vector3(100f, 40f, 100f);
            // Ground 0.4 below the water level is still accepted: the boss stands on the ring at
            // water level + 0.1.
            zones.m_groundHeight = zones.m_waterLevel - 0.4f;
            GameObject boss = WildHuntRaidManager.SpawnSingleWildHuntBossAt(center, true);
            Vector3 pos = boss.transform.position;
            Assert.InRange(Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(center.x, 0f, center.z)), 18f, 28f);
            Assert.Equal(zones.m_waterLevel + 0.1f, pos.y, 3);

            Object.DestroyImmediate(boss);
            zones.m_groundHeight = zones.m_waterLevel - 0.6f;
            // At 0.6 below the water the ring is given up, and the boss goes to a fixed point 16
            // units along +z and 1 unit up from the center.
            Assert.Equal(center + new Vector3(0f, 1f, 16f), WildHuntRaidManager.SpawnSingleWildHuntBossAt(center, true).transform.position);
        }

        [Fact]
        public void TierFollowsTheHighestDefeatedBossTimesTheScale()
        {
            // Scale 2 doubles both figures from the default: tier 1 gives 900 * 2 = 1800 HP and
            // x2, and tier 3 gives 3015 * 2 = 6030 HP and 2.15 * 2 = 4.3.
            using var game = new Game("ProgressionMultiplierScale = 2");
            game.Run("play");
            var table = new (string key, int tier, float hp, float mult)[]
            {
                ("defeated_eikthyr", 1, 1800f, 2f), ("defeated_gdking", 2, 3600f, 3.1f), ("defeated_bonemass", 3, 6030f, 4.3f),
                ("defeated_dragon", 4, 9180f, 5.7f), ("defeated_goblinking", 5, 13500f, 7.3f), ("defeated_queen", 6, 18900f, 9.2f),
                ("defeated_fader", 7, 26100f, 11.5f),
            };
            // Keys accumulate, so each row checks that the highest defeated boss sets the tier.
            foreach (var row in table)
            {
                game.Run("setkey " + row.key);
                WildHuntBossComponent.CalculateProgressionTier(out int tier, out float hp, out float mult);
                Assert.Equal(row.tier, tier);
                Assert.Equal(row.hp, hp, 1);
                Assert.Equal(row.mult, mult, 3);
            }
        }
    }
}
