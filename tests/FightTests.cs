/*
 * Tests the boss fight end to end through Game, which feeds console commands to a started host and
 * returns the text they print. Each test builds a world, spawns the boss with the wildhunt command
 * and checks its child bones, its components, the values in its ZDO and the log lines of damage,
 * drops and sounds. Some helpers write private float timers on the boss by reflection, so that a
 * dash or a shot happens on the frame a test picks. Each slice of output starts at the writer's
 * length before a command, so an assertion sees only text written since then.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BangBangExample;
using BangBangMod;
using UnityEngine;
using Xunit;

namespace BangBangTests
{
    public class FightTests
    {
        /// <summary>
        /// A health of one million leaves room for many hits of the sizes checked below (42.0, 90.3
        /// and 96.75) during the long waits, so their damage lines keep appearing.
        /// </summary>
        private static Game World()
        {
            var game = new Game();
            game.Run("play");
            game.Host.Player.SetMaxHealth(1e6f);
            game.Host.Player.SetHealth(1e6f);
            return game;
        }

        /// <summary>
        /// Single throws when no live boss or more than one is active, so a test must kill the
        /// previous boss before spawning another, as the tier test does with killall.
        /// </summary>
        private static WildHuntBossComponent Boss(Game game, params string[] lines)
        {
            game.Run(lines);
            return WildHuntBossComponent.ActiveInstances.Single(b => b.IsAliveAndActive);
        }

        /// <summary>
        /// Searches inactive children too, and First throws when no transform has that name, which
        /// fails the test.
        /// </summary>
        private static Transform Bone(Component c, string name) => c.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Finds only private instance fields and boxes a float, so the field must be a float. A
        /// wrong name gives a null FieldInfo, and the call then throws.
        /// </summary>
        private static void Set(object o, string field, float v)
            => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v);

        /// <summary>
        /// Reads a float from the boss's ZDO with a default of 0, so a key that was never stored
        /// reads as 0.
        /// </summary>
        private static float Stored(Component c, string key) => c.GetComponent<ZNetView>().GetZDO().GetFloat(key, 0f);

        [Fact]
        public void BossWearsItsCostumeAndShootsThePlayerByTier()
        {
            using var game = World();
            var boss = Boss(game, "wildhunt", "wait 0.1");
            Assert.NotNull(Bone(boss, "RightHand").Find("WildHunt_RightHandRevolver"));
            Assert.NotNull(Bone(boss, "LeftHand").Find("WildHunt_LeftHandKatana"));
            Assert.NotNull(Bone(boss, "Hips").Find("WildHunt_CoatSkirt"));
            Assert.NotNull(Bone(boss, "Spine1").Find("WildHunt_CoatTorso"));
            Assert.NotNull(Bone(boss, "Head").Find("WildHunt_DeerHead"));
            Assert.NotNull(Bone(boss, "Spine1").Find("WildHunt_NightAuraLight").GetComponent<Light>());
            Assert.All(boss.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.False(r.enabled));
            Assert.Equal(900f, boss.GetComponent<Humanoid>().GetMaxHealth());
            Assert.Equal(900f, Stored(boss, "WildHunt_ScaledMaxHP"));

            // Twenty seconds leaves time for several shots, and both damage sizes must appear.
            // 33.6 is 0.8 of 42.0.
            string tier1 = game.Run("wait 20");
            Assert.Contains("Player took 42.0 damage", tier1);
            Assert.Contains("Player took 33.6 damage", tier1);

            // After killall, the defeated_bonemass key raises the next boss's stats. 900 × 3.35 =
            // 3015 health, and the shot grows by the stored multiplier: 42.0 × 2.15 = 90.3.
            boss = Boss(game, "killall", "setkey defeated_bonemass", "wildhunt", "wait 0.1");
            Assert.Equal(3015f, boss.GetComponent<Humanoid>().GetMaxHealth(), 1);
            Assert.Equal(2.15f, Stored(boss, "WildHunt_DmgMult"), 3);
            Assert.Contains("Player took 90.3 damage", game.Run("wait 20"));
        }

        [Fact]
        public void BossDeathShowsVictoryEndsTheEventAndDropsItsLoot()
        {
            using var game = World();
            string output = game.Run("wildhunt", "killall");
            Assert.Contains("[Message] Deer in a Coat defeated... until next night!", output);
            Assert.Contains("[Event] ended wild_hunt", output);
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
            foreach (var (item, min, max) in new[] { ("DeerHide", 2, 5), ("DeerMeat", 2, 4), ("Coins", 5, 25) })
            {
                // The parentheses of "(Clone)" are escaped for the regex. If no line matches, the
                // group is empty and int.Parse throws, so a missing drop also fails the test.
                int n = int.Parse(Regex.Match(output, $@"WildHuntDeerBoss\(Clone\) dropped (\d+) x {item}").Groups[1].Value);
                Assert.InRange(n, min, max);
            }
        }

        /// <summary>
        /// A body on the character layer whose capsule is centred one unit up, so it sits at the
        /// height y = 1 where the bullets fly.
        /// </summary>
        private static Character Body(Character.Faction faction, float x, float z)
        {
            var go = new GameObject("Body" + x) { layer = LayerMask.NameToLayer("character") };
            go.transform.position = new Vector3(x, 0f, z);
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            var c = go.AddComponent<Character>();
            c.m_faction = faction;
            return c;
        }

        /// <summary>
        /// Fires along +x at 60 per second from height 1. Damage 4 matches the enemy dropping from
        /// 10 to 6, and the destructible loses half of that, 2.
        /// </summary>
        private static GameObject Bullet(Character owner, float z)
        {
            var go = new GameObject("Bullet");
            go.transform.position = new Vector3(0f, 1f, z);
            go.AddComponent<RevolverBulletProjectile>().LaunchDirect(owner, Vector3.right * 60f, 4f, true);
            return go;
        }

        [Fact]
        public void BulletSkipsOwnerAndAlliesHurtsEnemiesHalvesOnDestructiblesAndEndsAt70m()
        {
            using var game = new Game();
            Character owner = Body(Character.Faction.Undead, 0f, 0f), ally = Body(Character.Faction.Undead, 5f, 0f);
            Character enemy = Body(Character.Faction.Players, 10f, 0f);
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(10f, 1f, 10f);
            wall.AddComponent<SphereCollider>();
            var destructible = wall.AddComponent<Destructible>();
            GameObject toEnemy = null, toWall = null, free = null;
            IEnumerator Launch() // mid-frame, as the boss fires
            {
                yield return null;
                // The owner's bullet at z = 0 passes the owner at x = 0 and the ally at x = 5 and
                // meets the enemy at x = 10. The bullet at z = 10 meets the wall at x = 10, and
                // the one at z = 20 meets nothing.
                toEnemy = Bullet(owner, 0f); toWall = Bullet(null, 10f); free = Bullet(null, 20f);
            }
            game.Host.Plugin.StartCoroutine(Launch());

            // At 60 per second, 1.1 s carries the free bullet about 66 along x, inside 60–70.
            // Another 0.2 s takes it to about 78, past the 70 limit, so it is gone.
            EngineLoop.Run(1.1f, Host.FrameTime);
            Assert.Equal(10f, owner.GetHealth());
            Assert.Equal(10f, ally.GetHealth());
            Assert.Equal(6f, enemy.GetHealth());
            Assert.Equal(8f, destructible.m_health);
            Assert.True(toEnemy == null && toWall == null);
            Assert.InRange(free.transform.position.x, 60f, 70f);
            EngineLoop.Run(0.2f, Host.FrameTime);
            Assert.True(free == null);
        }

        /// <summary>
        /// Opens the dash, holds the revolver at 99 so no shot interferes, places the player `at`
        /// along +x and runs one frame. If `then` is set, the player is placed again at that
        /// distance before each of up to eight more frames, because the boss moves while it dashes.
        /// Example: (11, 3) starts a dash at 11 and then keeps the player 3 away, inside the
        /// slash's reach.
        /// </summary>
        private static string Step(Game game, WildHuntBossComponent boss, float at, float then = 0f)
        {
            Set(boss, "m_dashCooldownTimer", 0f);
            Set(boss, "m_revolverFireTimer", 99f);
            Set(boss, "m_aimPoseHoldTimer", 0f);
            int start = game.Output.GetStringBuilder().Length;
            Transform player = game.Host.Player.transform;
            player.position = boss.transform.position + Vector3.right * at;
            EngineLoop.RunFrame(Host.FrameTime);
            for (int i = 0; i < 8 && then > 0f; i++)
            {
                player.position = boss.transform.position + Vector3.right * then;
                EngineLoop.RunFrame(Host.FrameTime);
            }
            return game.Output.ToString().Substring(start);
        }

        [Fact]
        public void DashOnlyBetween5And11point5mAndItsSlashHitsOnlyWithin4point2m()
        {
            using var game = World();
            var boss = Boss(game, "wildhunt", "wait 0.1");
            // 4.5 lies below the 5 minimum and 12 above the 11.5 maximum, so neither distance
            // starts a dash.
            Assert.DoesNotContain("swing_longsword1", Step(game, boss, 4.5f));
            Assert.DoesNotContain("swing_longsword1", Step(game, boss, 12f));
            string near = Step(game, boss, 11f, 3f);
            Assert.Contains("swing_longsword1", near);
            Assert.Contains("Player took 41.4 damage", near);
            // 5.5 starts a dash, but the player stays 5.5 away, beyond 4.2, so the slash never
            // lands.
            string far = Step(game, boss, 5.5f, 5.5f);
            Assert.Contains("swing_longsword1", far);
            Assert.DoesNotContain("took 41.4", far);
        }

        [Fact]
        public void EveryThirdShotIsABurst()
        {
            using var game = World();
            var boss = Boss(game, "wildhunt", "wait 0.1");
            // Each round makes a shot due at once, blocks the dash, sets the player 10 away and
            // counts damage lines of either size over 0.8 s. The expected 1, 1, 3 means the third
            // shot hits three times.
            int[] shots = Enumerable.Range(0, 3).Select(_ =>
            {
                Set(boss, "m_revolverFireTimer", 0f);
                Set(boss, "m_dashCooldownTimer", 99f);
                game.Host.Player.transform.position = boss.transform.position + Vector3.right * 10f;
                return Regex.Matches(game.Run("wait 0.8"), "Player took (42.0|33.6) damage").Count;
            }).ToArray();
            Assert.Equal(new[] { 1, 1, 3 }, shots);
        }

        [Fact]
        public void StoredStatsWinOverAFreshCalculation()
        {
            using var game = World();
            game.Run("setkey defeated_bonemass");
            // The ZDO values are written before the first wait runs the boss's setup, so that
            // setup finds them and keeps 5000 and 3 instead of computing its tier stats.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(WildHuntBossModule.BossPrefabName), new Vector3(0f, 32f, 50f), Quaternion.identity);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set("WildHunt_ScaledMaxHP", 5000f);
            zdo.Set("WildHunt_DmgMult", 3f);
            game.Run("wait 0.1");
            Assert.Equal(5000f, go.GetComponent<Humanoid>().GetMaxHealth());
            Assert.Equal(3f, go.GetComponent<WildHuntBossComponent>().CurrentDamageMultiplier);
            Assert.DoesNotContain("Spawned Tier", game.Output.ToString());
        }

        [Fact]
        public void MeleeMultiplierAppliesOnlyToTheBossesAttacks()
        {
            using var game = World();
            var boss = Boss(game, "tod 0", "setkey defeated_bonemass", "wildhunt", "wait 0.1").GetComponent<Humanoid>();
            var skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton")).GetComponent<Humanoid>();
            game.Run("wait 0.1");
            Player player = game.Host.Player;
            // Places the attacker 1.5 to one side facing the player and returns the health lost to
            // that single attack.
            float Swing(Humanoid attacker, float side)
            {
                attacker.transform.position = player.transform.position + Vector3.right * side;
                attacker.transform.rotation = Quaternion.LookRotation(Vector3.left * side, Vector3.up);
                float before = player.GetHealth();
                Assert.True(attacker.StartAttack(player));
                return before - player.GetHealth();
            }
            int start = game.Output.GetStringBuilder().Length;
            // The skeleton's hit of 35 is not scaled and plays no katana sound. The boss's 45 is
            // scaled by the same 2.15 as in the tier test, giving 96.75.
            Assert.Equal(35f, Swing(skeleton, 1.5f), 2);
            Assert.DoesNotContain("KatanaSlash", game.Output.ToString().Substring(start));
            Assert.Equal(45f * 2.15f, Swing(boss, -1.5f), 2);
            Assert.Contains("play 'SFX_WildHunt_KatanaSlash'", game.Output.ToString().Substring(start));
        }
    }
}
