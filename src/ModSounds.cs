/*
 * Loads 16-bit PCM WAV files embedded in the assembly on first use, caches each as an AudioClip,
 * and plays them as short-lived 3D AudioSources routed to a mixer group borrowed from a game
 * prefab. The public Play methods load their clips lazily through LoadWav, which parses with
 * ParseWav and remembers failed names, then play through PlayAt. PlayGlide builds its own source,
 * parented to the player. The mixer group lookup runs at most once, on the first sound played.
 * FadeOut only queues a source; Update must run every frame to lower its volume and finally
 * destroy it.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace EnhancedVanillaWeapons
{
    // Plays the mod's embedded 16-bit PCM sounds through the game's SFX mixer group.
    internal static class ModSounds
    {
        /// <summary>
        /// Prefab whose AudioSource lends its mixer group, so these sounds follow the game's SFX
        /// volume.
        /// </summary>
        private const string MixerSourcePrefab = "sfx_perfect_dodge";

        private const float GlideVolume = 0.24f;
        private const float MaxStacksPitch = 0.8f;
        private const float MaxLayerVolume = 0.75f;
        private const float MaxBoomVolume = 0.5f;
        private const float MaxDoubleVolume = 0.8f;
        /// <summary>
        /// Pitch of the heavy layer at full weight; PlayPop scales it by pitch / MaxStacksPitch, so
        /// at weight 1 the heavy layer plays at exactly 0.94.
        /// </summary>
        private const float HeavyPitchAtMax = 0.94f;
        private const float ReadyVolume = 0.5f;
        private const float MaxReadyVolume = 0.7f;
        /// <summary>
        /// Count of ghost_burst_N.wav variants, with N running from 1 to this value.
        /// </summary>
        private const int BurstClips = 4;
        private const float BurstVolume = 1f;
        private const float ChargeVolume = 0.69f;
        /// <summary>
        /// A charge started within this many seconds of the previous one is scaled by
        /// ChargeCrowdVolume, so 0.69 becomes 0.414.
        /// </summary>
        private const float ChargeCrowdSeconds = 0.5f;
        private const float ChargeCrowdVolume = 0.6f;

        /// <summary>
        /// The (float[], int) overload of SetData is looked up once and invoked in ParseWav to fill
        /// new clips.
        /// </summary>
        private static readonly MethodInfo SetData =
            typeof(AudioClip).GetMethod("SetData", new System.Type[] { typeof(float[]), typeof(int) });

        private static readonly List<Fade> s_fades = new List<Fade>();
        /// <summary>
        /// Indexed by stack count minus one, clamped: 1 and 2 stacks use rot_pop, 3 or more use
        /// rot_pop_full.
        /// </summary>
        private static readonly float[] PopVolumes = { 0.6f, 0.85f, 1f };
        private static readonly float[] PopPitches = { 1.15f, 1f, 0.92f };
        private static readonly AudioClip[] s_bursts = new AudioClip[BurstClips];
        /// <summary>
        /// Resource names that already failed, so LoadWav returns null at once instead of retrying
        /// and logging again.
        /// </summary>
        private static readonly HashSet<string> s_failedWavs = new HashSet<string>();

        private static AudioClip s_glide;
        private static AudioMixerGroup s_sfxGroup;
        private static AudioClip s_pop;
        private static AudioClip s_popFull;
        private static AudioClip s_popHeavy;
        private static AudioClip s_popBoom;
        private static AudioClip s_ready;
        private static AudioClip s_readyMax;
        private static AudioClip s_charge;
        /// <summary>
        /// Set by FindSfxGroup even when no group is found, so a failed lookup is not repeated and
        /// s_sfxGroup stays null.
        /// </summary>
        private static bool s_sfxSearched;
        /// <summary>
        /// Starts 10 seconds in the past, so the first charge is never treated as crowded.
        /// </summary>
        private static float s_lastCharge = -10f;

        /// <summary>
        /// One queued fade: Progress rises from 0 to 1 at 1/Seconds per second, and volume follows
        /// StartVolume * (1 - Progress)^2.
        /// </summary>
        private class Fade
        {
            internal AudioSource Source;
            internal float StartVolume;
            internal float Progress;
            internal float Seconds;
        }

        /// <summary>
        /// Returns null if the clip can't load; otherwise the source sits 1 m above the player and
        /// moves with it, is destroyed half a second after the clip ends, and can be handed to
        /// FadeOut to end sooner.
        /// </summary>
        internal static AudioSource PlayGlide(Player player)
        {
            if (s_glide == null)
            {
                s_glide = LoadWav("ghost_glide.wav");
            }
            if (s_glide == null)
            {
                return null;
            }
            if (!s_sfxSearched)
            {
                s_sfxGroup = FindSfxGroup();
            }
            GameObject soundObject = new GameObject("EnhancedVanillaWeapons_GlideSound");
            soundObject.transform.SetParent(player.transform, false);
            soundObject.transform.localPosition = Vector3.up * 1f;
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 3f;
            source.maxDistance = 30f;
            source.outputAudioMixerGroup = s_sfxGroup;
            source.clip = s_glide;
            source.volume = GlideVolume;
            source.Play();
            Object.Destroy(soundObject, s_glide.length + 0.5f);
            return source;
        }

        internal static void PlayPop(Vector3 position, int stacks)
        {
            if (stacks <= 0)
            {
                return;
            }
            // With 2 stacks, index is 1, giving volume 0.85 and pitch 1; 5 stacks clamps to index
            // 2, the full pop.
            int index = Mathf.Clamp(stacks, 1, PopVolumes.Length) - 1;
            bool full = index == PopVolumes.Length - 1;
            if (full && s_popFull == null)
            {
                s_popFull = LoadWav("rot_pop_full.wav");
            }
            if (!full && s_pop == null)
            {
                s_pop = LoadWav("rot_pop.wav");
            }
            if (!full)
            {
                PlayAt(s_pop, position, PopVolumes[index], PopPitches[index]);
                return;
            }
            // InverseLerp clamps to 0..1, so weight stays 0 up to FullStacks and reaches 1 at
            // MaxStacks.
            float weight = Mathf.InverseLerp(JotunBane.FullStacks, JotunBane.MaxStacks, stacks);
            // At weight 0 the full pop plays at 0.92; at weight 1 it drops to 0.8; halfway it is
            // 0.86.
            float pitch = Mathf.Lerp(PopPitches[index], MaxStacksPitch, weight);
            PlayAt(s_popFull, position, PopVolumes[index], pitch);
            // At or below FullStacks only the single full pop plays; the extra layers need a
            // positive weight.
            if (weight <= 0f)
            {
                return;
            }
            // A second copy at 4% higher pitch, so at weight 1 the two copies play at 0.8 and
            // 0.832.
            PlayAt(s_popFull, position, MaxDoubleVolume * weight, pitch * 1.04f);
            if (s_popHeavy == null)
            {
                s_popHeavy = LoadWav("rot_pop_heavy.wav");
            }
            // At weight 1: 0.8 * 0.94 / 0.8 = 0.94 pitch at volume 0.75.
            PlayAt(s_popHeavy, position, MaxLayerVolume * weight, pitch * HeavyPitchAtMax / MaxStacksPitch);
            if (s_popBoom == null)
            {
                s_popBoom = LoadWav("rot_pop_boom.wav");
            }
            PlayAt(s_popBoom, position, MaxBoomVolume * weight, 1f);
        }

        /// <summary>
        /// Crossfades between two clips by stack weight: at weight 0 only rot_ready plays at 0.5;
        /// at weight 1 only rot_ready_max plays at 0.7; at weight 0.5 both play, at 0.25 and 0.35.
        /// A clip that fails to load is skipped inside PlayAt.
        /// </summary>
        internal static void PlayReady(Vector3 position, int stacks)
        {
            if (s_ready == null)
            {
                s_ready = LoadWav("rot_ready.wav");
            }
            if (s_readyMax == null)
            {
                s_readyMax = LoadWav("rot_ready_max.wav");
            }
            float weight = Mathf.InverseLerp(JotunBane.FullStacks, JotunBane.MaxStacks, stacks);
            if (weight < 1f)
            {
                PlayAt(s_ready, position, ReadyVolume * (1f - weight), 1f);
            }
            if (weight > 0f)
            {
                PlayAt(s_readyMax, position, MaxReadyVolume * weight, 1f);
            }
        }

        internal static void PlayGhostBurst(Vector3 position, float strength)
        {
            // The integer Random.Range excludes its upper bound, so index is 0 to 3 and the file
            // number is 1 to 4.
            int index = Random.Range(0, BurstClips);
            if (s_bursts[index] == null)
            {
                s_bursts[index] = LoadWav(string.Format("ghost_burst_{0}.wav", index + 1));
            }
            // Volume scales linearly with strength; pitch varies by up to 3% either way so
            // repeated bursts don't sound identical.
            PlayAt(s_bursts[index], position, BurstVolume * strength, Random.Range(0.97f, 1.03f));
        }

        /// <summary>
        /// Starts partway into the clip so its end lands `seconds` from now. With a 2 s clip and
        /// seconds 1.5 it starts at 0.5 s; with seconds 3 it starts at 0; the upper clamp keeps at
        /// least 0.05 s to play.
        /// </summary>
        internal static void PlayGhostCharge(Vector3 position, float seconds)
        {
            if (s_charge == null)
            {
                s_charge = LoadWav("ghost_charge.wav");
            }
            if (s_charge == null)
            {
                return;
            }
            float volume = ChargeVolume * (Time.time - s_lastCharge < ChargeCrowdSeconds ? ChargeCrowdVolume : 1f);
            // Updated on every call, so a fast series of charges all stay at the crowded volume.
            s_lastCharge = Time.time;
            AudioSource source = PlayAt(s_charge, position, volume, 1f);
            if (source != null)
            {
                source.time = Mathf.Clamp(s_charge.length - seconds, 0f, s_charge.length - 0.05f);
            }
        }

        /// <summary>
        /// Plays a clip once at a fixed world position, not parented, with full 3D blend that falls
        /// off between 3 and 30 m. A null clip returns null. The object lives clip.length / pitch +
        /// 0.5 s, so a 1 s clip at pitch 0.8 lasts 1.75 s. The source is returned so callers can
        /// adjust it, as PlayGhostCharge does with its start time.
        /// </summary>
        private static AudioSource PlayAt(AudioClip clip, Vector3 position, float volume, float pitch)
        {
            if (clip == null)
            {
                return null;
            }
            if (!s_sfxSearched)
            {
                s_sfxGroup = FindSfxGroup();
            }
            GameObject soundObject = new GameObject("EnhancedVanillaWeapons_Sound");
            soundObject.transform.position = position;
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 3f;
            source.maxDistance = 30f;
            source.outputAudioMixerGroup = s_sfxGroup;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
            Object.Destroy(soundObject, clip.length / source.pitch + 0.5f);
            return source;
        }

        /// <summary>
        /// Null sources are ignored. The current volume becomes the fade's start, and the 0.01 s
        /// floor keeps Update from dividing by zero.
        /// </summary>
        internal static void FadeOut(AudioSource source, float seconds)
        {
            if (source == null)
            {
                return;
            }
            s_fades.Add(new Fade
            {
                Source = source,
                StartVolume = source.volume,
                Seconds = Mathf.Max(0.01f, seconds),
            });
        }

        internal static void Update()
        {
            // Walks backwards so RemoveAt doesn't skip the entry after a removed one.
            for (int i = s_fades.Count - 1; i >= 0; i--)
            {
                Fade fade = s_fades[i];
                // Unity objects compare equal to null once destroyed, so a source whose timed
                // Destroy already ran is just dropped.
                if (fade.Source == null)
                {
                    s_fades.RemoveAt(i);
                    continue;
                }
                fade.Progress += Time.deltaTime / fade.Seconds;
                if (fade.Progress >= 1f)
                {
                    Object.Destroy(fade.Source.gameObject);
                    s_fades.RemoveAt(i);
                }
                else
                {
                    // Quadratic curve: halfway through, volume is 0.25 of its start.
                    float remaining = 1f - fade.Progress;
                    fade.Source.volume = fade.StartVolume * remaining * remaining;
                }
            }
        }

        private static AudioMixerGroup FindSfxGroup()
        {
            s_sfxSearched = true;
            // Yields null with no ZNetScene instance or no such prefab; both lead to the warning
            // and a null group.
            GameObject prefab = ZNetScene.instance?.GetPrefab(MixerSourcePrefab);
            // The true argument includes inactive children in the search.
            AudioSource source = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("No mixer group from sfx_perfect_dodge; mod sounds ignore the SFX volume.");
            }
            return source != null ? source.outputAudioMixerGroup : null;
        }

        private static AudioClip LoadWav(string name)
        {
            if (s_failedWavs.Contains(name))
            {
                return null;
            }
            try
            {
                // Resources are named with the "EnhancedVanillaWeapons.Sounds." prefix; a missing
                // one throws so it goes through the same catch as a bad file.
                using (Stream stream = typeof(ModSounds).Assembly.GetManifestResourceStream("EnhancedVanillaWeapons.Sounds." + name))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("embedded resource missing", name);
                    }
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        return ParseWav(reader, name);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Couldn't load sound " + name + ": " + e.Message);
                s_failedWavs.Add(name);
                return null;
            }
        }

        /// <summary>
        /// Reads a RIFF/WAVE stream chunk by chunk: checks the two tags, skips the overall size,
        /// takes channels and sample rate from "fmt ", and builds the clip from the first "data"
        /// chunk. Any format other than 16-bit PCM, or a stream with no data chunk, throws.
        /// </summary>
        private static AudioClip ParseWav(BinaryReader reader, string name)
        {
            if (new string(reader.ReadChars(4)) != "RIFF")
            {
                throw new InvalidDataException("not RIFF");
            }
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
            {
                throw new InvalidDataException("not WAVE");
            }
            int channels = 0;
            int sampleRate = 0;
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();
                if (chunkId == "fmt ")
                {
                    short format = reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    short bitsPerSample = reader.ReadInt16();
                    if (format != 1 || bitsPerSample != 16)
                    {
                        throw new InvalidDataException(string.Format("need 16-bit PCM, got format {0}, {1} bit", format, bitsPerSample));
                    }
                    // The fields read cover 16 bytes; any extended fmt bytes past them are
                    // skipped.
                    reader.BaseStream.Seek(chunkSize - 16, SeekOrigin.Current);
                }
                else if (chunkId == "data")
                {
                    // Two bytes per 16-bit sample, counted across all channels.
                    int sampleCount = chunkSize / 2;
                    float[] samples = new float[sampleCount];
                    for (int i = 0; i < sampleCount; i++)
                    {
                        // Maps -32768..32767 onto -1..just under 1; for example 16384 becomes 0.5.
                        samples[i] = reader.ReadInt16() / 32768f;
                    }
                    // Samples are interleaved, so frames per channel is the sample count divided
                    // by channels: 88200 stereo samples make 44100 frames.
                    AudioClip clip = AudioClip.Create(name, sampleCount / channels, channels, sampleRate, false);
                    SetData.Invoke(clip, new object[] { samples, 0 });
                    return clip;
                }
                else
                {
                    // RIFF pads odd-sized chunks with one byte, so 1 is added when the size is
                    // odd.
                    reader.BaseStream.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
                }
            }
            throw new InvalidDataException("no data chunk");
        }
    }
}
