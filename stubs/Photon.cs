/*
 * Stand-in for Photon PUN, the game's networking, whose server is not served here. The host
 * connects the local player, joins a room with other players, delivers events from remote actors
 * and leaves. RaiseEvent does the server's routing: an event for the local actor (ReceiverGroup.All,
 * or a TargetActors list holding it) comes back through NetworkingClient.EventReceived, and one for
 * any other actor is handed to the host in PhotonNetwork.Sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData = null!;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; }
        public string UserId { get; }
        public bool IsLocal => Pun.PhotonNetwork.LocalPlayer == this;

        public Player(int actorNumber, string nickName, string userId)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = userId;
        }
    }

    public sealed class Room
    {
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public Player? GetPlayer(int id) { return Players.GetValueOrDefault(id); }
    }

    public enum ReceiverGroup { Others, All }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[]? TargetActors;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData>? EventReceived;

        internal void Dispatch(EventData ev) { EventReceived?.Invoke(ev); }
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView
    {
        public Player Owner = null!;
    }

    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool IsConnected { get; private set; }
        public static Player LocalPlayer { get; private set; } = null!;
        public static Room? CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        // Events that the server would pass on to other actors, with the actor each is for.
        public static readonly List<(int Target, EventData Event)> Sent = new List<(int, EventData)>();

        public static void Connect(Player localPlayer)
        {
            LocalPlayer = localPlayer;
            IsConnected = true;
            Sent.Clear();
        }

        public static void JoinRoom(params Player[] others)
        {
            CurrentRoom = new Room();
            foreach (var player in others.Prepend(LocalPlayer)) CurrentRoom.Players[player.ActorNumber] = player;
        }

        public static void LeaveRoom() { CurrentRoom = null; }

        // Not inlined, so that a Harmony patch on it takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Disconnect()
        {
            LeaveRoom();
            IsConnected = false;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            var targets = options.TargetActors ?? CurrentRoom.Players.Keys
                .Where(a => options.Receivers == ReceiverGroup.All || a != LocalPlayer.ActorNumber).ToArray();
            foreach (var target in targets)
            {
                var ev = new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent };
                if (target == LocalPlayer.ActorNumber) NetworkingClient.Dispatch(ev);
                else Sent.Add((target, ev));
            }
            return true;
        }

        // Host side: an event that a remote actor's client raised for this client.
        public static void Deliver(int sender, byte eventCode, object eventContent)
        {
            NetworkingClient.Dispatch(new EventData { Code = eventCode, Sender = sender, CustomData = eventContent });
        }
    }
}
