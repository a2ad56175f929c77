/*
 * Carries chat, typing state and mod detection over Photon custom events, and routes incoming
 * events to ChatReceiver or the chat log. Register attaches one handler to the networking client.
 * Tick notices when the client enters or leaves a room, and on entry pings the other players after
 * a short delay. Each ping or pong records the sender's user id in a set, so each player with the
 * mod is announced once; the set is emptied on leaving a room, on Unregister, and after
 * PhotonNetwork.Disconnect. A chat message is raised to all clients including the sender, so the
 * sender's own line arrives through the same receive path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TextChatMod
{
    internal static class ChatNetwork
    {
        /// <summary>
        /// Both chat codes are handled the same way when received, but only ChatEvent is ever sent.
        /// </summary>
        public const byte ChatEventLegacy = 77;
        public const byte ChatEvent = 81;
        public const byte ModPingEvent = 82;
        public const byte ModPongEvent = 83;
        public const byte TypingEvent = 84;
        /// <summary>
        /// Keeps Register from adding the handler twice. If the networking client is null, Register
        /// does nothing and can be called again later.
        /// </summary>
        private static bool handlerRegistered = false;
        /// <summary>
        /// Records whether the current room has been pinged, so the ping goes out once per room.
        /// </summary>
        private static bool hasSentPingForCurrentRoom = false;
        private static readonly HashSet<string> playersWithMod = new HashSet<string>();

        public static void Register()
        {
            if (!handlerRegistered && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                handlerRegistered = true;
                TextChatPlugin.Log.LogInfo("Registered Photon event handler");
            }
        }

        public static void Unregister()
        {
            if (handlerRegistered && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                handlerRegistered = false;
            }
            // The list of known players is cleared even when no handler was registered.
            playersWithMod.Clear();
        }

        public static void ClearKnownModPlayers()
        {
            playersWithMod.Clear();
        }

        public static void Tick()
        {
            if (PhotonNetwork.InRoom && !hasSentPingForCurrentRoom)
            {
                hasSentPingForCurrentRoom = true;
                TextChatPlugin.Log.LogInfo("[StupidChat] Detected room join, sending ping");
                // After the one-second wait, SendModPing checks the room again, so nothing is sent
                // if the room was left during the wait.
                TextChatPlugin.Instance.StartCoroutine(WaitAndSendPing());
            }
            else if (!PhotonNetwork.InRoom && hasSentPingForCurrentRoom)
            {
                hasSentPingForCurrentRoom = false;
                playersWithMod.Clear();
            }
        }

        public static void SendChat(string message)
        {
            bool dead = false;
            // If reading the local character throws, the flag stays false. It is sent as the
            // string True or False.
            try { dead = Character.localCharacter?.data?.dead ?? false; } catch { }

            // The content keeps the sender's name and the message at slots 0-1, with the
            // sender's user id and dead flag at 2-3.
            var content = new object[]
            {
                PhotonNetwork.LocalPlayer.NickName, message,
                PhotonNetwork.LocalPlayer.UserId, dead.ToString()
            };

            // All includes the local client, so the sender also receives this event back through
            // OnEvent.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(ChatEvent, content, options, SendOptions.SendReliable);
        }

        public static void SendTyping(bool typing)
        {
            // Nothing is sent if the user turned the indicator off or if the client is not in a
            // room.
            if (!ChatConfig.SendTypingIndicator.Value || !PhotonNetwork.InRoom) return;
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(TypingEvent, new object[] { typing }, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Checks every half second until a room is joined, then waits one more second before
        /// pinging.
        /// </summary>
        public static IEnumerator WaitForRoomAndSendPing()
        {
            while (!PhotonNetwork.InRoom)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            SendModPing();
        }

        private static IEnumerator WaitAndSendPing()
        {
            yield return new WaitForSeconds(1f);
            SendModPing();
        }

        private static void SendModPing()
        {
            if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                TextChatPlugin.Log.LogWarning("[StupidChat] Cannot send ping - not in a room yet");
                return;
            }

            var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(ModPingEvent, ModInfoPayload(), options, SendOptions.SendReliable);
            TextChatPlugin.Log.LogInfo($"[StupidChat] Sent mod detection ping to other players (InRoom: {PhotonNetwork.InRoom})");
        }

        private static void SendModPong(int targetActor)
        {
            if (!PhotonNetwork.IsConnected || PhotonNetwork.LocalPlayer == null)
            {
                return;
            }

            // The pong goes only to the actor that sent the ping.
            var options = new RaiseEventOptions { TargetActors = new int[] { targetActor } };
            PhotonNetwork.RaiseEvent(ModPongEvent, ModInfoPayload(), options, SendOptions.SendReliable);
            TextChatPlugin.Log.LogInfo("[StupidChat] Sent mod detection pong response");
        }

        // The sender's nickname, user id and mod version, sent with both ping and pong.
        private static object[] ModInfoPayload()
        {
            return new object[]
            {
                PhotonNetwork.LocalPlayer.NickName,
                PhotonNetwork.LocalPlayer.UserId,
                TextChatPlugin.Version
            };
        }

        /// <summary>
        /// Exceptions from a bad payload, such as a ping with fewer than three fields, are logged
        /// here instead of escaping into Photon's event dispatch.
        /// </summary>
        private static void OnEvent(EventData ev)
        {
            try
            {
                HandleEvent(ev);
            }
            catch (Exception ex)
            {
                TextChatPlugin.Log.LogWarning($"[ChatMod] Error handling event {ev.Code} from actor {ev.Sender}: {ex}");
            }
        }

        private static void HandleEvent(EventData ev)
        {
            byte eventCode = ev.Code;
            // The handler receives every Photon event, and codes not listed here are passed over
            // without action.
            switch (eventCode)
            {
                case ChatEventLegacy:
                case ChatEvent:
                {
                    if (!(ev.CustomData is object[] data) || data.Length < 2)
                    {
                        // Malformed events are ignored. The sender is taken from the actor
                        // number, never from the event's first field.
                        TextChatPlugin.Log.LogWarning($"[ChatMod] Ignoring malformed chat event {ev.Code} from actor {ev.Sender}");
                        return;
                    }

                    var text = data[1]?.ToString() ?? "";
                    // With the default limit of 300, a 450-character message keeps only its first
                    // 300 characters.
                    if (text.Length > ChatConfig.MaxMessageLength.Value)
                        text = text.Substring(0, ChatConfig.MaxMessageLength.Value);

                    // The message is dropped if the actor number is not found in the current room,
                    // or if there is no room.
                    var player = PhotonNetwork.CurrentRoom?.GetPlayer(ev.Sender);
                    if (player == null)
                    {
                        TextChatPlugin.Log.LogWarning($"[ChatMod] Dropping message from unknown actor {ev.Sender}");
                        return;
                    }
                    ChatReceiver.Receive(player, text);
                    break;
                }
                case TypingEvent:
                {
                    // The payload must hold a bool at slot 0; anything else is ignored.
                    if (!(ev.CustomData is object[] data) || data.Length < 1 ||
                        !(data[0] is bool typing))
                        return;
                    var player = PhotonNetwork.CurrentRoom?.GetPlayer(ev.Sender);
                    if (player == null) return;
                    ChatReceiver.ReceiveTyping(player, typing);
                    break;
                }
                case ModPingEvent:
                case ModPongEvent:
                    // Ping and pong carry the same payload, so both register the sender.
                    NoteModPlayer((object[])ev.CustomData, eventCode == ModPingEvent ? "ping" : "pong");
                    // Answer a ping directly so the pinging player learns about us too.
                    if (eventCode == ModPingEvent) SendModPong(ev.Sender);
                    break;
            }
        }

        /// <summary>Record a player known to have the mod, once, and announce them in chat.</summary>
        private static void NoteModPlayer(object[] data, string kind)
        {
            string nick = data[0]?.ToString() ?? "???";
            string userId = data[1]?.ToString() ?? "";
            string remoteVersion = data[2]?.ToString() ?? "Unknown";

            TextChatPlugin.Log.LogInfo($"[StupidChat] Received mod {kind} from '{nick}' (v{remoteVersion})");

            // Players are keyed by user id, so a repeated ping or pong is logged but not announced
            // again.
            if (!playersWithMod.Contains(userId))
            {
                playersWithMod.Add(userId);
                ChatLog.Display("[StupidChat]", $"{nick} has StupidChat installed! (v{remoteVersion})");
            }
        }
    }

    /// <summary>
    /// Forget everyone silently on leaving a game - no system message.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.Disconnect))]
    internal static class PhotonNetwork_Disconnect_Patch
    {
        /// <summary>
        /// Runs after PhotonNetwork.Disconnect returns.
        /// </summary>
        static void Postfix()
        {
            ChatNetwork.ClearKnownModPlayers();
        }
    }
}
