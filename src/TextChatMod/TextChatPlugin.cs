/*
 * The plug-in's start class, which the BepInEx loader creates. Awake makes it reachable through
 * Instance and Log, binds the settings and applies this assembly's Harmony patches. Each frame
 * attaches the chat log once the game's PlayerConnectionLog exists, keeps the Photon handler
 * registered, runs the room tick and drives the chat box: ChatKey opens it, typed text collects,
 * Backspace deletes, Enter sends the text as a command or as chat, and Escape closes it unsent.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TextChatMod
{
    [BepInAutoPlugin(Id, Name, Version)]
    [BepInPlugin(Id, Name, Version)]
    internal sealed class TextChatPlugin : BaseUnityPlugin
    {
        // No source generator for BepInAutoPlugin is at hand, so the class declares what it
        // would have written.
        public const string Id = "textchatmod";
        public const string Name = "TextChatMod";
        public const string Version = "1.0.0";

        public static TextChatPlugin Instance = null!;
        public static ManualLogSource Log = null!;

        private bool chatOpen;
        private string chatText = "";

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ChatConfig.Bind(Config);
            new Harmony(Id).PatchAll(typeof(TextChatPlugin).Assembly);
        }

        private void Update()
        {
            if (!ChatLog.IsAttached) ChatLog.Attach(FindObjectOfType<PlayerConnectionLog>());
            ChatNetwork.Register();
            ChatNetwork.Tick();

            if (!chatOpen)
            {
                if (Input.GetKeyDown(ChatConfig.ChatKey.Value)) SetChatOpen(true);
                return;
            }
            // Each branch below ends the frame, so the Enter that sends cannot reopen the box.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetChatOpen(false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return))
            {
                var message = chatText;
                SetChatOpen(false);
                if (!string.IsNullOrWhiteSpace(message) && !ChatCommands.TryHandle(message))
                    ChatNetwork.SendChat(message);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace) && chatText.Length > 0)
                chatText = chatText.Substring(0, chatText.Length - 1);
            chatText += Input.inputString;
        }

        private void SetChatOpen(bool open)
        {
            chatOpen = open;
            chatText = "";
            ChatNetwork.SendTyping(open);
        }

        private void OnGUI()
        {
            SpeechBubbles.Draw();
            if (chatOpen) GUI.Label(new Rect(20f, Screen.height - 60f, 600f, 30f), "Say: " + chatText + "_");
        }

        private void OnDestroy()
        {
            ChatNetwork.Unregister();
        }
    }
}
