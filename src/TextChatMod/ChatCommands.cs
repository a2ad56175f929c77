/*
 * Parses chat input that starts with a slash, looks up the first word in a command table filled by
 * the static constructor, and runs the matching command with the split words. Commands reply
 * through Say, which writes to the chat log under the "[ChatMod]" name. The /set, /config and
 * /reset commands all work on the same fixed list of config entries. Changes made by /set or
 * /reset are saved to the plugin's config file at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace TextChatMod
{
    // Handles chat-window slash commands. Any chat message starting with "/" is treated as a
    // command; unknown command names are reported back in chat.
    internal static class ChatCommands
    {
        private const string Prefix = "[ChatMod]";

        /// <summary>
        /// One table row. Run receives every word of the input, including the command word, so the
        /// first real argument is at index 1.
        /// </summary>
        private sealed class Command
        {
            public string Name = "";
            public string Usage = "";
            public string Description = "";
            public Action<string[]> Run = _ => { };
        }

        private static readonly List<Command> commands = new List<Command>();

        /// <summary>
        /// Commands are registered in the order that /help prints them.
        /// </summary>
        static ChatCommands()
        {
            // "/help" shows the list; "/commands" is an alias for it.
            Register("help", "", "Show this list", _ => ShowHelp());
            Register("commands", "", "Show this list", _ => ShowHelp());
            Register("config", "", "Show current settings", _ => ShowConfig());
            Register("set", "<setting> <value>", "Change a setting (see /config)", args =>
            {
                // args[0] is the command word itself, so three words are needed. Words after the
                // value are ignored and a value cannot contain spaces, so "/set ChatCutDistance
                // 250 x" sets 250.
                if (args.Length < 3) { Say("Usage: /set <setting> <value>"); return; }
                var setting = FindSetting(args[1]);
                if (setting == null) { Say($"Unknown setting: {args[1]}. Use /config to list settings."); return; }
                SetSetting(setting, args[2]);
            });
            Register("clear", "", "Clear all chat messages from the screen", _ => ChatLog.Clear());
            Register("reset", "", "Reset all settings to default values", _ =>
            {
                // Only the entries in Settable are reset. ChatKey, MessageColor and
                // MaxMessageLength keep their current values.
                foreach (var entry in Settable) entry.BoxedValue = entry.DefaultValue;
                TextChatPlugin.Instance.Config.Save();
                Say("Config reset to default values.");
            });
        }

        /// <summary>
        /// Duplicate names are allowed, but lookup always takes the first one registered.
        /// </summary>
        public static void Register(string name, string usage, string description, Action<string[]> run)
        {
            commands.Add(new Command { Name = name, Usage = usage, Description = description, Run = run });
        }

        // Returns true (and consumes the message) if it was a command, false to send it as chat.
        public static bool TryHandle(string message)
        {
            // Any message starting with a slash is consumed, even an unknown command, so it never
            // goes out as chat. Text with spaces before the slash is sent as normal chat.
            if (!message.StartsWith("/")) return false;

            var args = message.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A lone "/" gives an empty name, which matches no command and is reported as unknown.
            var name = args[0].Substring(1);

            var command = commands.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                command.Run(args);
                return true;
            }

            Say($"Unknown command: {args[0]}");
            return true;
        }

        private static void ShowHelp()
        {
            var lines = new List<string> { "Available commands:" };
            // The alias row is skipped here and shown next to /help instead.
            foreach (var command in commands.Where(c => c.Name != "commands"))
            {
                var usage = string.IsNullOrEmpty(command.Usage) ? "" : " " + command.Usage;
                var alias = command.Name == "help" ? " or /commands" : "";
                lines.Add($"/{command.Name}{alias}{usage} - {command.Description}");
            }
            lines.Add("Settings for /set (see /config for current values):");
            foreach (var entry in Settable)
                lines.Add($"- {entry.Definition.Key} {ValueHint(entry)} - {entry.Description.Description}");
            Say(string.Join("\n", lines));
        }

        private static void ShowConfig()
        {
            var lines = new List<string> { "Current config:" };
            foreach (var entry in Settable)
                lines.Add($"- {entry.Definition.Key}: {entry.BoxedValue}");
            Say(string.Join("\n", lines));
        }

        private static ConfigEntryBase FindSetting(string name)
        {
            return Settable.FirstOrDefault(e => string.Equals(e.Definition.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void SetSetting(ConfigEntryBase entry, string rawValue)
        {
            object value;
            // The value is parsed as the entry's own type. A bad value, such as "abc" for a float,
            // is reported and the setting stays unchanged.
            try { value = TomlTypeConverter.ConvertToValue(rawValue, entry.SettingType); }
            catch { Say($"Invalid value '{rawValue}' for {entry.Definition.Key}. Expected {ValueHint(entry)}."); return; }

            entry.BoxedValue = value;
            TextChatPlugin.Instance.Config.Save();
            // Echoes the value read back from the entry after it is assigned.
            Say($"Set {entry.Definition.Key} to {entry.BoxedValue}");
        }

        private static string ValueHint(ConfigEntryBase entry)
        {
            // Only booleans get a specific hint; every other type shows just "value".
            return entry.SettingType == typeof(bool) ? "true/false" : "value";
        }

        // The settings that /set, /config and /reset work with.
        private static IEnumerable<ConfigEntryBase> Settable => new ConfigEntryBase[]
        {
            ChatConfig.UseProximityChat,
            ChatConfig.ChatFadeDistance,
            ChatConfig.ChatCutDistance,
            ChatConfig.HideUnconsciousMessages,
            ChatConfig.HideMutedPlayerMessages,
            ChatConfig.ShowAllMessagesWhenDead,
            ChatConfig.MessageTimeout,
            ChatConfig.MaxMessageCount,
            ChatConfig.ShowSpeechBubbles,
            ChatConfig.SpeechBubbleDuration,
            ChatConfig.ShowTypingIndicators,
            ChatConfig.SendTypingIndicator,
            ChatConfig.NotificationSound,
            ChatConfig.NotificationVolume,
        };

        private static void Say(string message)
        {
            // Before the chat log is attached, command replies are dropped without any output.
            ChatLog.Display(Prefix, message);
        }
    }
}
