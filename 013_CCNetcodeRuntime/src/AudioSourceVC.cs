/*
 * Keeps an AudioSource's volume and pause state in step with the global sound settings in Static,
 * checking every frame in LateUpdate. The music or effect volume is chosen by SoundType. When
 * sound is muted or that volume is zero, the source is silenced and paused; otherwise it is
 * unpaused and given the current volume. Start must cache the AudioSource before LateUpdate runs.
 */
using UnityEngine;

public class AudioSourceVC : MonoBehaviour {
    public string SoundType = SoundList.SoundTypeEffect;
    AudioSource audioSource;
    /// <summary>
    /// Set only when this component did the pausing, so LateUpdate resumes only sources it paused
    /// itself and not ones stopped elsewhere.
    /// </summary>
    bool isPaused;

    void MuteSound() {
        if (Static.SoundIsMute || Static.SoundVolumeEffect <= 0f) {
            audioSource.volume = 0;
            if (!isPaused) {
                audioSource.Pause();
                isPaused = true;
            }
        } else {
            if (isPaused) {
                audioSource.Play();
                isPaused = false;
            }
            switch (this.SoundType) {
                case SoundList.SoundTypeEffect:
                    if (audioSource.volume != Static.SoundVolumeEffect) {
                        audioSource.volume = Static.SoundVolumeEffect;
                    }
                    break;
                case SoundList.SoundTypeMusic:
                    if (audioSource.volume != Static.SoundVolumeMusic) {
                        audioSource.volume = Static.SoundVolumeMusic;
                    }
                    break;
                default:
                    break;
            }
        }
    }

    void CachingComponent() {
        this.audioSource = GetComponent<AudioSource>();
    }

    void Start() {
        this.audioSource = GetComponent<AudioSource>();
    }

    void LateUpdate() {
        // Music sources check the music volume, and every other SoundType checks the effect
        // volume; for example, SoundVolumeMusic at 0 silences a SoundTypeMusic source.
        if (Static.SoundIsMute || (this.SoundType == SoundList.SoundTypeMusic ? Static.SoundVolumeMusic : Static.SoundVolumeEffect) <= 0f) {
            audioSource.volume = 0;
            // The isPlaying check keeps a stopped or not-yet-started source from being marked as
            // paused.
            if (!isPaused && audioSource.isPlaying) {
                audioSource.Pause();
                isPaused = true;
            }
        } else {
            if (isPaused) {
                audioSource.UnPause();
                isPaused = false;
            }
            // A SoundType matching neither constant keeps its current volume, which stays 0 after
            // a mute.
            switch (this.SoundType) {
                case SoundList.SoundTypeEffect:
                    if (audioSource.volume != Static.SoundVolumeEffect) {
                        audioSource.volume = Static.SoundVolumeEffect;
                    }
                    break;
                case SoundList.SoundTypeMusic:
                    if (audioSource.volume != Static.SoundVolumeMusic) {
                        audioSource.volume = Static.SoundVolumeMusic;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
