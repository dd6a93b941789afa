// Stands in for Unity's audio output: a clip made with a reader (a streaming clip) is read
// once a frame, for the frame's length, by every source playing it; what the reader gives is
// kept in the source's Played, in place of the sound card.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip
    {
        internal PCMReaderCallback reader;
    }

    public partial class AudioSource
    {
        public readonly List<float> Played = new List<float>();

        internal static void Pump(float deltaTime)
        {
            foreach (AudioSource source in FindObjectsOfType<AudioSource>())
            {
                AudioClip clip = source.clip;
                if (!source.isPlaying || !source.enabled || clip.reader == null)
                    continue;
                float[] data = new float[(int)(deltaTime * clip.frequency + 0.5f) * clip.channels];
                clip.reader(data);
                source.Played.AddRange(data);
            }
        }
    }
}
