using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The battle's sound: each trait cue plays a short tone of its own, sounded where it
    /// happens, louder at a peak and a fifth lower for a loss.
    /// </summary>
    public sealed class BattleEffects : MonoBehaviour
    {
        const int Rate = 22050;
        readonly Dictionary<(string, bool), AudioClip> tones = new Dictionary<(string, bool), AudioClip>();
        internal readonly List<string> Played = new List<string>();
        AudioSource voice;

        void Awake() { voice = gameObject.AddComponent<AudioSource>(); }

        public void Trait(string key, Vector3 at, bool peak, bool loss)
        {
            if (!tones.TryGetValue((key, loss), out var clip))
            {
                // The pitch comes from the key's letters, so each trait keeps its own note.
                int sum = 0; foreach (char c in key) sum += c;
                float pitch = 220f * Mathf.Pow(2f, (sum % 24) / 12f) * (loss ? 2f / 3f : 1f);
                var samples = new float[Rate / 4];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = Mathf.Sin(2 * Mathf.PI * pitch * i / Rate) * (1f - (float)i / samples.Length);
                tones[(key, loss)] = clip = AudioClip.Create(key, samples.Length, 1, Rate, false);
                clip.SetData(samples, 0);
            }
            voice.transform.position = at;
            voice.clip = clip;
            voice.volume = peak ? 1f : .6f;
            voice.Play();
            Played.Add(key);
        }
    }
}
