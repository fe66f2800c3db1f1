// The start: the loader's part and the game's. The check is answered on loopback: 204 if "online".
using CWOffline;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

// Set before the plugin is added below, so its online check already sees the chosen answer.
CheckServer.Status = args.Contains("online") ? 204 : 503;
CheckServer.Start();
// Chosen before the main page is entered, which is when the menu texts are set.
if (args.Contains("ru"))
    LocalizationSettings.SelectedLocale = new Locale(new LocaleIdentifier("ru"));
// Added before the main menu loads, as the loader does. The stub's AddComponent runs any Awake at
// once.
new GameObject("BepInEx").AddComponent<Plugin>();

// The stub loads the scene synchronously, and its sceneLoaded handler builds the menu objects, so
// the lookups that follow find them.
SceneManager.LoadScene("MainMenu");
var menu = GameObject.Find("MainMenuHandler").GetComponent<MainMenuHandler>();
var page = menu.UIHandler.TransistionToPage<MainMenuMainPage>();
foreach (Transform item in page.hostButton.transform.parent)
    Console.WriteLine($"{item.name}, shown {item.gameObject.activeSelf}: {item.GetComponentInChildren<TextMeshProUGUI>(true).text}");

// Hosts into save slot 0. The lines after it show whether a room was opened and whether the
// surface scene was loaded.
menu.Host(0);
Console.WriteLine($"Host(0): loading \"{menu.UIHandler.GetComponentInChildren<MainMenuLoadingPage>(true).text}\", m_Hosting {menu.m_Hosting}, "
    + $"offline mode {PhotonNetwork.OfflineMode}, {PhotonNetwork.CurrentRoom?.ToString() ?? "no room"}");
Console.WriteLine($"Save in slot 0 {SaveSystem.HaveCurrentSave}, state "
    + $"{RetrievableSingleton<ConnectionStateHandler>.Instance.StateMachine.CurrentState?.GetType().Name}, scene {SceneManager.GetActiveScene().name}");

// The player exists only once the surface scene has loaded, so this block is skipped when hosting
// stayed in the menu.
if (GameObject.Find("Player")?.GetComponent<Player>() is Player player)
{
    // Steps the coroutine to its end, as the engine would.
    for (var start = player.Start(); start.MoveNext();) { }
    var door = GameObject.Find("StartGameDoor").GetComponent<StartGameDoorInteractable>();
    door.Interact(player);
    Console.WriteLine($"Teleporter shown {GameObject.Find("Tools/Teleporter").activeSelf}, game start requested {door.m_NetworkHandler.StartRequested}");
}
