/*
 * Checks that the boss and katana prefabs are built from the game's own prefabs with stats taken
 * from config, that registration runs only once, that embedded gzip meshes are read with the
 * correct index format, and how the metallic-gloss texture is derived from roughness. A Harmony
 * prefix on ReadEmbeddedBytes supplies generated mesh bytes for the large-mesh cases and is
 * removed in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BangBangMod;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BangBangTests
{
    public class RegistrationTests
    {
        [Fact]
        public void BossAndKatanaAreRegisteredFromTheGamePrefabsWithTheConfiguredStats()
        {
            // Two settings separated by a newline, one per config line.
            using var game = new Game("BaseBossHealth = 1234\nBaseKatanaSlashDamage = 50");
            game.Run("play");
            Assert.Contains("[WildHuntBoss] Registered Boss 'WildHuntDeerBoss' and NPC arsenal!", game.Output.ToString());
            Assert.DoesNotContain("Missing embedded mesh resource", game.Output.ToString());

            GameObject boss = ZNetScene.instance.GetPrefab(WildHuntBossModule.BossPrefabName);
            Assert.NotNull(boss.GetComponent<WildHuntBossComponent>());
            var humanoid = boss.GetComponent<Humanoid>();
            Assert.Equal(Character.Faction.Boss, humanoid.m_faction);
            Assert.Equal(1234f, humanoid.m_health);
            GameObject katana = Assert.Single(humanoid.m_defaultItems);
            Assert.Equal(WildHuntBossModule.KatanaWeaponPrefabName, katana.name);
            var shared = katana.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(50f, shared.m_damages.m_slash);
            // Pierce comes out as a quarter of slash: 50 * 0.25 = 12.5.
            Assert.Equal(12.5f, shared.m_damages.m_pierce);
            // The stock sword must keep its own slash value, so the katana's item data is not
            // shared with it.
            Assert.NotEqual(50f, PrefabManager.Instance.GetPrefab("SwordBlackmetal").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash);
            // Every renderer under the katana's attach node is disabled, including inactive ones.
            Assert.All(katana.transform.Find("attach").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

            var drops = boss.GetComponent<CharacterDrop>().m_drops;
            // Drop prefab names with their minimum and maximum amounts, in this order.
            Assert.Equal(new[] { "DeerHide:2-5", "DeerMeat:2-4", "Coins:5-25" }, drops.Select(d => $"{d.m_prefab.name}:{d.m_amountMin}-{d.m_amountMax}"));

            Material mat = WildHuntAssets.BossPbrMaterial;
            Assert.NotNull(mat.GetTexture("_MainTex"));
            Assert.NotNull(mat.GetTexture("_MetallicGlossMap"));
            Assert.NotNull(mat.GetTexture("_BumpMap"));
            Assert.NotNull(WildHuntAssets.KatanaSlashClip);
        }

        [Fact]
        public void RegistrationRunsOnlyOnce()
        {
            using var game = new Game();
            GameObject katana = PrefabManager.Instance.GetPrefab(WildHuntBossModule.KatanaWeaponPrefabName);
            WildHuntBossModule.RegisterBossAndWeapons();
            // A second call must leave the already registered prefab in place rather than build a
            // new one.
            Assert.Same(katana, PrefabManager.Instance.GetPrefab(WildHuntBossModule.KatanaWeaponPrefabName));
        }

        [Fact]
        public void EmbeddedMeshIsReadFromItsFormatAndAMissingOneIsNull()
        {
            using var game = new Game();
            Mesh quad = WildHuntAssets.LoadEmbeddedMesh("DeerHead.bin.gz", "Mesh_DeerHead");
            // Four vertices and six indices, that is, two triangles.
            Assert.Equal(4, quad.vertices.Length);
            Assert.Equal(4, quad.normals.Length);
            Assert.Equal(4, quad.uv.Length);
            Assert.Equal(6, quad.triangles.Length);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, quad.indexFormat);
            // A name with no matching resource returns null and is logged, rather than throwing.
            Assert.Null(WildHuntAssets.LoadEmbeddedMesh("NoSuchMesh.bin.gz", "Mesh_None"));
            Assert.Contains("Missing embedded mesh resource: NoSuchMesh.bin.gz", game.Output.ToString());

            var harmony = new HarmonyLib.Harmony("tests.bigmesh");
            harmony.Patch(typeof(WildHuntAssets).GetMethod(nameof(WildHuntAssets.ReadEmbeddedBytes)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(RegistrationTests), nameof(BigMeshBytes)));
            try
            {
                // The index format follows the vertex count, not the largest index: 65000 vertices
                // stay 16-bit, while 65536 switch to 32-bit even though the largest index, 65535,
                // would still fit in 16 bits.
                Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, WildHuntAssets.LoadEmbeddedMesh("65000", "Mesh_Big").indexFormat);
                Mesh big = WildHuntAssets.LoadEmbeddedMesh("65536", "Mesh_Big");
                Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, big.indexFormat);
                Assert.Equal(65536, big.vertices.Length);
                Assert.Equal(65535, big.triangles[2]);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        // A mesh of that many vertices with one triangle on its last three.
        private static bool BigMeshBytes(string resourceName, ref byte[] __result)
        {
            // Non-numeric names fall through to the real reader, so only the numeric names used
            // here get generated data.
            if (!uint.TryParse(resourceName, out uint verts)) return true;
            var raw = new MemoryStream();
            var w = new BinaryWriter(raw);
            w.Write(verts); w.Write(3u);
            // 32 zero bytes per vertex, followed by three uint indices.
            w.Write(new byte[verts * 32]);
            w.Write(verts - 3); w.Write(verts - 2); w.Write(verts - 1);
            var gz = new MemoryStream();
            using (var zip = new GZipStream(gz, CompressionLevel.Fastest)) zip.Write(raw.ToArray());
            __result = gz.ToArray();
            // Returning false skips the original method, so the generated bytes become the result.
            return false;
        }

        [Fact]
        public void MetallicGlossMapFollowsRoughness()
        {
            var rough = new Texture2D(3, 1, TextureFormat.RGBA32, false, true);
            rough.SetPixels(new[] { new Color(0.26f, 0f, 0f, 1f), new Color(0.1f, 0f, 0f, 1f), new Color(0.8f, 0f, 0f, 1f) });
            var build = typeof(WildHuntAssets).GetMethod("BuildMetallicGlossMap", BindingFlags.NonPublic | BindingFlags.Static);
            Color[] mg = ((Texture2D)build.Invoke(null, new object[] { rough, 0.9f })).GetPixels();
            // Roughness 0.26 gives metallic 0.45 and alpha 1 - 0.26 = 0.74; at roughness 0.1
            // metallic is the full 0.9 passed in, and at 0.8 it drops to 0 with alpha 0.2.
            Assert.Equal(0.45f, mg[0].r, 3);
            Assert.Equal(0.74f, mg[0].a, 3);
            Assert.Equal(0.9f, mg[1].r, 3);
            Assert.Equal(0f, mg[2].r, 3);
            Assert.Equal(0.2f, mg[2].a, 3);
            Assert.Null(build.Invoke(null, new object[] { null, 0.9f }));
        }
    }
}
