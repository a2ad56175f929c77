/*
 * Plays a short tone when another player's message arrives. The clip is a fading 880 Hz sine made
 * in code, and it plays through an AudioSource on the plug-in's own GameObject.
 */
using System;
using UnityEngine;

namespace TextChatMod
{
    internal static class NotificationSound
    {
        private const int SampleRate = 44100;
        private static AudioClip? clip;
        private static AudioSource? source;

        public static void Play()
        {
            if (!ChatConfig.NotificationSound.Value) return;
            if (source == null) source = TextChatPlugin.Instance.gameObject.AddComponent<AudioSource>();
            if (clip == null) clip = MakeTone();
            source.PlayOneShot(clip, ChatConfig.NotificationVolume.Value);
        }

        private static AudioClip MakeTone()
        {
            // A tenth of a second, fading linearly to silence.
            var samples = new float[SampleRate / 10];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (float)Math.Sin(2 * Math.PI * 880 * i / SampleRate) * (1f - (float)i / samples.Length);
            var tone = AudioClip.Create("ChatNotification", samples.Length, 1, SampleRate, false);
            tone.SetData(samples, 0);
            return tone;
        }
    }
}
