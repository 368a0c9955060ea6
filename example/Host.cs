// The start's host: does the part of the plug-in loader, the game's boot, main menu and world, frame by frame.
using System;
using System.Globalization;
using BangBangMod;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace BangBangExample
{
    /// <summary>
    /// Host drives the whole run on one thread. Start must be called once before any Line. Each
    /// step builds scene objects and then runs one EngineLoop frame before anything is printed.
    /// Once Ended is set, every later line is dropped.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every RunFrame call in Host passes this step. `wait` hands it to EngineLoop.Run along
        /// with the requested seconds.
        /// </summary>
        public const float FrameTime = 1f / 30f;

        public GameObject PluginObject { get; private set; }
        public BangBangPlugin Plugin { get; private set; }
        public SceneLoader Splash { get; private set; }
        public FejdStartup Menu { get; private set; }
        public Hud Hud { get; private set; }
        public Terminal Terminal { get; private set; }
        public Player Player { get; private set; }
        /// <summary>
        /// Only LoadWorld sets Player, so this flag decides whether Line still accepts menu
        /// commands.
        /// </summary>
        public bool InWorld => Player != null;
        public bool Ended { get; private set; }

        /// <summary>
        /// Both settings are static and must be in place before Start adds the plug-in, because the
        /// plug-in's base constructor builds its config path from Paths.GameRootPath.
        /// </summary>
        public Host(string gameDir, string language)
        {
            Paths.GameRootPath = gameDir;
            Localization.language = language;
        }

        /// <summary>The plug-in loader's part, then the game's boot: the splash, then the main menu.</summary>
        public void Start()
        {
            // The plug-in gets an object of its own, so Quit can end it by destroying just that
            // object.
            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = PluginObject.AddComponent<BangBangPlugin>();

            // The splash gets one frame and is printed, then its object is destroyed before
            // anything of the menu exists.
            Splash = new GameObject("SceneLoader").AddComponent<SceneLoader>();
            EngineLoop.RunFrame(FrameTime);
            Screens.Print("Boot splash", Splash.gameObject);
            UnityEngine.Object.Destroy(Splash.gameObject);

            Terminal = new GameObject("Console").AddComponent<Terminal>();
            new GameObject("MusicMan").AddComponent<MusicMan>();
            // This is raised after the console and music objects exist and before the main menu
            // object is made.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            EngineLoop.RunFrame(FrameTime);
            PrintMenu();
        }

        /// <summary>One line of input: a menu command at the main menu, the host's `wait` and `quit`, else the game's console.</summary>
        public void Line(string line)
        {
            // Empty entries are dropped, so a blank or all-space line gives no parts and is
            // ignored. After Quit, lines are ignored without being echoed.
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || Ended) return;
            Console.WriteLine("> " + line.Trim());
            // `quit` and `wait` work in every state, ahead of the menu words and the console.
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": Quit(); return;
                case "wait":
                    // The number is parsed with the invariant culture, so `wait 1.5` works under
                    // any locale. A missing or unparsable number prints the usage line and runs no
                    // frames.
                    if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                        EngineLoop.Run(seconds, FrameTime);
                    else Console.WriteLine("[Host] usage: wait <seconds>");
                    return;
            }
            // Menu words only count while no player exists. After `play`, words such as `back`
            // fall through to the console like any other line.
            if (!InWorld)
            {
                switch (parts[0].ToLowerInvariant())
                {
                    // Each menu action is followed by one frame and then a reprint of the menu
                    // canvas.
                    case "characters": Menu.ShowCharacterSelection(); EngineLoop.RunFrame(FrameTime); PrintMenu(); return;
                    case "credits": Menu.ShowCredits(); EngineLoop.RunFrame(FrameTime); PrintMenu(); return;
                    case "back": Menu.BackToMainMenu(); EngineLoop.RunFrame(FrameTime); PrintMenu(); return;
                    case "play": LoadWorld(); return;
                }
            }
            // The trimmed line goes to the console with its case unchanged, followed by exactly
            // one frame.
            Terminal.TryRunCommand(line.Trim());
            EngineLoop.RunFrame(FrameTime);
        }

        /// <summary>The loading screen, then the world: the network scene, zones, clock, events, messages and the local player.</summary>
        public void LoadWorld()
        {
            // The menu goes first. After this method, Player is set, so Line no longer routes
            // anything to Menu.
            UnityEngine.Object.Destroy(Menu.gameObject);
            Hud = new GameObject("Hud").AddComponent<Hud>();
            Screens.Print("Loading screen", Hud.LoadingScreenRoot);
            EngineLoop.RunFrame(FrameTime);

            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            var zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("EnvMan").AddComponent<EnvMan>();
            new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            // ZNetScene must already exist here, since the player is instantiated from its Player
            // prefab. It spawns at the origin, at the ground height held by the zone system.
            GameObject player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, zones.m_groundHeight, 0f), Quaternion.identity);
            player.name = "Player";
            Player = player.GetComponent<Player>();
            EngineLoop.RunFrame(FrameTime);
            // The loading screen is hidden only after a frame has run with the player in place.
            Hud.HideLoadingScreen();
            Console.WriteLine("[Host] World loaded");
        }

        /// <summary>The game ends: the plug-in's object is destroyed, so its OnDestroy runs.</summary>
        public void Quit()
        {
            // A second `quit` does nothing.
            if (Ended) return;
            UnityEngine.Object.Destroy(PluginObject);
            EngineLoop.RunFrame(FrameTime);
            // Ended is set only after the frame in which the plug-in object is destroyed, so the
            // end message prints last.
            Ended = true;
            Console.WriteLine("[Host] Game ended");
        }

        private void PrintMenu() => Screens.Print("Main menu", Menu.CanvasRoot);
    }
}
