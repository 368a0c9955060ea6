/*
 * Builds a custom boss creature and an NPC-only katana by cloning vanilla prefabs through Jotunn,
 * then registers both with the prefab and creature managers. RegisterBossAndWeapons runs the steps
 * in a fixed order. It finds a shader for asset loading, caches vanilla effects into public static
 * fields, builds the katana, and then builds the boss. The katana must exist before the boss
 * because the boss's default items hold a reference to it. Any exception is logged, and the
 * registered flag stays false, so a later call runs every step again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BangBangMod
{
    public static class WildHuntBossModule
    {
        public const string BossPrefabName = "WildHuntDeerBoss";
        public const string KatanaWeaponPrefabName = "WildHuntBossKatana_NPC";

        /// <summary>
        /// Set to true only after every step in RegisterBossAndWeapons completes, so a failed
        /// attempt leaves it false and does not block a retry.
        /// </summary>
        private static bool s_registered = false;

        // Vanilla resources cache
        public static EffectList VanillaHitEffects;
        /// <summary>
        /// Stays null on the first run if none of the probe prefabs are found, so readers of this
        /// field and of VanillaHitEffects must handle null.
        /// </summary>
        public static EffectList VanillaSmokeDespawnEffects;

        public static void RegisterBossAndWeapons()
        {
            // Repeated calls after a successful registration return here without cloning prefabs a
            // second time.
            if (s_registered) return;
            try
            {
                // The shader is looked up before the assets load because it is passed into the
                // material setup of the embedded assets.
                Shader foundShader = FindVanillaShader();

                // 1. Load the embedded meshes, material and sounds
                WildHuntAssets.Ensure3DAssetsLoaded(foundShader);

                // 2. Cache vanilla effects for visuals and sounds
                CacheVanillaEffects();

                // 3. Build and register the NPC-specific Samurai Katana
                GameObject bossKatanaNpc = BuildNpcKatanaWeapon();

                // 4. Clone Skeleton boss
                BuildAndRegisterDeerBoss(bossKatanaNpc);

                s_registered = true;
                BangBangPlugin.ModLogger?.LogInfo("[WildHuntBoss] Registered Boss 'WildHuntDeerBoss' and NPC arsenal!");
            }
            catch (Exception ex)
            {
                BangBangPlugin.ModLogger?.LogError("[WildHuntBoss] Failed to register boss: " + ex);
            }
        }

        private static Shader FindVanillaShader()
        {
            // The probes are tried in order and the first renderer with a usable shader wins. For
            // example, if SwordIron has no MeshRenderer, AxeIron is checked next.
            string[] probes = new string[] { "SwordIron", "AxeIron", "ArmorLeatherChest" };
            foreach (string probe in probes)
            {
                GameObject p = PrefabManager.Instance.GetPrefab(probe);
                if (p != null)
                {
                    MeshRenderer mr = p.GetComponentInChildren<MeshRenderer>(true);
                    if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.shader != null)
                    {
                        return mr.sharedMaterial.shader;
                    }
                }
            }
            // This is reached only when no probe prefab yields a shader.
            return Shader.Find("Standard");
        }

        private static void CacheVanillaEffects()
        {
            // Cache sword clash hit effects
            GameObject swordSource = PrefabManager.Instance.GetPrefab("SwordBlackmetal");
            // Falls back to SwordIron when SwordBlackmetal is not registered. If neither exists,
            // VanillaHitEffects keeps its previous value.
            if (swordSource == null) swordSource = PrefabManager.Instance.GetPrefab("SwordIron");
            if (swordSource != null)
            {
                ItemDrop vDrop = swordSource.GetComponent<ItemDrop>();
                if (vDrop != null && vDrop.m_itemData != null && vDrop.m_itemData.m_shared != null)
                {
                    VanillaHitEffects = vDrop.m_itemData.m_shared.m_hitEffect;
                }
            }

            // Cache smoke/clink despawn sounds
            string[] effectProbes = new string[] { "vfx_odin_despawn", "sfx_odin_despawn", "vfx_spawn_large", "vfx_spawn" };
            // Only probes that resolve to a prefab are added, so the list can hold anywhere from
            // zero to four entries, in probe order.
            List<EffectList.EffectData> effectDataList = new List<EffectList.EffectData>();
            foreach (string probe in effectProbes)
            {
                GameObject p = PrefabManager.Instance.GetPrefab(probe);
                if (p != null)
                {
                    EffectList.EffectData eData = new EffectList.EffectData();
                    eData.m_prefab = p;
                    eData.m_enabled = true;
                    effectDataList.Add(eData);
                }
            }

            // The field is replaced only when at least one probe was found. With zero matches it
            // keeps whatever it held before.
            if (effectDataList.Count > 0)
            {
                VanillaSmokeDespawnEffects = new EffectList();
                VanillaSmokeDespawnEffects.m_effectPrefabs = effectDataList.ToArray();
            }
        }

        private static GameObject BuildNpcKatanaWeapon()
        {
            // 1. Clone base sword prefab as donor
            string donorName = "SwordBlackmetal";
            // Uses the same donor fallback as CacheVanillaEffects. SwordIron is used whenever
            // SwordBlackmetal is absent.
            if (PrefabManager.Instance.GetPrefab(donorName) == null)
                donorName = "SwordIron";

            GameObject katanaWeaponObj = PrefabManager.Instance.CreateClonedPrefab(KatanaWeaponPrefabName, donorName);
            // Resets the clone's root scale to one regardless of the donor's scale.
            katanaWeaponObj.transform.localScale = Vector3.one; // Apply standard weapon geometry scale

            // Disable vanilla donor meshes and particles inside 'attach'
            Transform attachRoot = katanaWeaponObj.transform.Find("attach");
            // Hides the donor's look without removing components. Renderers are disabled and
            // particle objects are deactivated, including inactive children because of the true
            // argument.
            if (attachRoot != null)
            {
                Renderer[] children = attachRoot.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < children.Length; i++)
                {
                    if (children[i] != null) children[i].enabled = false;
                }

                ParticleSystem[] particles = attachRoot.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    if (particles[i] != null) particles[i].gameObject.SetActive(false);
                }
            }

            // Configure ItemDrop + ItemData + SharedData directly
            ItemDrop itemDrop = katanaWeaponObj.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                // Points the drop prefab at the clone, so a dropped copy of this item spawns the
                // katana and not the donor sword.
                itemDrop.m_itemData.m_dropPrefab = katanaWeaponObj;
                ItemDrop.ItemData.SharedData sh = itemDrop.m_itemData.m_shared;
                sh.m_name = "Samurai Katana";
                sh.m_useDurability = false;        // prevent breakage

                // AI range & decision settings
                sh.m_aiAttackRange = 3.2f;
                sh.m_aiAttackRangeMin = 0.0f;
                sh.m_aiAttackInterval = 1.65f;
                sh.m_aiAttackMaxAngle = 35f;
                // Together with the range of 3.2 and a minimum of 0, this lets the AI pick the
                // katana at any distance up to 3.2, once every 1.65 seconds at most, within 35
                // degrees of facing.
                sh.m_aiPrioritized = true;

                // Damage: configured slash plus a quarter of it as pierce
                HitData.DamageTypes damages = new HitData.DamageTypes();
                // The config is read once here, so a later config change does not alter the built
                // prefab. For example, slash 100 gives pierce 100 × 0.25 = 25.
                damages.m_slash = BangBangPlugin.BaseKatanaSlashDamage.Value;
                damages.m_pierce = BangBangPlugin.BaseKatanaSlashDamage.Value * 0.25f;
                sh.m_damages = damages;
                sh.m_attackForce = 45f;

                // Clone and override attack logic (isolates casting for NPC only)
                if (sh.m_attack != null)
                {
                    // Cloning gives this prefab its own Attack object, so the three edits below
                    // apply to that copy and not to the instance reached through the cloned shared
                    // data.
                    sh.m_attack = sh.m_attack.Clone();
                    // The hit range of 3.1 sits just under the AI decision range of 3.2 set above.
                    sh.m_attack.m_attackRange = 3.1f;
                    sh.m_attack.m_attackAngle = 110f; // Broad frontal angle
                    // A factor of 0.45 slows the swing, matching the heavy-swing intent.
                    sh.m_attack.m_speedFactor = 0.45f; // Heavy swing speed
                }
            }

            PrefabManager.Instance.AddPrefab(katanaWeaponObj);
            return katanaWeaponObj;
        }

        private static void BuildAndRegisterDeerBoss(GameObject katanaWeapon)
        {
            // Clone Skeleton as base donor
            string baseDonorName = "Skeleton";
            // Draugr is used as the donor only when Skeleton is not registered. Draugr's own
            // presence is not checked.
            if (PrefabManager.Instance.GetPrefab(baseDonorName) == null)
                baseDonorName = "Draugr";

            GameObject bossPrefab = PrefabManager.Instance.CreateClonedPrefab(BossPrefabName, baseDonorName);
            // Scales the whole boss to 118 percent of the donor's size.
            bossPrefab.transform.localScale = Vector3.one * 1.18f; // Boss size scale

            // 1. Setup Humanoid & Character components
            Humanoid humanoid = bossPrefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = "$enemy_wildhunt_deerboss";
                humanoid.m_boss = true;
                // Links the boss to the raid manager's event name, so the boss flag and event
                // apply together.
                humanoid.m_bossEvent = WildHuntRaidManager.EventName;
                humanoid.m_faction = Character.Faction.Boss;
                humanoid.m_group = "WildHunt";

                // Health is copied from config at build time, like the katana damage.
                humanoid.m_health = BangBangPlugin.BaseBossHealth.Value;

                // Movement profile
                humanoid.m_walkSpeed = 2.6f;
                humanoid.m_runSpeed = 6.8f;
                humanoid.m_turnSpeed = 320f;
                humanoid.m_runTurnSpeed = 280f;
                humanoid.m_acceleration = 1.2f;
                humanoid.m_staggerWhenBlocked = false;
                // A factor of zero keeps damage from building toward a stagger, and blocked
                // attacks do not stagger it either.
                humanoid.m_staggerDamageFactor = 0f; // Immune to staggerFromDamage

                // Resistances: Arrows (Pierce) resistant, Axe/Pickaxe ignored
                humanoid.m_damageModifiers.m_pierce = HitData.DamageModifier.Resistant;
                humanoid.m_damageModifiers.m_chop = HitData.DamageModifier.Ignore;
                humanoid.m_damageModifiers.m_pickaxe = HitData.DamageModifier.Ignore;

                // Import Deer vocalizations
                GameObject deerPrefab = PrefabManager.Instance.GetPrefab("Deer");
                if (deerPrefab != null)
                {
                    Character deerChar = deerPrefab.GetComponent<Character>();
                    BaseAI deerAI = deerPrefab.GetComponent<BaseAI>();
                    BaseAI bossAI = bossPrefab.GetComponent<BaseAI>();

                    // Copy deer hit/death effects to Character
                    if (deerChar != null)
                    {
                        // Deer effects replace the donor's only when the deer's list is non-empty.
                        // Otherwise the donor's hit and death effects stay in place.
                        if (deerChar.m_hitEffects != null && deerChar.m_hitEffects.m_effectPrefabs != null && deerChar.m_hitEffects.m_effectPrefabs.Length > 0)
                        {
                            humanoid.m_hitEffects = deerChar.m_hitEffects;
                        }
                        if (deerChar.m_deathEffects != null && deerChar.m_deathEffects.m_effectPrefabs != null && deerChar.m_deathEffects.m_effectPrefabs.Length > 0)
                        {
                            humanoid.m_deathEffects = deerChar.m_deathEffects;
                        }
                    }

                    // Copy deer idle sounds to AI
                    if (deerAI != null && bossAI != null)
                    {
                        // Both AIs must be present. The deer's idle sound is played on a 6 second
                        // interval with a 0.65 chance.
                        bossAI.m_idleSound = deerAI.m_idleSound;
                        bossAI.m_idleSoundInterval = 6f;
                        bossAI.m_idleSoundChance = 0.65f;
                        bossAI.m_alertedEffects = deerAI.m_alertedEffects;
                    }
                }

                // Give NPC the custom samurai katana item
                humanoid.m_defaultItems = new GameObject[] { katanaWeapon };
                // Emptying the donor's random gear pools leaves m_defaultItems as the only source
                // of equipment, so the boss always carries the katana.
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
            }

            // 2. Setup BaseAI & MonsterAI (Aggressive Huntsman)
            MonsterAI monsterAI = bossPrefab.GetComponent<MonsterAI>();
            if (monsterAI != null)
            {
                monsterAI.m_viewRange = 65f;
                monsterAI.m_viewAngle = 160f;
                monsterAI.m_hearRange = 80f;
                monsterAI.m_alertRange = 55f;
                monsterAI.m_mistVision = true;
                monsterAI.m_enableHuntPlayer = true;
                monsterAI.m_attackPlayerObjects = true;
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
                // A threshold of zero means low health never triggers fleeing. Together with the
                // other flee flags set to false, the boss keeps fighting.
                monsterAI.m_fleeIfLowHealth = 0f;
                monsterAI.m_fleeIfNotAlerted = false;
                monsterAI.m_afraidOfFire = false;
                monsterAI.m_avoidFire = false;
                monsterAI.m_avoidWater = true;
                monsterAI.m_minAttackInterval = 0.95f;
                monsterAI.m_circleTargetInterval = 8f;
                monsterAI.m_circleTargetDuration = 2.4f;
                monsterAI.m_circleTargetDistance = 9f;

                // Disable day despawn
                FieldInfo despawnField = AccessTools.Field(typeof(MonsterAI), "m_despawnInDay");
                // Set through reflection by field name. If the field is not found, nothing is
                // changed and no error is raised.
                if (despawnField != null)
                {
                    despawnField.SetValue(monsterAI, false);
                }
            }

            // 3. Configure CharacterDrop (Deer Hide & Meat + Coins)
            CharacterDrop charDrop = bossPrefab.GetComponent<CharacterDrop>();
            // Adds a CharacterDrop when the donor has none, so the loot setup below always has a
            // target.
            if (charDrop == null)
            {
                charDrop = bossPrefab.AddComponent<CharacterDrop>();
            }

            // Replaces the donor's drop list entirely, so only the three entries below remain, or
            // fewer if some items are missing.
            charDrop.m_drops = new List<CharacterDrop.Drop>();
            // A chance of 1.0 makes each drop certain. For example, hide drops 2 to 5, meat 2 to
            // 4, and coins 5 to 25.
            AddLootDrop(charDrop.m_drops, "DeerHide", 2, 5, 1.0f);
            AddLootDrop(charDrop.m_drops, "DeerMeat", 2, 4, 1.0f);
            AddLootDrop(charDrop.m_drops, "Coins", 5, 25, 1.0f);

            // 4. Attach custom boss component
            bossPrefab.AddComponent<WildHuntBossComponent>();

            // 5. Register custom creature
            CustomCreature customBoss = new CustomCreature(bossPrefab, false);
            // Registered last, after every component on the prefab has been configured.
            CreatureManager.Instance.AddCreature(customBoss);
        }

        private static void AddLootDrop(List<CharacterDrop.Drop> list, string itemName, int minAmt, int maxAmt, float chance)
        {
            GameObject itemPrefab = PrefabManager.Instance.GetPrefab(itemName);
            // Unknown item names leave the list unchanged, so a missing item just removes that one
            // drop.
            if (itemPrefab == null) return; // Drop safely skipped if unavailable

            CharacterDrop.Drop drop = new CharacterDrop.Drop();
            drop.m_prefab = itemPrefab;
            drop.m_amountMin = minAmt;
            drop.m_amountMax = maxAmt;
            drop.m_chance = chance;
            // Both flags are off, so amounts are not split per player and not scaled by creature
            // level.
            drop.m_onePerPlayer = false;
            drop.m_levelMultiplier = false;
            list.Add(drop);
        }
    }
}
