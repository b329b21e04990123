/*
 * Stand-in for Photon PUN networking (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): the room
 * state the host sets (in a room or not, who is the master client, who this player is), views found
 * by id, and the event types REPOLib's events carry. Nothing goes over a network.
 */
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) => ActorNumber = actorNumber;
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    /// <summary>The room as the host sets it: this player is the master client when it is the MasterClient.</summary>
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Player LocalPlayer = new Player(1);
        public static Player MasterClient;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public static PhotonView Find(int viewID) => Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }
}

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
