/*
 * Drives the plugin through the stubbed loader, game and check server, and asserts what it
 * changes: the online check, the offline main menu and its notice, Russian texts, offline hosting
 * of a room, and the surface scene. Each test calls Load first, which removes Harmony patches made
 * under the plugin's id and writes the config file. Load also resets the check server's answer and
 * request count and Photon's offline state, captures console output in log, then adds a new plugin
 * and loads the main menu. Enter re-enters the main page the way the game does, and the menu
 * changes are checked after it.
 */
using CWOffline;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.PropertyVariants;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;

// Tests share static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private readonly StringWriter log = new();
    private MainMenuHandler menu;

    /// <summary>
    /// The static constructor runs once, so one loopback server serves every test. Each Load only
    /// changes its Status.
    /// </summary>
    static PluginTests() => CheckServer.Start();

    // The loader loads the plugin, then the game opens its main menu.
    private MainMenuMainPage Load(int status, string config = "")
    {
        // Removes the previous plugin instance's patches, so each Load starts from unpatched game
        // methods before the new plugin patches them.
        new Harmony("tests").UnpatchAll("com.ralvevan.CWOfflinePatch");
        Directory.CreateDirectory("BepInEx/config");
        // An empty config by default, so ForceOffline is off unless a test passes one.
        File.WriteAllText("BepInEx/config/CWOffline.cfg", config);
        (CheckServer.Status, CheckServer.Requests) = (status, 0);
        (PhotonNetwork.OfflineMode, PhotonNetwork.CurrentRoom) = (false, null);
        // The stub logger writes to Console, so plugin messages land in log for the Contains
        // checks.
        Console.SetOut(log);
        new GameObject("BepInEx").AddComponent<Plugin>();
        SceneManager.LoadScene("MainMenu");
        menu = GameObject.Find("MainMenuHandler").GetComponent<MainMenuHandler>();
        return menu.UIHandler.GetComponentInChildren<MainMenuMainPage>();
    }

    private void Enter() => menu.UIHandler.TransistionToPage<MainMenuMainPage>();

    private static string Text(Component item) => item.GetComponentInChildren<TextMeshProUGUI>().text;

    /// <summary>
    /// Looked up by name among the host button's siblings. The result is null when the plugin added
    /// no notice.
    /// </summary>
    private static Transform Notice(MainMenuMainPage page) => page.hostButton.transform.parent.Find("OfflineNotice");

    [Fact]
    public void CheckIsAnsweredOnceASessionUnlessForcedOffline()
    {
        Load(204);
        Assert.True(CWOfflineAPI.IsGameOnline());
        Assert.Contains("Game is online.", $"{log}");
        Assert.Equal(1, CheckServer.Requests);
        Load(503);
        Assert.True(CWOfflineAPI.IsGameOffline());
        Load(204, "[General]\nForceOffline = true");
        Assert.Contains("Game is offline (ForceOffline).", $"{log}");
        // ForceOffline skips the request. The count that Load reset to 0 stays 0, even though the
        // server would answer 204.
        Assert.Equal((true, 0), (CWOfflineAPI.IsGameOffline(), CheckServer.Requests));
    }

    [Fact]
    public void OfflineMenuHidesJoiningAndShowsOneNotice()
    {
        var page = Load(503);
        Enter();
        // A second entry checks that the notice is added once, not once per entry.
        Enter();
        Assert.False(page.joinButton.gameObject.activeSelf || page.joinRoomButton.gameObject.activeSelf);
        Assert.Equal("PLAY OFFLINE", Text(page.hostButton));
        var items = page.hostButton.transform.parent.Cast<Transform>();
        var notice = Assert.Single(items, t => t.name == "OfflineNotice");
        Assert.Same(notice, items.First());
        Assert.Equal((true, "YOU ARE CURRENTLY OFFLINE."), (notice.gameObject.activeSelf, Text(notice)));
        // The ?? makes this null only if neither the notice text nor the host text keeps a
        // GameObjectLocalizer.
        Assert.Null(notice.GetComponentInChildren<GameObjectLocalizer>() ?? page.hostButton.GetComponentInChildren<GameObjectLocalizer>());
    }

    [Fact]
    public void RussianLocaleGivesRussianTexts()
    {
        var page = Load(503);
        LocalizationSettings.SelectedLocale = new Locale(new LocaleIdentifier("ru-RU"));
        Enter();
        // Reset right after Enter so later tests see no locale. The texts were already set when
        // the page was entered.
        LocalizationSettings.SelectedLocale = null;
        Assert.Equal("ИГРАТЬ ОФЛАЙН", Text(page.hostButton));
        Assert.Equal("НЕТ ИНТЕРНЕТА, ИГРА ОФЛАЙН.", Text(Notice(page)));
    }

    [Fact]
    public void MenuWithoutSourceTextGetsNoNotice()
    {
        var page = Load(503);
        // Renaming the object the notice is built from makes the plugin's lookup fail. It logs a
        // message and adds no notice.
        page.transform.Find("HIGH SERVER LOAD").gameObject.name = "gone";
        Enter();
        Assert.Contains("Can't find the server notice text", $"{log}");
        Assert.Null(Notice(page));
    }

    [Fact]
    public void OnlineGameIsLeftAlone()
    {
        var page = Load(204);
        Enter();
        Assert.True(page.joinButton.gameObject.activeSelf);
        Assert.Equal("HOST", Text(page.hostButton));
        Assert.Null(Notice(page));
        // Online, only the game's own Host runs: m_Hosting becomes true and offline mode stays
        // off.
        menu.Host(0);
        Assert.Equal((true, false), (menu.m_Hosting, PhotonNetwork.OfflineMode));
    }

    [Fact]
    public void OfflineHostingOpensTheRoomAndLoadsTheGame()
    {
        Load(503);
        menu.Host(0);
        var options = PhotonNetwork.CurrentRoom.Options;
        Assert.Equal(("OFFLINE", false, 1), (PhotonNetwork.CurrentRoom.Name, options.IsVisible, options.MaxPlayers));
        // Compared as dictionaries: P and L and M map to 1, the stub's preferred language "en",
        // and the stub's plugin hash "vanilla".
        Assert.Equal(new() { { "P", 1 }, { "L", "en" }, { "M", "vanilla" } }, options.CustomRoomProperties);
        Assert.Equal("Nite nite... loading", menu.UIHandler.GetComponentInChildren<MainMenuLoadingPage>().text);
        Assert.True(SaveSystem.USING_SAVE && SaveSystem.Saves.Contains(0) && !menu.m_Hosting);
        Assert.IsType<InRoomState>(RetrievableSingleton<ConnectionStateHandler>.Instance.StateMachine.CurrentState);
        Assert.Equal("SurfaceScene", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void HostingStopsWhileHostingOrWhenTheRoomFails()
    {
        Load(503);
        // With hosting already under way, Host stops early, before offline mode is even switched
        // on.
        menu.m_Hosting = true;
        menu.Host(0);
        Assert.False(PhotonNetwork.OfflineMode);
        menu.m_Hosting = false;
        // An existing room makes the stub's CreateRoom return false. The plugin then shows the
        // "Issue creating room" error and clears m_Hosting.
        PhotonNetwork.CurrentRoom = new Room("other", null);
        menu.Host(0);
        Assert.Equal(("Issue creating room", false), (Modal.Title, menu.m_Hosting));
    }

    // As the engine steps a coroutine.
    private static void Start(Player player)
    {
        // MoveNext is called until it returns false, so all three steps of Player.Start run.
        for (var start = player.Start(); start.MoveNext();) { }
    }

    [Fact]
    public void OfflineSurfaceHidesTheTeleporterAndTheDoorStartsTheGame()
    {
        Load(503);
        menu.Host(0);
        var player = GameObject.Find("Player").GetComponent<Player>();
        Start(player);
        // StepsRun of 3 shows Player.Start still ran to the end while the teleporter was hidden.
        Assert.Equal((3, false), (player.StepsRun, GameObject.Find("Tools/Teleporter").activeSelf));
        var door = GameObject.Find("StartGameDoor").GetComponent<StartGameDoorInteractable>();
        door.Interact(player);
        // With a network handler present, Interact requests the game start instead of running its
        // own body, so UsedBy stays null.
        Assert.True(door.m_NetworkHandler.StartRequested && door.UsedBy == null);
        door.m_NetworkHandler = null;
        // Without a network handler, the game's own Interact runs and records the player.
        door.Interact(player);
        Assert.Same(player, door.UsedBy);
        // In a scene other than SurfaceScene, the teleporter stays shown even though offline mode
        // is still on.
        SceneManager.LoadScene("Other");
        var teleporter = new GameObject("Teleporter", new GameObject("Tools").transform);
        Start(new GameObject("Player").AddComponent<Player>());
        Assert.True(teleporter.activeSelf);
    }
}
