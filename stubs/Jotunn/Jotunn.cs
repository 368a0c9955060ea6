// Stand-in for Jotunn (the modding library): prefab, creature and localization managers.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public CustomCreature(GameObject gameObject, bool fixReference) { Prefab = gameObject; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            foreach (var pair in tokenValue) Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>
    /// Registered prefabs are found first, then the game's. Clones are made under an inactive container, so nothing on them
    /// wakes; registered prefabs reach the game's ZNetScene, now and each time one wakes.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        private PrefabManager()
        {
            new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(PrefabManager), nameof(ZNetSceneAwakePostfix)));
        }

        /// <summary>Stand-in extra: the host raises the event once the game's prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable() { _ = Instance; OnVanillaPrefabsAvailable?.Invoke(); }

        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            foreach (var prefab in Instance.m_prefabs.Values) __instance.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            return (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null) ?? GamePrefabs.Get(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            if (m_container == null)
            {
                m_container = new GameObject("JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public class CreatureManager
    {
        private static CreatureManager s_instance;
        public static CreatureManager Instance => s_instance ??= new CreatureManager();

        public void AddCreature(CustomCreature customCreature) => PrefabManager.Instance.AddPrefab(customCreature.Prefab);
    }

    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;
    }
}
