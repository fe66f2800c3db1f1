// Stand-in for the game: what the plugin patches or calls, plainly, and its scenes.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.PropertyVariants;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class ContentWarningPluginAttribute(string id, string version, bool vanillaCompatible) : Attribute;

public class MainMenuHandler : MonoBehaviourPunCallbacks
{
    public bool m_Hosting;
    public UIHandler UIHandler;

    // Online the game waits for the server.
    [MethodImpl(NoInlining)]
    public void Host(int saveIndex) => m_Hosting = true;

    [MethodImpl(NoInlining)]
    public override void OnCreatedRoom() { }

    public void LoadGameScene() => SceneManager.LoadScene("SurfaceScene");
}

public class UIHandler : MonoBehaviour
{
    public T TransistionToPage<T>() where T : UIPage
    {
        foreach (var page in GetComponentsInChildren<UIPage>(true))
            page.gameObject.SetActive(page is T);
        var next = GetComponentInChildren<T>();
        next.OnPageEnter();
        return next;
    }
}

public class UIPage : MonoBehaviour
{
    public virtual void OnPageEnter() { }
}

public class MainMenuMainPage : UIPage
{
    public Button joinButton, joinRoomButton, hostButton;

    [MethodImpl(NoInlining)]
    public override void OnPageEnter() { }
}

public class MainMenuLoadingPage : UIPage
{
    public string text;

    public void SetText(string text) => this.text = text;
}

public static class LocalizationKeys
{
    public enum Keys { NITE_NITE_LOADING, ISSUE_CREATING_ROOM }

    public static string GetLocalizedString(Keys key) =>
        key == Keys.NITE_NITE_LOADING ? "Nite nite... loading" : "Issue creating room";
}

public static class SaveSystem
{
    public static HashSet<int> Saves = new();
    public static bool USING_SAVE;
    private static int current;

    public static bool HaveCurrentSave => Saves.Contains(current);
    public static void SelectCurrentSave(int saveIndex) => current = saveIndex;
    public static void UsingSave(bool value) => USING_SAVE = value;
    public static void MakeNewSave() => Saves.Add(current);
}

public static class Modal
{
    public static string Title;

    public static void ShowError(string title, string body) => Title = title;
}

public class GameHandler
{
    public static GameHandler Instance = new();
    public SettingsHandler SettingsHandler = new();

    public static string GetPluginHash() => "vanilla";
}

public class SettingsHandler
{
    public T GetSetting<T>() where T : new() => RetrievableSingleton<T>.Instance;
}

public class PreferredLanguageMatchmakingSetting
{
    public string Value = "en";
}

public class RetrievableSingleton<T> where T : new()
{
    public static T Instance = new();
}

public class ConnectionStateHandler
{
    public StateMachine StateMachine = new();
}

public class StateMachine
{
    public object CurrentState;

    public void SwitchState<T>() where T : new() => CurrentState = new T();
}

public class InRoomState { }

public class Player : MonoBehaviour
{
    public int StepsRun;

    [MethodImpl(NoInlining)]
    public IEnumerator Start()
    {
        for (; StepsRun < 3; StepsRun++)
            yield return null;
    }
}

public class StartGameDoorInteractable : MonoBehaviour
{
    public StartGameDoorNetworkHandler m_NetworkHandler;
    public Player UsedBy;

    [MethodImpl(NoInlining)]
    public void Interact(Player player) => UsedBy = player;
}

public class StartGameDoorNetworkHandler : MonoBehaviour
{
    public bool StartRequested;

    public void RequestStartGame() => StartRequested = true;
}

internal static class GameScenes
{
    [ModuleInitializer]
    internal static void Register() => SceneManager.sceneLoaded += Build;

    private static void Build(Scene scene)
    {
        if (scene.name == "MainMenu")
        {
            var ui = new GameObject("MainMenuHandler").AddComponent<MainMenuHandler>().UIHandler =
                new GameObject("UI").AddComponent<UIHandler>();
            var page = new GameObject("MainPage", ui.transform).AddComponent<MainMenuMainPage>();
            var buttons = new GameObject("Buttons", page.transform).transform;
            page.joinButton = AddText("JOIN", buttons).AddComponent<Button>();
            page.joinRoomButton = AddText("JOIN ROOM", buttons).AddComponent<Button>();
            page.hostButton = AddText("HOST", buttons).AddComponent<Button>();
            AddText("HIGH SERVER LOAD", page.transform).SetActive(false);
            new GameObject("LoadingPage", ui.transform).AddComponent<MainMenuLoadingPage>();
        }
        else if (scene.name == "SurfaceScene")
        {
            new GameObject("Teleporter", new GameObject("Tools").transform);
            var door = new GameObject("StartGameDoor");
            door.AddComponent<StartGameDoorInteractable>().m_NetworkHandler = door.AddComponent<StartGameDoorNetworkHandler>();
            new GameObject("Player").AddComponent<Player>();
        }
    }

    // An object named label, with a child showing it as a localized text.
    private static GameObject AddText(string label, Transform parent)
    {
        var gameObject = new GameObject(label, parent);
        var text = new GameObject("Text", gameObject.transform);
        text.AddComponent<TextMeshProUGUI>().text = label;
        text.AddComponent<GameObjectLocalizer>();
        return gameObject;
    }
}
