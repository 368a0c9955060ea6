/*
 * Starts the game with one edited config value and checks that every Harmony patch class is
 * applied under the plugin's GUID, that the config file holds the edited value and every setting,
 * and that disposing the Game removes all the patches again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BangBangMod;
using HarmonyLib;
using Xunit;

namespace BangBangTests
{
    public class PluginStartTests
    {
        [Fact]
        public void StartPatchesEveryClassReadsTheEditedConfigAndUnpatchesAtTheEnd()
        {
            MethodBase[] targets;
            using (var game = new Game("NightRaidChance = 0.25"))
            {
                var patchClasses = typeof(BangBangPlugin).Assembly.GetTypes()
                    .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
                Assert.Equal(11, patchClasses.Count);
                targets = patchClasses.Select(t =>
                {
                    var info = (HarmonyPatch)t.GetCustomAttributes(typeof(HarmonyPatch), false)[0];
                    // Each patch target is rebuilt from the attribute's declaring type and method
                    // name, so every one of these classes must name both on its class-level
                    // attribute.
                    return (MethodBase)AccessTools.Method(info.info.declaringType, info.info.methodName);
                }).ToArray();
                foreach (var target in targets)
                    Assert.Contains(BangBangPlugin.PluginGUID, Harmony.GetPatchInfo(target).Owners);

                Assert.Equal(0.25f, BangBangPlugin.NightRaidChance.Value);
                string cfg = File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", BangBangPlugin.PluginGUID + ".cfg"));
                Assert.Contains("NightRaidChance = 0.25", cfg);
                // Nine uncommented "key = value" lines, one for each setting.
                Assert.Equal(9, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
                Assert.Contains("BangBang - Дикая охота v1.0.0 loaded!", game.Output.ToString());
                Assert.DoesNotContain("Harmony patch failed", game.Output.ToString());
            }
            // Once a method is unpatched, GetPatchInfo can return null, hence the empty fallback
            // collection.
            foreach (var target in targets)
                Assert.DoesNotContain(BangBangPlugin.PluginGUID, Harmony.GetPatchInfo(target)?.Owners ?? new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]));
        }
    }
}
