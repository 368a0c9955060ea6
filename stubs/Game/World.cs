// Stand-in for the game (global namespace): network scene, world clock, events, messages, localization, console and music, plain single player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the single-player world services as singletons that set their static instance in Awake
/// and clear it in OnDestroy only while it still points at them. ZNetScene fills itself from
/// GamePrefabs, and ZoneSystem points the physics ground height at its flat level. EnvMan advances
/// the day clock unless Game is paused. RandEventSystem runs one event at a time and announces it
/// through MessageHud and Localization. MusicMan picks a track from the event, the player and
/// daylight, and Terminal holds console commands that drive these services.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    /// <summary>
    /// Always true here, while the game's ZNet answers whether this instance hosts the world.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>Stand-in extra: this machine's peer id, the sender of local RPCs.</summary>
    public long GetUID() => 1L;
}

public struct ZDOID { }

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;

    public bool GetBool(string name, bool defaultValue) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue) => Get(name, defaultValue);
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake() { m_zdo = new ZDO(); }

    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Owner whenever the view is valid here, while the game checks which peer owns the ZDO.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);

    /// <summary>
    /// The target id is ignored, and a registered handler runs at once on this object with this
    /// machine's id as sender, where the game routes the call over the network.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f(ZNet.instance != null ? ZNet.instance.GetUID() : 1L, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] private Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GamePrefabs.All) AddPrefab(prefab);
    }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out var go) && go != null ? go : null;

    /// <summary>Stand-in extra: registers a prefab by its name (Jotunn's PrefabManager calls it).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name] = prefab;
    }

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;
    /// <summary>Stand-in extra: the height of the flat ground everywhere.</summary>
    public float m_groundHeight = 32f;
    [NonSerialized] private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
        Physics.groundHeight = p => m_groundHeight;
    }

    private void OnDestroy()
    {
        if (!ReferenceEquals(instance, this)) return;
        instance = null;
        Physics.groundHeight = p => 0f;
    }

    public bool GetGlobalKey(string name) => name != null && m_globalKeys.Contains(name);
    /// <summary>Stand-in extra, used by the `setkey` command.</summary>
    public void SetGlobalKey(string name) { if (!string.IsNullOrEmpty(name)) m_globalKeys.Add(name); }

    /// <summary>
    /// Ignores the position and the margin and always reports the flat ground height, where the
    /// game probes the terrain at that point.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin)
    {
        height = m_groundHeight;
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    /// <summary>Stand-in extra: seconds of one in-game day.</summary>
    public float m_dayLengthSec = 1200f;
    private int m_day = 1;
    private float m_timeOfDay = 0.5f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    private void Update()
    {
        if (Game.IsPaused() || m_dayLengthSec <= 0f) return;
        m_timeOfDay += Time.deltaTime / m_dayLengthSec;
        while (m_timeOfDay >= 1f) { m_timeOfDay -= 1f; m_day++; }
    }

    public static bool IsDaylight() => instance != null && instance.m_timeOfDay >= 0.25f && instance.m_timeOfDay < 0.75f;
    public static bool IsNight() => instance != null && (instance.m_timeOfDay < 0.2f || instance.m_timeOfDay >= 0.8f);
    public int GetDay() => m_day;
    /// <summary>Stand-in extra: the time of day as a fraction (0 midnight, 0.5 noon).</summary>
    public float GetDayFraction() => m_timeOfDay;
    /// <summary>Stand-in extra: sets the time of day (the day count stays), used by the `tod` command.</summary>
    public void SetTimeOfDay(float fraction) => m_timeOfDay = Mathf.Clamp01(fraction) % 1f;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    /// <summary>Stand-in extra: seconds the event has been running.</summary>
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; private set; }

    public List<RandomEvent> m_events = new List<RandomEvent>
    {
        new RandomEvent { m_name = "army_eikthyr", m_duration = 120f, m_startMessage = "$event_eikthyrarmy_start", m_endMessage = "$event_eikthyrarmy_end", m_forceMusic = "CombatEventL1", m_requiredGlobalKeys = new List<string> { "defeated_eikthyr" } },
        new RandomEvent { m_name = "skeletons", m_duration = 120f, m_startMessage = "$event_skeletons_start", m_endMessage = "$event_skeletons_end", m_forceMusic = "CombatEventL1" },
    };
    [NonSerialized] private RandomEvent m_randomEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>
    /// The event's clock runs whether or not a player is near, so m_pauseIfNoPlayerInArea is never
    /// read. Nothing here starts events at random, since Start schedules none; they begin only
    /// through SetRandomEventByName.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.fixedDeltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration) ResetRandomEvent();
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.FirstOrDefault(e => e != null && e.m_name == name);
        if (ev == null) return;
        if (m_randomEvent != null) ResetRandomEvent();
        m_randomEvent = ev;
        ev.m_pos = pos;
        ev.m_time = 0f;
        if (!string.IsNullOrEmpty(ev.m_startMessage) && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
        Console.WriteLine($"[Event] started {name} at {pos}");
    }

    public void ResetRandomEvent()
    {
        RandomEvent ev = m_randomEvent;
        if (ev == null) return;
        m_randomEvent = null;
        if (!string.IsNullOrEmpty(ev.m_endMessage) && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_endMessage);
        Console.WriteLine($"[Event] ended {ev.m_name}");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance { get; private set; }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    /// <summary>
    /// Only prints the localized text and ignores the type, amount and icon, where the game shows
    /// the message on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool flag5 = false, bool flag6 = false)
    {
        Console.WriteLine("[Message] " + Localization.instance.Localize(text));
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    /// <summary>Stand-in extra: the current language (English unless the start is told another).</summary>
    public static string language { get; set; } = "English";

    private static readonly Regex s_token = new Regex(@"\$([\p{L}\p{Nd}_]+)");
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    private Localization()
    {
        AddWord("English", "event_eikthyrarmy_start", "The forest is moving...");
        AddWord("English", "event_eikthyrarmy_end", "The forest rests again");
        AddWord("English", "event_skeletons_start", "Skeleton surprise!");
        AddWord("English", "event_skeletons_end", "The dead sleep again");
    }

    /// <summary>Stand-in extra: adds one string (key with or without its leading '$') to a language.</summary>
    public void AddWord(string language, string key, string value)
    {
        if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key)) return;
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key.TrimStart('$')] = value ?? "";
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            if (m_words.TryGetValue(language ?? "English", out var words) && words.TryGetValue(key, out var s)) return s;
            if (m_words.TryGetValue("English", out words) && words.TryGetValue(key, out s)) return s;
            return m.Value;
        });
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
        /// <summary>The words of the line; Args[0] is the command.</summary>
        public string[] Args;
        public string FullLine;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;
        public bool IsCheat;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; Action = action; IsCheat = isCheat;
            commands[command] = this;
        }
    }

    /// <summary>Every registered console command by name (case-insensitive).</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static Terminal instance { get; private set; }
    private static bool s_gameCommandsAdded;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_gameCommandsAdded) return;
        s_gameCommandsAdded = true;

        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command, StringComparer.OrdinalIgnoreCase))
                args.Context.AddString($"{c.Command} - {c.Description}");
        });
        new ConsoleCommand("setkey", "setkey <key>: sets a global key", args =>
        {
            if (args.Args.Length < 2) { args.Context.AddString("Usage: setkey <key>"); return; }
            if (ZoneSystem.instance == null) { args.Context.AddString("No world"); return; }
            ZoneSystem.instance.SetGlobalKey(args.Args[1]);
            args.Context.AddString("Setting global key " + args.Args[1]);
        }, true);
        new ConsoleCommand("tod", "tod <0..1>: sets the time of day (0 midnight, 0.5 noon)", args =>
        {
            if (args.Args.Length < 2 || !float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            { args.Context.AddString("Usage: tod <0..1>"); return; }
            if (EnvMan.instance == null) { args.Context.AddString("No world"); return; }
            EnvMan.instance.SetTimeOfDay(f);
            args.Context.AddString($"Setting time of day: {EnvMan.instance.GetDayFraction().ToString("F2", CultureInfo.InvariantCulture)} (day {EnvMan.instance.GetDay()})");
        }, true);
        new ConsoleCommand("event", "event <name>: starts an event at the player", args =>
        {
            if (args.Args.Length < 2) { args.Context.AddString("Usage: event <name>"); return; }
            RandEventSystem res = RandEventSystem.instance;
            string name = args.Args[1];
            if (res == null || !res.m_events.Any(e => e != null && e.m_name == name)) { args.Context.AddString("Unknown event " + name); return; }
            Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            res.SetRandomEventByName(name, pos);
            args.Context.AddString("Starting event " + name);
        }, true);
        new ConsoleCommand("killall", "Kills every creature but the player", args =>
        {
            int count = 0;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == Player.m_localPlayer || c.IsDead()) continue;
                HitData hit = new HitData();
                hit.m_damage.m_damage = 1e10f;
                c.Damage(hit);
                count++;
            }
            args.Context.AddString($"Killed {count} creatures");
        }, true);
        new ConsoleCommand("goto", "goto <x> <z>: moves the player there", args =>
        {
            if (args.Args.Length < 3
                || !float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            { args.Context.AddString("Usage: goto <x> <z>"); return; }
            if (Player.m_localPlayer == null) { args.Context.AddString("No player"); return; }
            float y = 0f;
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetSolidHeight(new Vector3(x, 0f, z), out y, 1000);
            Player.m_localPlayer.transform.position = new Vector3(x, y, z);
            args.Context.AddString($"Moved to {Player.m_localPlayer.transform.position}");
        }, true);
    }

    /// <summary>
    /// Prints to standard output rather than to the in-game console window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine($"[Terminal] {text}");

    /// <summary>Stand-in extra: runs one console line as the game's terminal does.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out var cmd)) { AddString("Unknown command " + words[0]); return; }
        try { cmd.Action?.Invoke(new ConsoleEventArgs { Context = this, Args = words, FullLine = line.Trim() }); }
        catch (Exception e) { AddString($"Error in {cmd.Command}: {e.Message}"); }
    }
}

public static class Game
{
    /// <summary>Stand-in extra: set to pause the game.</summary>
    public static bool m_paused;
    public static bool IsPaused() => m_paused;
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop = true;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance { get; private set; }

    public List<NamedMusic> m_music = new List<NamedMusic>();
    private AudioSource m_musicSource;
    [NonSerialized] private NamedMusic m_currentMusic;
    [NonSerialized] private AudioClip m_currentClip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_music.Count == 0)
        {
            m_music.Add(Track("menu", 0.6f));
            m_music.Add(Track("morning", 0.5f));
            m_music.Add(Track("CombatEventL1", 0.7f));
        }
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.playOnAwake = false;
        m_musicSource.loop = true;
    }

    private static NamedMusic Track(string name, float volume)
        => new NamedMusic { m_name = name, m_volume = volume, m_clips = new[] { AudioClip.Create("music_" + name, 44100 * 4, 1, 44100, false) } };

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    private void Update()
    {
        // The volume goes back to the track's own each frame; others (the boss music) may lower it after this.
        if (m_currentMusic != null) m_musicSource.volume = m_currentMusic.m_volume;

        string wanted = null;
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        if (ev != null && !string.IsNullOrEmpty(ev.m_forceMusic)) wanted = ev.m_forceMusic;
        else if (Player.m_localPlayer == null) wanted = "menu";
        else if (EnvMan.IsDaylight()) wanted = "morning";

        NamedMusic track = wanted == null ? null
            : m_music.FirstOrDefault(m => m != null && m.m_enabled && m.m_name == wanted && m.m_clips != null && m.m_clips.Length > 0 && m.m_clips[0] != null);
        AudioClip clip = track?.m_clips[0];
        if (track == m_currentMusic && clip == m_currentClip) return;

        m_currentMusic = track;
        m_currentClip = clip;
        if (track == null)
        {
            if (m_musicSource.isPlaying) m_musicSource.Stop();
            return;
        }
        m_musicSource.clip = clip;
        m_musicSource.loop = track.m_loop;
        m_musicSource.volume = track.m_volume;
        m_musicSource.Play();
    }
}
