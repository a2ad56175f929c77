/*
 * Keeps the speech bubbles above players' heads: "..." while a player types, and their latest
 * message for SpeechBubbleDuration seconds at the opacity it arrived with. Draw runs from the
 * plug-in's OnGUI each frame, dropping expired bubbles and those of characters that are gone, and
 * places the rest at each head's screen position.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TextChatMod
{
    internal static class SpeechBubbles
    {
        private sealed class Bubble
        {
            public string Text = "";
            public float Opacity;
            public float Until;
        }

        private static readonly Vector3 HeadOffset = new Vector3(0f, 2f, 0f);
        private static readonly Dictionary<Character, Bubble> messages = new Dictionary<Character, Bubble>();
        private static readonly HashSet<Character> typing = new HashSet<Character>();

        public static void SetTyping(Character character, bool isTyping)
        {
            if (isTyping && ChatConfig.ShowTypingIndicators.Value) typing.Add(character);
            else typing.Remove(character);
        }

        public static void ShowMessage(Character character, string text, float opacity)
        {
            if (!ChatConfig.ShowSpeechBubbles.Value) return;
            // A newer message replaces the bubble of the older one.
            messages[character] = new Bubble { Text = text, Opacity = opacity, Until = Time.time + ChatConfig.SpeechBubbleDuration.Value };
        }

        public static void Draw()
        {
            typing.RemoveWhere(c => c == null);
            foreach (var character in messages.Keys.ToList())
                if (character == null || Time.time >= messages[character].Until) messages.Remove(character!);

            var camera = Camera.main;
            if (camera == null) return;
            foreach (var (character, bubble) in messages)
                DrawAt(camera, character, bubble.Text, bubble.Opacity, 0f);
            // The typing dots sit above any message bubble.
            foreach (var character in typing)
                DrawAt(camera, character, "...", 1f, 30f);
            GUI.color = Color.white;
        }

        private static void DrawAt(Camera camera, Character character, string text, float opacity, float raise)
        {
            var point = camera.WorldToScreenPoint(ProximityFilter.GetCharacterPosition(character) + HeadOffset);
            GUI.color = new Color(1f, 1f, 1f, opacity);
            GUI.Label(new Rect(point.x - 100f, Screen.height - point.y - 30f - raise, 200f, 30f), text);
        }
    }
}
