/*
 * Stand-in for REPOLib, the game's modding library: the registries of items, valuables and enemies
 * that the host fills, and networked events as an in-process room. RaiseEvent queues a message with
 * its sender and receivers; Deliver, called once the host has switched PhotonNetwork to the player
 * that receives, hands each message to the handlers of its name that it reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public static class Items
    {
        public static readonly List<Item> AllItems = new List<Item>();
    }

    public static class Valuables
    {
        public static readonly List<PrefabRef> AllValuables = new List<PrefabRef>();
    }

    public static class Enemies
    {
        public static readonly List<EnemySetup> AllEnemies = new List<EnemySetup>();
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
    }

    public sealed class NetworkedEvent
    {
        static readonly List<NetworkedEvent> Registered = new List<NetworkedEvent>();
        static readonly List<(string Name, object Content, int Sender, ReceiverGroup Receivers)> Queue = new List<(string, object, int, ReceiverGroup)>();

        public string Name { get; }
        readonly Action<EventData> _handler;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            _handler = eventAction;
            Registered.Add(this);
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            Queue.Add((Name, eventContent, PhotonNetwork.LocalPlayer.ActorNumber, raiseEventOptions.Receivers));

        /// <summary>The stand-in's own: the queued messages arrive at this player, as PhotonNetwork now says it is.</summary>
        public static void Deliver()
        {
            var messages = Queue.ToList();
            Queue.Clear();
            foreach (var (name, content, sender, receivers) in messages)
            {
                bool reaches = receivers == ReceiverGroup.MasterClient && PhotonNetwork.IsMasterClient
                    || receivers == ReceiverGroup.Others && PhotonNetwork.LocalPlayer.ActorNumber != sender;
                if (!reaches) continue;
                foreach (var e in Registered.Where(e => e.Name == name))
                    e._handler(new EventData { CustomData = content, Sender = sender });
            }
        }
    }
}
