/*
 * Distorts chat text heard from beyond the fade distance. The ratio grows from 0 at the fade
 * distance toward 1 far away, and each non-space character is replaced by the distortion mark
 * with that probability. How distorted a text is, is read back from the share of marks in it.
 */
using System;
using System.Linq;

namespace TextChatMod
{
    internal static class Distortion
    {
        public const char Mark = '~';
        /// <summary>
        /// No play position lies this far from the origin or from another player, so a distance
        /// or depth beyond it means a character parked outside the play area.
        /// </summary>
        public const float PlayAreaSize = 5000f;

        public static float DistortRatio(float distance, float fadeDistance)
        {
            // 0 at the fade distance; with a fade of 100, 300 away gives 2/3 and 500 gives 0.8.
            return Math.Max(0f, 1f - fadeDistance / distance);
        }

        public static string Distort(string message, float ratio, Func<float> random)
        {
            return new string(message.Select(c => !char.IsWhiteSpace(c) && random() < ratio ? Mark : c).ToArray());
        }

        /// <summary>
        /// The share of non-space characters that are marks, from 0 to 1. Text with no such
        /// character counts as undistorted.
        /// </summary>
        public static float EffectiveDistortion(string text)
        {
            var visible = text.Where(c => !char.IsWhiteSpace(c)).ToList();
            return visible.Count == 0 ? 0f : (float)visible.Count(c => c == Mark) / visible.Count;
        }

        public static bool IsLikelyOutOfBounds(float distance, float listenerZ, float senderZ)
        {
            return distance > PlayAreaSize || Math.Abs(listenerZ) > PlayAreaSize || Math.Abs(senderZ) > PlayAreaSize;
        }
    }
}
