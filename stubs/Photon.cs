// Stand-in for the Photon networking library: offline mode and its rooms; no server is reached.
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        internal static List<MonoBehaviourPunCallbacks> targets = new();
        public static bool OfflineMode;
        public static Room CurrentRoom;

        // A second room is refused before the first is left.
        public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
        {
            if (!OfflineMode || CurrentRoom != null)
                return false;
            CurrentRoom = new Room(roomName, roomOptions);
            // Targets in a scene that was unloaded are gone.
            foreach (var target in targets.Where(t => t.gameObject.scene == SceneManager.GetActiveScene()).ToList())
                target.OnCreatedRoom();
            return true;
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public MonoBehaviourPunCallbacks() => PhotonNetwork.targets.Add(this);

        public virtual void OnCreatedRoom() { }
    }
}

namespace Photon.Realtime
{
    public record RoomOptions
    {
        public bool IsVisible = true;
        public int MaxPlayers;
        public ExitGames.Client.Photon.Hashtable CustomRoomProperties;
    }

    public class TypedLobby
    {
        public static TypedLobby Default = new();
    }

    public record Room(string Name, RoomOptions Options);
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public override string ToString() => string.Join(", ", this.Select(p => $"{p.Key} = {p.Value}"));
    }
}
