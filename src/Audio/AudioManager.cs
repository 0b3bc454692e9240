/*
 * Plays looping background music for the whole game from one object kept across scene loads. Awake
 * keeps the first instance, makes sure an AudioSource exists, routes it to the music mixer group,
 * applies the saved or default volume and starts the default clip. Start and each sceneLoaded
 * event then pick a clip from the scene name. Volume is held as a 0–1 value, sent to the mixer in
 * decibels and, when set through the public method, saved to PlayerPrefs.
 */
using Assets.Scripts.Core;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Assets.Scripts.Audio
{
    /// <summary>
    /// Order -1000 runs this script's Awake ahead of scripts with a higher order in the same load,
    /// so Instance is normally set before they read it.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        [SerializeField] private AudioMixer mixer;
        [SerializeField] private AudioMixerGroup musicGroup;
        [SerializeField] private AudioSource musicSource;

        [SerializeField] private string musicVolumeParam = "MusicVol";

        [SerializeField] private AudioClip defaultTrack;
        [SerializeField] private AudioClip menuLobbyTrack;
        [SerializeField] private AudioClip gameplayTrack;

        public const string PrefMusic = "settings.music";
        public float CurrentVolume01 { get; private set; } = 1f;

        public const float DefaultVolume = 0.15f;

        // ----- Ciclo de vida -----
        private void Awake()
        {
            // A second copy, such as one placed in a scene loaded later, destroys itself so the
            // first instance and its playing music carry on.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // wire the music source if not manually connected in the inspector
            if (musicSource == null)
                musicSource = GetComponent<AudioSource>();

            if (musicSource == null)
                musicSource = gameObject.AddComponent<AudioSource>();

            musicSource.playOnAwake = false;
            musicSource.loop = true;

            if (musicGroup != null)
                musicSource.outputAudioMixerGroup = musicGroup;

            // apply initial volume (saved or default)
            float vol = PlayerPrefs.HasKey(PrefMusic)
                ? PlayerPrefs.GetFloat(PrefMusic)
                : DefaultVolume;

            // save: false, so applying the stored value at startup does not write it back.
            SetMusicVolume(vol, save: false);

            // autoplay default track if configured
            if (defaultTrack != null) musicSource.clip = defaultTrack;
            if (musicSource.clip != null && !musicSource.isPlaying)
                musicSource.Play();
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Start picks the track for the active scene, replacing Awake's default clip when that
        /// scene maps to another one; sceneLoaded covers every later load.
        /// </summary>
        private void Start()
        {
            // start in the current scene's track
            ApplyTrackForScene(SceneManager.GetActiveScene().name);
            // keep the current volume
            SetMusicVolume(CurrentVolume01, save: false);
        }

        // ----- Volume -----
        public void SetMusicVolume(float value01)
        {
            SetMusicVolume(value01, save: true);
        }

        private void SetMusicVolume(float value01, bool save)
        {
            value01 = Mathf.Clamp01(value01);
            CurrentVolume01 = value01;

            // 0..1 -> dB: 20 * log10(v); avoid log10(0) => -Infinity
            float db = Mathf.Log10(Mathf.Max(0.0001f, value01)) * 20f;

            // CurrentVolume01 stays linear and only the mixer gets decibels, e.g. 0.15 gives about
            // -16.5 dB, 1 gives 0 dB, and 0 is floored to 0.0001, giving -80 dB.
            if (mixer != null && !string.IsNullOrEmpty(musicVolumeParam))
                mixer.SetFloat(musicVolumeParam, db);

            if (save)
            {
                PlayerPrefs.SetFloat(PrefMusic, CurrentVolume01);
                PlayerPrefs.Save();
            }
        }

        // Public method to play any clip
        public void PlayMusic(AudioClip clip)
        {
            if (musicSource == null) return;

            // allow passing null to stop playback
            if (clip == null)
            {
                if (musicSource.isPlaying) musicSource.Stop();
                return;
            }

            // Reassigning only when different and playing only when stopped means asking for the
            // clip already playing leaves it running without a restart.
            if (musicSource.clip != clip)
                musicSource.clip = clip;

            if (!musicSource.isPlaying)
                musicSource.Play();
        }

        public void StopMusic()
        {
            if (musicSource != null) musicSource.Stop();
        }

        // ----- Scene -> Track mapping -----
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyTrackForScene(scene.name);
        }

        private void ApplyTrackForScene(string sceneName)
        {
            if (sceneName == SceneNames.MainMenu || sceneName == SceneNames.Lobby)
            {
                // Main menu and lobby share one clip, so moving between them keeps the music
                // going; a missing menu clip falls back to the default.
                PlayMusic(menuLobbyTrack != null ? menuLobbyTrack : defaultTrack);
            }
            else if (sceneName == SceneNames.Game)
            {
                // With no gameplay clip set, this passes null and stops the music in the game
                // scene.
                PlayMusic(gameplayTrack);
            }
            else
            {
                PlayMusic(defaultTrack);
            }
        }
    }
}
