/*
 * Writes chat lines into the game's PlayerConnectionLog instance, which must first be passed in
 * through Attach; until then, Display and Clear do nothing. Display formats a line, adds it, and
 * then trims the oldest lines down to the configured maximum. A Harmony patch replaces the log's
 * own per-message timeout coroutine, so that the oldest line is removed once the configured
 * timeout has passed.
 */
using System;
using BepInEx;
using UnityEngine;

namespace TextChatMod
{
    internal static class ChatLog
    {
        private static PlayerConnectionLog? connectionLog;

        public static PlayerConnectionLog? ConnectionLog
        {
            get { return connectionLog; }
        }

        public static bool IsAttached
        {
            get
            {
                return connectionLog != null;
            }
        }

        public static void Attach(PlayerConnectionLog? log)
        {
            connectionLog = log;
        }

        public static void Display(string playerName, string message, Character? sender = null)
        {
            if (connectionLog == null) return;

            // A sender that is passed in supplies its customization color. Without one, the name
            // is compared against each character's owner user id, and white is used if nothing
            // matches or the lookup throws.
            Color playerColor = sender != null
                ? sender.refs?.customization?.PlayerColor ?? Color.white
                : GetPlayerColorFromNick(playerName);

            // Builds the rich-text chat line: the sender's name in their color, then : and the
            // message in the configured chat color.
            string playerTag = connectionLog.GetColorTag(playerColor);
            string messageTag = connectionLog.GetColorTag(ChatConfig.MessageColor.Value);
            // The name and message pass through RichText.Escape, and the two closing tags balance
            // the color tags opened above.
            var displayMessage = playerTag + RichText.Escape(playerName) + "</color>" + messageTag + ": " + RichText.Escape(message) + "</color>";

            connectionLog.AddMessage(displayMessage);

            if (ChatConfig.MaxMessageCount.Value > 0)
            {
                // Lines are dropped from index 0, which is the oldest. With a limit of 12, adding
                // a 13th line removes the first.
                while (connectionLog.currentLog.Count > ChatConfig.MaxMessageCount.Value)
                {
                    RemoveFirstMessage(connectionLog);
                }
            }
        }

        public static void Clear()
        {
            if (connectionLog == null) return;
            connectionLog.currentLog.Clear();
            connectionLog.RebuildString();
        }

        internal static void RemoveFirstMessage(PlayerConnectionLog instance)
        {
            // This guard means a timeout that fires after Clear or trimming has emptied the list
            // does nothing.
            if (instance.currentLog.Count > 0)
            {
                instance.currentLog.RemoveAt(0);
                instance.RebuildString();
            }
        }

        private static Color GetPlayerColorFromNick(string playerName)
        {
            try
            {
                foreach (var character in Character.AllCharacters)
                {
                    var userId = character.photonView?.Owner?.UserId;
                    if (!string.IsNullOrEmpty(userId) && userId == playerName)
                    {
                        if (character.refs?.customization?.PlayerColor != null)
                            return character.refs.customization.PlayerColor;
                    }
                }
            }
            catch (Exception ex)
            {
                TextChatPlugin.Log.LogWarning($"Failed to find player color for {playerName}: {ex.Message}");
            }
            return Color.white;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerConnectionLog), "TimeoutMessageRoutine")]
    internal static class TimeoutMessagePatch
    {
        private static bool Prefix(PlayerConnectionLog __instance, ref System.Collections.IEnumerator? __result)
        {
            __result = CustomTimeoutRoutine(__instance);
            // Returning false skips the game's own routine, and the coroutine built here is
            // returned in its place.
            return false;
        }

        private static System.Collections.IEnumerator CustomTimeoutRoutine(PlayerConnectionLog instance)
        {
            yield return new WaitForSeconds(ChatConfig.MessageTimeout.Value);
            // This removes whatever line is first when the wait ends, which may not be the line
            // whose arrival started the routine.
            ChatLog.RemoveFirstMessage(instance);
        }
    }
}
