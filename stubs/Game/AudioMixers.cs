// Stands in for the game's own classes (written from the plug-in's calls): the game's sound
// mixers, with the snapshots for indoors and out of doors. AudioMixerSnapshot is the engine's
// (UnityEngine.Audio), a namespace the engine's stand-in does not cover; it is kept here beside
// its only user.
using UnityEngine;

public class AudioMixers : MonoBehaviour
{
    public static AudioMixers instance;

    public UnityEngine.Audio.AudioMixerSnapshot indoorSnapshot = new UnityEngine.Audio.AudioMixerSnapshot();
    public UnityEngine.Audio.AudioMixerSnapshot outdoorSnapshot = new UnityEngine.Audio.AudioMixerSnapshot();

    private void Awake()
    {
        instance = this;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        // The snapshot the mix goes to last.
        internal static AudioMixerSnapshot current;

        public void TransitionTo(float timeToReach)
        {
            current = this;
        }
    }
}
