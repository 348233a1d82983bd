// Stands in for the game's own classes (written from the plug-in's calls): the game's sound
// mixers, with the snapshots for indoors and out of doors.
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
