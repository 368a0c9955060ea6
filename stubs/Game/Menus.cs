// Stand-in for the game (global namespace): boot splash, main menu and loading screen, as plain UI objects.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the boot splash, main menu and loading screen as plain UI object trees in each
/// component's Awake, using the MenuUI helpers. Those helpers give each new node a RectTransform
/// under its parent and give every picture a blank 4×4 sprite named after its art. FejdStartup
/// keeps the main menu, character select and credits under one canvas. It switches between them by
/// toggling which child is active, and SetupGui, run from Start, resets to the main menu.
/// </summary>
internal static class MenuUI
{
    public static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent, false);
        return go;
    }

    public static Image Picture(string name, Transform parent, string spriteName)
    {
        var image = Node(name, parent).AddComponent<Image>();
        image.sprite = MakeSprite(spriteName);
        return image;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        var label = Node(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static GameObject Button(string name, Transform parent, string text)
    {
        var button = Picture(name, parent, "button").gameObject;
        Label("Text", button.transform, text);
        return button;
    }

    public static Sprite MakeSprite(string name)
    {
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        var sprite = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}

public class SceneLoader : MonoBehaviour
{
    private GameObject m_splashCanvas;

    /// <summary>Stand-in extra: the splash canvas, for the host to print.</summary>
    public GameObject SplashCanvas => m_splashCanvas;

    private void Awake()
    {
        m_splashCanvas = MenuUI.Node("SplashCanvas", transform);
        m_splashCanvas.AddComponent<Canvas>();
        MenuUI.Picture("Background", m_splashCanvas.transform, "splash_bkg");
        MenuUI.Picture("Logo", m_splashCanvas.transform, "splash_logo");
        MenuUI.Label("LoadingText", m_splashCanvas.transform, "Loading...");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class FejdStartup : MonoBehaviour
{
    private GameObject m_canvas;
    private GameObject m_mainMenu;
    private GameObject m_characterSelectScreen;
    private GameObject m_creditsPanel;
    private TMP_Text m_versionLabel;

    /// <summary>Stand-in extra: the menu canvas, for the host to print.</summary>
    public GameObject CanvasRoot => m_canvas;

    private void Awake()
    {
        m_canvas = MenuUI.Node("Canvas", transform);
        m_canvas.AddComponent<Canvas>();
        Transform root = m_canvas.transform;
        MenuUI.Picture("Background", root, "menu_bkg");

        m_mainMenu = MenuUI.Node("MainMenu", root);
        var logo = MenuUI.Picture("Logo", m_mainMenu.transform, "logo");
        var subtitle = MenuUI.Label("ExpansionSubtitle", logo.transform, "Deep North");
        ((RectTransform)subtitle.transform).anchoredPosition = new Vector2(0f, -90f);
        MenuUI.Button("StartGame", m_mainMenu.transform, "Start Game");
        MenuUI.Button("Settings", m_mainMenu.transform, "Settings");
        MenuUI.Button("Credits", m_mainMenu.transform, "Credits");
        MenuUI.Button("Exit", m_mainMenu.transform, "Exit");
        m_versionLabel = MenuUI.Label("Version", m_mainMenu.transform, "");

        m_characterSelectScreen = MenuUI.Node("CharacterSelection", root);
        Transform chars = m_characterSelectScreen.transform;
        MenuUI.Label("Topic", chars, "Select character");
        MenuUI.Label("CharacterName", chars, "Bjorn");
        MenuUI.Button("Start", chars, "Start");
        MenuUI.Button("New", chars, "New");
        MenuUI.Button("Back", chars, "Back");
        m_characterSelectScreen.SetActive(false);

        m_creditsPanel = MenuUI.Node("Credits", root);
        Transform credits = m_creditsPanel.transform;
        MenuUI.Picture("Panel", credits, "credits_bkg");
        MenuUI.Label("Topic", credits, "Credits");
        MenuUI.Label("Names", credits, "Made by a small team in a cold country");
        MenuUI.Button("Back", credits, "Back");
        m_creditsPanel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetupGui();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui()
    {
        m_versionLabel.text = "Version 0.1.0";
        m_characterSelectScreen.SetActive(false);
        m_creditsPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    /// <summary>Stand-in extra: opens the character select screen in place of the main menu.</summary>
    public void ShowCharacterSelection()
    {
        m_mainMenu.SetActive(false);
        m_creditsPanel.SetActive(false);
        m_characterSelectScreen.SetActive(true);
    }

    /// <summary>Stand-in extra: opens the credits in place of the main menu.</summary>
    public void ShowCredits()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(false);
        m_creditsPanel.SetActive(true);
    }

    /// <summary>Stand-in extra: closes the character select screen and credits, showing the main menu.</summary>
    public void BackToMainMenu()
    {
        m_characterSelectScreen.SetActive(false);
        m_creditsPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }
}

public class Hud : MonoBehaviour
{
    private CanvasGroup m_loadingScreen;
    private Image m_loadingImage;

    /// <summary>Stand-in extra: the loading screen, for the host to print.</summary>
    public GameObject LoadingScreenRoot => m_loadingScreen.gameObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var screen = MenuUI.Node("LoadingScreen", transform);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 1f;
        MenuUI.Picture("Bkg", screen.transform, "loading_bkg").color = Color.black;
        m_loadingImage = MenuUI.Picture("LoadingImage", screen.transform, "loading_art");
        MenuUI.Label("Tip", screen.transform, "Tip: rest by a fire before nightfall.");
        MenuUI.Picture("LoadingProgress", screen.transform, "loading_progress");
    }

    /// <summary>Stand-in extra: the host hides the loading screen once the world has loaded.</summary>
    public void HideLoadingScreen()
    {
        m_loadingScreen.alpha = 0f;
        m_loadingScreen.gameObject.SetActive(false);
    }
}
