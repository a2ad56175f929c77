/*
 * Holds the mod's settings as static config entries and binds each one under the General section
 * of the given config file, with its default and description. The fields stay null until Bind
 * runs, so Bind must be called before any other code reads a setting. Each key matches its field
 * name, which is the name /set looks up.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TextChatMod
{
    internal static class ChatConfig
    {
        /// <summary>
        /// ChatKey and MessageColor are bound here but are not in the slash-command settings list,
        /// so they can only be changed through the config file.
        /// </summary>
        public static ConfigEntry<KeyCode> ChatKey = null!;
        public static ConfigEntry<Color> MessageColor = null!;
        /// <summary>
        /// Seconds before the timeout routine removes the oldest line from the log.
        /// </summary>
        public static ConfigEntry<float> MessageTimeout = null!;
        /// <summary>
        /// A value of zero or below turns off trimming of the on-screen log.
        /// </summary>
        public static ConfigEntry<int> MaxMessageCount = null!;
        /// <summary>
        /// Incoming chat text longer than this is cut to this many characters when it is received.
        /// </summary>
        public static ConfigEntry<int> MaxMessageLength = null!;
        public static ConfigEntry<bool> HideUnconsciousMessages = null!;
        public static ConfigEntry<bool> HideMutedPlayerMessages = null!;
        public static ConfigEntry<bool> ShowAllMessagesWhenDead = null!;
        public static ConfigEntry<bool> UseProximityChat = null!;
        /// <summary>
        /// With the defaults, messages from 100 to 500 units away are distorted and messages
        /// farther away are hidden. Typing dots show only within the fade distance.
        /// </summary>
        public static ConfigEntry<float> ChatFadeDistance = null!;
        public static ConfigEntry<float> ChatCutDistance = null!;
        public static ConfigEntry<bool> ShowSpeechBubbles = null!;
        public static ConfigEntry<float> SpeechBubbleDuration = null!;
        public static ConfigEntry<bool> ShowTypingIndicators = null!;
        public static ConfigEntry<bool> SendTypingIndicator = null!;
        public static ConfigEntry<bool> NotificationSound = null!;
        public static ConfigEntry<float> NotificationVolume = null!;

        public static void Bind(ConfigFile config)
        {
            ChatKey = config.Bind("General", "ChatKey", KeyCode.Return, "Key to open chat");
            MessageColor = config.Bind("General", "MessageColor", new Color(1f, 1f, 1f, 1f), "Color of chat messages");
            MessageTimeout = config.Bind("General", "MessageTimeout", 10f, "How long messages stay on screen");
            MaxMessageCount = config.Bind("General", "MaxMessageCount", 12, "Maximum number of messages to keep on screen at a time");
            MaxMessageLength = config.Bind("General", "MaxMessageLength", 300, "Maximum length of chat messages");
            HideUnconsciousMessages = config.Bind("General", "HideUnconsciousMessages", true, "If enabled, players will not see chat from unconscious players.");
            HideMutedPlayerMessages = config.Bind("General", "HideMutedPlayerMessages", true, "If enabled, players will not see chat from muted players.");
            // This applies only while proximity chat is on. A dead local player then skips the
            // distance checks for both chat and typing.
            ShowAllMessagesWhenDead = config.Bind("General", "ShowAllMessagesWhenDead", false, "If enabled, dead players will see all chat messages regardless of proximity.");
            UseProximityChat = config.Bind("General", "UseProximityChat", true, "If enabled, chat messages will only be visible within a certain range.");
            ChatFadeDistance = config.Bind("General", "ChatFadeDistance", 100f, "The distance at which chat messages begin to be distorted when proximity chat is enabled.");
            ChatCutDistance = config.Bind("General", "ChatCutDistance", 500f, "The distance at which chat messages are no longer visible when proximity chat is enabled.");
            ShowSpeechBubbles = config.Bind("General", "ShowSpeechBubbles", true, "If enabled, messages also appear above the sender's head.");
            SpeechBubbleDuration = config.Bind("General", "SpeechBubbleDuration", 6f, "How many seconds a speech bubble stays above a player's head.");
            ShowTypingIndicators = config.Bind("General", "ShowTypingIndicators", true, "If enabled, \"...\" appears above nearby players while they type.");
            SendTypingIndicator = config.Bind("General", "SendTypingIndicator", true, "If enabled, other players can see when you are typing.");
            NotificationSound = config.Bind("General", "NotificationSound", true, "If enabled, a short sound plays when another player's message arrives.");
            NotificationVolume = config.Bind("General", "NotificationVolume", 0.3f, "Volume of the notification sound, from 0 to 1.");
        }
    }
}
