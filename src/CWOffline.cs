/*
 * Lets the game host and play a private single-player session when no internet connection is
 * found, by patching the main menu, room creation, the start door and player startup through
 * Harmony. Plugin.Awake binds the ForceOffline setting, seeds the connection cache, applies every
 * patch and runs the first connectivity check. All later online/offline decisions in the menu and
 * host patches read that cached result through CWOfflineAPI. Once the host patch has switched
 * Photon to offline mode, the room-created, door and player patches key off
 * PhotonNetwork.OfflineMode rather than the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.PropertyVariants;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

namespace CWOffline
{
    // ===== PUBLIC API (for other mods) =====
    public static class CWOfflineAPI
    {
        /// <summary>Returns true if the game runs in offline mode.</summary>
        public static bool IsGameOffline() => !Plugin.CheckInternet();

        /// <summary>Returns true if the game runs in online mode (internet available).</summary>
        public static bool IsGameOnline() => Plugin.CheckInternet();
    }

    // ===== PATCHES =====

    // Patch Host to allow hosting without internet (offline mode)
    [HarmonyPatch(typeof(MainMenuHandler), "Host")]
    internal static class HostPatch
    {
        /// <summary>
        /// Returning false skips the game's own Host method; returning true lets it run unchanged
        /// when online.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(MainMenuHandler __instance, int saveIndex)
        {
            if (CWOfflineAPI.IsGameOnline())
                return true; // internet available - use the standard path

            // Blocks a second host attempt while one is already in progress.
            if (__instance.m_Hosting)
                return false;

            __instance.m_Hosting = true;

            // Offline mode has to be on before CreateRoom so Photon creates the room locally; the
            // later patches also test this flag.
            if (!PhotonNetwork.OfflineMode)
            {
                Plugin.Logger.LogInfo("Switching Photon to offline mode...");
                PhotonNetwork.OfflineMode = true;
            }

            __instance.UIHandler.TransistionToPage<MainMenuLoadingPage>().SetText(
                LocalizationKeys.GetLocalizedString(LocalizationKeys.Keys.NITE_NITE_LOADING));
            SaveSystem.SelectCurrentSave(saveIndex);
            SaveSystem.UsingSave(true);

            // A hidden one-player room, carrying the matchmaking language setting and the plugin
            // hash under short keys.
            RoomOptions roomOptions = new RoomOptions
            {
                IsVisible = false,
                MaxPlayers = 1,
                CustomRoomProperties = new ExitGames.Client.Photon.Hashtable
                {
                    { "P", 1 },
                    { "L", GameHandler.Instance.SettingsHandler.GetSetting<PreferredLanguageMatchmakingSetting>().Value },
                    { "M", GameHandler.GetPluginHash() }
                }
            };

            // In Photon offline mode the room is created locally, which leads to the OnCreatedRoom
            // call that CreatedRoomPatch intercepts.
            bool created = PhotonNetwork.CreateRoom("OFFLINE", roomOptions, TypedLobby.Default);
            // Cleared whether or not creation succeeded, so a failed attempt can be retried.
            __instance.m_Hosting = false;

            if (!created)
            {
                Plugin.Logger.LogError("Failed to create the offline room");
                Modal.ShowError(
                    LocalizationKeys.GetLocalizedString(LocalizationKeys.Keys.ISSUE_CREATING_ROOM),
                    "");
                return false;
            }

            Plugin.Logger.LogInfo("Created offline room");

            // If the selected slot is empty while saves are in use, a fresh save is made for it.
            if (!SaveSystem.HaveCurrentSave && SaveSystem.USING_SAVE)
                SaveSystem.MakeNewSave();

            return false;
        }
    }

    // Runs after the room is created. If we're in offline mode,
    // switch the connection state to in-room and go straight to the game scene.
    [HarmonyPatch(typeof(MainMenuHandler), "OnCreatedRoom")]
    internal static class CreatedRoomPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MainMenuHandler __instance)
        {
            // Rooms created online fall through to the game's normal handler.
            if (!PhotonNetwork.OfflineMode)
                return true;

            // The connection state is moved to in-room before the scene loads.
            RetrievableSingleton<ConnectionStateHandler>.Instance.StateMachine.SwitchState<InRoomState>();
            __instance.LoadGameScene();
            return false;
        }
    }

    // Patch the main menu: in offline mode hide the join buttons, relabel the host button as "PLAY OFFLINE"
    // and add an offline notice copied from the "HIGH SERVER LOAD" text
    [HarmonyPatch(typeof(MainMenuMainPage), "OnPageEnter")]
    internal static class SetupMenuPatch
    {
        /// <summary>
        /// Runs on every entry to the page, so the changes below are reapplied each time the menu
        /// is shown.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(MainMenuMainPage __instance)
        {
            if (CWOfflineAPI.IsGameOnline())
                return; // internet available - menu untouched

            __instance.joinButton.gameObject.SetActive(false);
            __instance.joinRoomButton.gameObject.SetActive(false);

            // Passing true includes inactive children in the search.
            TextMeshProUGUI hostText = __instance.hostButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (hostText != null)
            {
                // Removing the localizer stops it from replacing the custom label with the
                // localized one.
                UnityEngine.Object.Destroy(hostText.GetComponent<GameObjectLocalizer>());
                hostText.text = Plugin.IsRussian ? "ИГРАТЬ ОФЛАЙН" : "PLAY OFFLINE";
            }

            Transform parent = __instance.hostButton.transform.parent;
            // The clone is named OfflineNotice, so on later visits this check stops a duplicate
            // from being added.
            if (parent.Find("OfflineNotice") != null)
                return;

            // Looks through the whole page, inactive objects included, for an object with this
            // exact name.
            Transform noticeSource = FindDeep(__instance.transform, "HIGH SERVER LOAD");
            if (noticeSource == null)
            {
                Plugin.Logger.LogWarning("Can't find the server notice text to copy, no offline notice on the menu");
                return;
            }

            // The copy is placed next to the host button, under the same parent.
            GameObject notice = UnityEngine.Object.Instantiate(noticeSource.gameObject, parent);
            notice.name = "OfflineNotice";
            UnityEngine.Object.Destroy(notice.GetComponentInChildren<GameObjectLocalizer>(true));
            notice.GetComponentInChildren<TextMeshProUGUI>(true).text =
                Plugin.IsRussian ? "НЕТ ИНТЕРНЕТА, ИГРА ОФЛАЙН." : "YOU ARE CURRENTLY OFFLINE.";

            // Moving it to the first sibling position puts it first in its parent's layout order.
            notice.transform.SetAsFirstSibling();
            notice.SetActive(true);
        }

        /// <summary>
        /// GetComponentsInChildren includes parent itself and returns the first exact name match in
        /// hierarchy order, or null if none matches.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
                if (child.name == name)
                    return child;
            return null;
        }
    }

    // Patch to make interacting with the Start Game door directly request the game start while offline
    [HarmonyPatch(typeof(StartGameDoorInteractable), "Interact")]
    internal static class StartGameDoorInteractablePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(StartGameDoorInteractable __instance)
        {
            // When online, or when the door has no network handler, the original interaction runs.
            if (!PhotonNetwork.OfflineMode || __instance.m_NetworkHandler == null)
                return true;

            __instance.m_NetworkHandler.RequestStartGame();
            return false;
        }
    }

    // In offline mode disable the teleporter object on the surface scene
    [HarmonyPatch(typeof(Player), "Start")]
    internal static class AddPlayerPatch
    {
        /// <summary>
        /// Harmony passes in the original Start coroutine. Because this wrapper is an iterator, the
        /// teleporter check only runs when the wrapper is first advanced. It then yields every step
        /// of the original unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static IEnumerator Postfix(IEnumerator result)
        {
            if (PhotonNetwork.OfflineMode && SceneManager.GetActiveScene().name == "SurfaceScene")
            {
                GameObject teleporter = GameObject.Find("Tools/Teleporter");
                if (teleporter != null)
                    teleporter.SetActive(false);
            }

            while (result.MoveNext())
                yield return result.Current;
        }
    }

    [BepInPlugin("CWOffline", "CWOffline", "1.1.0")]
    [ContentWarningPlugin("CWOffline", "1.1.0", true)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides the instance Logger with a static one so the patches can log.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; }

        internal static ConfigEntry<bool> forceOffline;

        // Cache: 0 - not checked yet, 1 - offline, 2 - online
        private static int connectionCache = 0;

        // Internet check: quick request to a reliable host
        internal static bool CheckInternet()
        {
            // 1 means offline and 2 means online. ForceOffline stores 1 in Awake, so no request is
            // ever sent in that case.
            if (connectionCache != 0)
                return connectionCache == 2;

            try
            {
                // Any exception, such as a timeout after 2000 ms, a DNS failure or an error status
                // raised as WebException, lands in the catch and counts as offline.
                var request = (HttpWebRequest)WebRequest.Create("https://www.gstatic.com/generate_204");
                request.KeepAlive = false;
                request.Timeout = 2000;
                // The status code is not inspected; any response that comes back without an
                // exception counts as online.
                using (request.GetResponse())
                {
                    connectionCache = 2;
                    return true;
                }
            }
            catch
            {
                // Later calls return this cached value without sending a new request.
                connectionCache = 1;
                return false;
            }
        }

        // Russian locale detection (current game language)
        internal static bool IsRussian
        {
            get
            {
                try
                {
                    // The locale can be null before localization is ready. In that case, or on any
                    // exception, the result is false. The prefix test matches "ru" and regional
                    // codes such as "ru-RU".
                    var locale = LocalizationSettings.SelectedLocale;
                    string code = locale != null ? locale.Identifier.Code : null;
                    return code != null && code.StartsWith("ru");
                }
                catch { return false; }
            }
        }

        private void Awake()
        {
            // Assigned first, because CheckInternet and the patches write to this logger.
            Logger = base.Logger;

            forceOffline = Config.Bind("General", "ForceOffline", false,
                "Force Offline Mode.");

            // Starting at 0 forces a real request on the first check; starting at 1 skips it.
            connectionCache = forceOffline.Value ? 1 : 0;

            // Applies every [HarmonyPatch] class in this assembly.
            new Harmony("com.ralvevan.CWOfflinePatch").PatchAll();

            Logger.LogInfo("Checking if offline...");

            // Unless ForceOffline is set, this first call makes the request, so Awake can block
            // for up to the 2000 ms timeout.
            if (CheckInternet())
            {
                Logger.LogInfo("Game is online.");
                return;
            }

            Logger.LogWarning(forceOffline.Value ? "Game is offline (ForceOffline)." : "Game is offline.");
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime recognizes this attribute by its full name, so it must be declared in this
    /// namespace. AllowMultiple lets an assembly name several target assemblies.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
