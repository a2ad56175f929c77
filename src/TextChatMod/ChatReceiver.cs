/*
 * Decides whether, and how, a chat message or typing state from another player is shown locally.
 * Both paths first find the sender's Character by actor number, then apply the mute list, and with
 * proximity chat on, the distance between the listener and the sender. For chat, it also hides
 * messages from unconscious senders and distorts or drops text beyond the fade distance. It then
 * writes the line, plays a notification sound for remote senders, and updates speech bubbles.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TextChatMod
{
    internal static class ChatReceiver
    {
        // Resolves the in-game Character that owns a Photon player, or null if none is loaded.
        public static Character? FindCharacter(Player player)
        {
            // Returns the first character whose view owner has the same actor number. Characters
            // with no view or no owner are skipped.
            return Character.AllCharacters.Find(c =>
                c != null && c.photonView != null
                && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == player.ActorNumber);
        }

        // Shows or clears a player's typing indicator (the "…" bubble) when a typing event
        // arrives, subject to the same muting and proximity rules as chat itself.
        public static void ReceiveTyping(Player senderPlayer, bool typing)
        {
            var senderCharacter = FindCharacter(senderPlayer);
            if (senderCharacter == null) return;

            // Clearing happens before the mute and distance checks, so a bubble that was shown
            // earlier always goes away.
            if (!typing)
            {
                SpeechBubbles.SetTyping(senderCharacter, false);
                return;
            }

            if (ChatConfig.HideMutedPlayerMessages.Value
                && Muting.IgnoredPlayers.Contains(senderPlayer))
                return;

            var localCharacter = Character.localCharacter;
            // Skipped when there is no local character or proximity chat is off. A dead listener
            // with ShowAllMessagesWhenDead set also skips it.
            if (localCharacter != null && ChatConfig.UseProximityChat.Value)
            {
                if (!ChatConfig.ShowAllMessagesWhenDead.Value || !localCharacter.data.dead)
                {
                    float distance = Vector3.Distance(
                        ProximityFilter.GetListenerPosition(localCharacter),
                        ProximityFilter.GetCharacterPosition(senderCharacter));
                    // Typing uses the fade distance, not the cut distance, so with the defaults
                    // the dots show within 100 units while text shows up to 500.
                    if (distance > ChatConfig.ChatFadeDistance.Value) return;
                }
            }

            SpeechBubbles.SetTyping(senderCharacter, true);
        }

        public static void Receive(Player senderPlayer, string msg)
        {
            string senderNick = senderPlayer.NickName ?? "???";
            string senderUserId = senderPlayer.UserId ?? "";

            var localCharacter = Character.localCharacter;

            // A sender with no loaded character still gets the message shown, because the mute,
            // unconscious and distance checks all let it through.
            Character? senderCharacter = FindCharacter(senderPlayer);
            if (senderCharacter == null)
            {
                TextChatPlugin.Log.LogWarning($"[ChatMod] Could not find Character for UserId '{senderUserId}'");
            }
            else
            {
                if (ChatConfig.HideMutedPlayerMessages.Value
                    && Muting.IgnoredPlayers.Contains(senderCharacter.photonView.Owner))
                {
                    TextChatPlugin.Log.LogInfo($"[ChatMod] Ignoring message from '{senderNick}' (UserId: {senderUserId}) due to being muted");
                    return;
                }

                TextChatPlugin.Log.LogInfo($"[ChatMod] Received message from '{senderNick}' (UserId: {senderUserId}), message={msg}");
            }

            // hide the chat if sender is unconscious (and not the local player and not dead)
            if (ChatConfig.HideUnconsciousMessages.Value
                && (senderCharacter?.data?.fullyPassedOut ?? false)
                && !(senderCharacter?.data?.dead ?? true)
                && senderCharacter != localCharacter)
            {
                TextChatPlugin.Log.LogInfo($"[ChatMod] Hiding unconscious message from '{senderNick}'");
                return;
            }

            bool isAnonymous = false;
            float messageOpacity = 1f;
            try
            {
                if (localCharacter != null
                    && ChatConfig.UseProximityChat.Value
                    && senderCharacter != null)
                {
                    if (!ChatConfig.ShowAllMessagesWhenDead.Value || !localCharacter.data.dead)
                    {
                        Vector3 listenerPos = ProximityFilter.GetListenerPosition(localCharacter);
                        Vector3 senderPos = ProximityFilter.GetCharacterPosition(senderCharacter);
                        float distance = Vector3.Distance(listenerPos, senderPos);
                        TextChatPlugin.Log.LogInfo($"[ChatMod] Distance to '{senderNick}': {distance} (limit {ChatConfig.ChatCutDistance.Value}, sender->self ({senderPos.x},{senderPos.y},{senderPos.z})->({listenerPos.x},{listenerPos.y},{listenerPos.z}))");

                        if (Distortion.IsLikelyOutOfBounds(distance, listenerPos.z, senderPos.z))
                        {
                            TextChatPlugin.Log.LogInfo($"[ChatMod] Displaying message from '{senderNick}' due to possible out of bounds");
                            // A distance of zero makes the message show as if the sender were
                            // standing next to the listener.
                            distance = 0f;
                        }

                        // The local player's own messages are never cut or distorted.
                        if (senderCharacter != localCharacter)
                        {
                            // With the defaults of 100 and 500, a sender 600 away is hidden, one
                            // 300 away is distorted, and one 80 away is shown as sent.
                            if (distance > ChatConfig.ChatCutDistance.Value)
                            {
                                TextChatPlugin.Log.LogInfo($"[ChatMod] Hiding message from '{senderNick}' due to distance");
                                return;
                            }
                            else if (distance > ChatConfig.ChatFadeDistance.Value)
                            {
                                float distortRatio = Distortion.DistortRatio(distance, ChatConfig.ChatFadeDistance.Value);
                                msg = Distortion.Distort(msg, distortRatio, () => UnityEngine.Random.value);
                                // Stronger distortion gives a fainter bubble: a ratio of 0.4 gives
                                // an opacity of 0.6.
                                messageOpacity = 1f - distortRatio;

                                float effectiveDistortion = Distortion.EffectiveDistortion(msg);
                                // Only a fully distorted result hides the message. Above 0.95, the
                                // message is shown with the sender kept anonymous.
                                if (effectiveDistortion == 1f)
                                {
                                    TextChatPlugin.Log.LogInfo($"[ChatMod] Hiding message from '{senderNick}' due to complete distortion");
                                    return;
                                }
                                TextChatPlugin.Log.LogInfo($"[ChatMod] Distorting message from '{senderNick}' due to distance (distort ratio: {distortRatio})");

                                if (effectiveDistortion > 0.95f)
                                {
                                    senderNick = "???";
                                    senderUserId = "";
                                    isAnonymous = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error, the line is still shown with whatever text, name and opacity had
                // been reached.
                TextChatPlugin.Log.LogWarning($"[ChatMod] Error filtering chat message: {ex}");
            }

            // An anonymous line is passed with no sender, so its color comes from the name lookup
            // instead of the sender's customization.
            ChatLog.Display(senderNick, msg, isAnonymous ? null : senderCharacter);

            // Only genuine incoming chat makes a sound - system messages and commands go through
            // ChatLog.Display directly and stay silent.
            if (!senderPlayer.IsLocal)
                NotificationSound.Play();

            if (senderCharacter != null)
            {
                // Any arriving message clears the sender's typing dots, and anonymous messages get
                // no bubble.
                SpeechBubbles.SetTyping(senderCharacter, false);
                if (!isAnonymous)
                {
                    SpeechBubbles.ShowMessage(senderCharacter, msg, messageOpacity);
                }
            }
        }
    }
}
