/*
 * Keeps one audio player with two AudioSources on its own object: a looping one for music and one
 * for one-shot effects. Clips are loaded by enum name from Resources. The static Play overloads
 * forward to the current Instance, so callers need no reference, and calls made while none exists
 * are dropped. Volume and mute settings are read from PlayerPrefs in Awake and written back on
 * every change.
 */
using UnityEngine;

namespace ProjectDual.Audio
{
    /// <summary>
    /// Plays background music and sound effects by type. Volumes and mute flags are kept in
    /// PlayerPrefs so they survive restarts. Lives under AppRoot.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        private const string BgmVolumeKey = "Audio_BGMVolume";
        private const string SfxVolumeKey = "Audio_SFXVolume";
        private const string BgmMutedKey = "Audio_BGMMuted";
        private const string SfxMutedKey = "Audio_SFXMuted";
        private const string ClipPath = "Audio/";

        private AudioSource _bgmSource;
        private AudioSource _sfxSource;

        public float BGMVolume { get; private set; } = 1f;
        public float SFXVolume { get; private set; } = 1f;
        public bool IsBGMMuted { get; private set; }
        public bool IsSFXMuted { get; private set; }
        public BGMType CurrentBGM { get; private set; }
        public SFXType LastSFX { get; private set; }

        private void Awake()
        {
            // A second copy destroys its whole GameObject and returns before adding sources,
            // leaving the first instance in charge.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            _bgmSource = gameObject.AddComponent<AudioSource>();
            _bgmSource.loop = true;
            _sfxSource = gameObject.AddComponent<AudioSource>();
            BGMVolume = PlayerPrefs.GetFloat(BgmVolumeKey, 1f);
            SFXVolume = PlayerPrefs.GetFloat(SfxVolumeKey, 1f);
            IsBGMMuted = PlayerPrefs.GetInt(BgmMutedKey, 0) == 1;
            IsSFXMuted = PlayerPrefs.GetInt(SfxMutedKey, 0) == 1;
            ApplyBgmVolume();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Plays a one-shot effect; silently skipped when there is no AudioManager.</summary>
        public static void Play(SFXType type, float volumeScale = 1f)
        {
            if (Instance != null) Instance.PlaySFX(type, volumeScale);
        }

        /// <summary>Switches the background music; None stops it.</summary>
        public static void Play(BGMType type, float volumeScale = 1f)
        {
            if (Instance != null) Instance.PlayBGM(type, volumeScale);
        }

        public void PlaySFX(SFXType type, float volumeScale = 1f)
        {
            if (type == SFXType.None) return;
            LastSFX = type;
            // The path is Audio/SFX/ followed by the enum member name, so each SFXType needs a
            // matching clip under a Resources folder; LastSFX is recorded even when the clip is
            // missing or effects are muted.
            PlaySFXClip(Resources.Load<AudioClip>(ClipPath + "SFX/" + type), volumeScale);
        }

        public void PlaySFXClip(AudioClip clip, float volumeScale = 1f)
        {
            // Effect mute skips playback entirely, whereas music mute only silences the source,
            // which keeps playing.
            if (clip == null || IsSFXMuted) return;
            _sfxSource.PlayOneShot(clip, SFXVolume * volumeScale);
        }

        public void PlayBGM(BGMType type, float volumeScale = 1f)
        {
            CurrentBGM = type;
            if (type == BGMType.None)
            {
                _bgmSource.Stop();
                return;
            }
            _bgmSource.clip = Resources.Load<AudioClip>(ClipPath + "BGM/" + type);
            // volumeScale is applied only here; ApplyBgmVolume later sets the source to plain
            // BGMVolume whenever volume or mute changes.
            _bgmSource.volume = BGMVolume * volumeScale;
            _bgmSource.mute = IsBGMMuted;
            _bgmSource.Play();
        }

        public void SetBGMVolume(float value)
        {
            // Clamped to 0..1 before saving, so 1.5 is stored as 1.
            BGMVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(BgmVolumeKey, BGMVolume);
            ApplyBgmVolume();
        }

        public void SetSFXVolume(float value)
        {
            SFXVolume = Mathf.Clamp01(value);
            // Not pushed to any source; PlaySFXClip reads it on each play.
            PlayerPrefs.SetFloat(SfxVolumeKey, SFXVolume);
        }

        public void SetBGMMuted(bool muted)
        {
            IsBGMMuted = muted;
            PlayerPrefs.SetInt(BgmMutedKey, muted ? 1 : 0);
            ApplyBgmVolume();
        }

        public void SetSFXMuted(bool muted)
        {
            IsSFXMuted = muted;
            PlayerPrefs.SetInt(SfxMutedKey, muted ? 1 : 0);
        }

        private void ApplyBgmVolume()
        {
            // Returns quietly on a duplicate destroyed in Awake, which never added its sources.
            if (_bgmSource == null) return;
            _bgmSource.volume = BGMVolume;
            _bgmSource.mute = IsBGMMuted;
        }
    }
}
