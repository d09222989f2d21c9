/*
 * Loads a fixed set of 16-bit PCM clips and a Wwise soundbank from the mod folder, writes a gain
 * value into the bank, and plays the clips on an emitter either as bank events or as streamed
 * audio input. DraratixAudioAssets.Load must run before any playback, because it fills the static
 * Clips table, AudioInputMode and BankID that DraratixOriginalAudio reads. DraratixOriginalAudio
 * starts looping sounds from Shot and from the pilot's per-frame state, and stops them in
 * LateUpdate when shots lapse or the body can no longer act. It also silences everything on pause,
 * disable and destroy. A flag-file poll can tear down and reload the bank for a single live probe,
 * which writes its results as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static class DraratixAudioAssets
{
    /// <summary>
    /// One decoded clip: sample rate, frame count, channel count, loop bounds start and end in
    /// frames, the bank event ID and interleaved samples scaled to -1..1. A start below zero means
    /// the clip does not loop.
    /// </summary>
    public sealed class Clip
    {
        public string name;
        public int rate;
        public int frames;
        public int channels;
        public int start;
        public int end;
        public uint eventID;
        public float[] pcm;
    }

    /// <summary>
    /// Keyed by clip name. Load fills it and Dispose empties it, so any lookup by name throws until
    /// Load has run.
    /// </summary>
    public static readonly Dictionary<string, Clip> Clips = new();
    public static uint BankID;
    public static bool BankLoaded;
    public static bool PCMNonzero;
    /// <summary>
    /// Read from a field in the bank. It decides whether Play posts plain events or streams
    /// Clip.pcm through audio input.
    /// </summary>
    public static bool AudioInputMode;
    public static bool DebugAllowed;
    private static AkCallbackManager.MonitoringCallback previousMonitor;
    private static bool monitoring;

    /// <summary>
    /// 32-bit FNV-1 hash (multiply, then xor each byte) of the lowercased UTF-8 text, used to
    /// derive event IDs from clip names.
    /// </summary>
    public static uint Hash(string text)
    {
        uint h = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(text.ToLowerInvariant())) h = (h * 16777619u) ^ b;
        return h;
    }

    /// <summary>
    /// Reinstates the callback captured by Monitor, and does nothing if Monitor never installed its
    /// wrapper.
    /// </summary>
    public static void RestoreMonitor()
    {
        if (monitoring)
        {
            AkCallbackManager.SetMonitoringCallback(AkMonitorErrorLevel.ErrorLevel_All, previousMonitor);
            monitoring = false;
        }
    }

    private static void Monitor()
    {
        // Telemetry wrapper installation is development-only. Preserve every previous
        // monitor rather than replacing it, and restore exactly those callbacks.
        if (monitoring || !DraratixContent.AutoTest) return;
        // The current callback is read from a private static field by reflection, so the wrapper
        // can pass every message on to it.
        var field = typeof(AkCallbackManager).GetField("m_MonitoringCB",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        previousMonitor = (AkCallbackManager.MonitoringCallback)field.GetValue(null);
        AkCallbackManager.MonitoringCallback callback =
            (code, level, id, obj, msg) =>
            {
                Debug.Log($"[EvsaVel.AudioMonitor] {code} ID={id} {msg}");
                previousMonitor?.Invoke(code, level, id, obj, msg);
            };
        AkCallbackManager.SetMonitoringCallback(AkMonitorErrorLevel.ErrorLevel_All, callback);
        monitoring = true;
    }

    /// <summary>
    /// Does nothing while BankLoaded is true, which is why Dispose must clear that flag before a
    /// reload. It parses the PCM file first, then patches and loads the bank. Any format error
    /// throws InvalidDataException and leaves BankLoaded false.
    /// </summary>
    public static void Load()
    {
        if (BankLoaded) return;
        DebugAllowed |= DraratixContent.AutoTest;
        Monitor();
        Clips.Clear();
        string pcmPath = Path.Combine(DraratixContent.Root, "original_audio_runtime.bin");
        using (var r = new BinaryReader(File.OpenRead(pcmPath)))
        {
            // Layout is an 8-byte ASCII magic and a clip count, then for each clip: a
            // length-prefixed UTF-8 name, channels, rate, frames, loop start, loop end, PCM byte
            // count, and the samples as 16-bit ints.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWAUDIO1") throw new InvalidDataException("Original audio magic");
            int count = r.ReadInt32();
            if (count != 13) throw new InvalidDataException("Original audio clip count");
            for (int i = 0; i < count; i++)
            {
                int nameLength = r.ReadInt32();
                if (nameLength < 1 || nameLength > 200) throw new InvalidDataException("Audio name length");
                var clip = new Clip { name = Encoding.UTF8.GetString(r.ReadBytes(nameLength)), channels = r.ReadInt32(), rate = r.ReadInt32(), frames = r.ReadInt32(), start = r.ReadInt32(), end = r.ReadInt32() };
                int bytes = r.ReadInt32();
                // Only 48 kHz mono or stereo of up to 480000 frames (10 s) is accepted, and the
                // byte count must match exactly. For example, a stereo clip of 1000 frames needs
                // 1000*2*2 = 4000 bytes, which gives 2000 floats.
                if (clip.channels < 1 || clip.channels > 2 || clip.rate != 48000 || clip.frames < 1 || clip.frames > 48000 * 10 || bytes != clip.frames * clip.channels * 2) throw new InvalidDataException("Audio PCM layout");
                clip.pcm = new float[bytes / 2];
                for (int j = 0; j < clip.pcm.Length; j++)
                {
                    // Dividing by 32768 maps -32768 to -1.0 and 16384 to 0.5.
                    short s = r.ReadInt16(); clip.pcm[j] = s / 32768f; if (s != 0) PCMNonzero = true;
                }
                // Loop bounds are checked only for looping clips: end must lie in (start, frames].
                if (clip.start >= 0) { if (clip.end > clip.frames || clip.end <= clip.start) throw new InvalidDataException("Source loop bounds"); }
                clip.eventID = Hash("ha_play_" + clip.name);
                // A duplicate clip name makes Add throw.
                Clips.Add(clip.name, clip);
            }
            // Any bytes after the last clip fail the load.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Audio trailing bytes");
        }
        byte[] raw = File.ReadAllBytes(Path.Combine(DraratixContent.Root, "evsavel_original.bnk"));
        // Walks the bank as a chain of chunks, each a 4-byte tag and a 4-byte length followed by
        // that many bytes. Only the HIRC chunk is inspected.
        for (int offset = 0; offset + 8 <= raw.Length;)
        {
            int length = BitConverter.ToInt32(raw, offset + 4);
            if (Encoding.ASCII.GetString(raw, offset, 4) == "HIRC")
            {
                int count = BitConverter.ToInt32(raw, offset + 8);
                int cursor = offset + 12;
                // Each HIRC entry is a type byte, a 4-byte size and a body. Entries of type 2 have
                // a float overwritten in place, at an offset that depends on AudioInputMode.
                for (int i = 0; i < count; i++)
                {
                    int size = BitConverter.ToInt32(raw, cursor + 1);
                    if (raw[cursor] == 2)
                    {
                        int body = cursor + 5;
                        AudioInputMode = BitConverter.ToUInt32(raw, body + 4) == 13107202u;
                        int gain = AudioInputMode ? 39 : 31;
                        // The two bytes at the gain offset must read 2 and 0 before the following
                        // float is replaced, so an unexpected layout fails instead of overwriting
                        // other fields.
                        if (raw[body + gain] != 2 || raw[body + gain + 1] != 0) throw new InvalidDataException("Owned Wwise sound gain layout");
                        // Stores Volume in decibels: 0.65 gives 20*log10(0.65) ≈ -3.74 dB. A
                        // Volume of 0 is clamped to 0.00001, which gives -100 dB instead of
                        // negative infinity.
                        Array.Copy(BitConverter.GetBytes(20f * Mathf.Log10(Mathf.Max(0.00001f, DraratixOriginalAudio.Volume))), 0, raw, body + gain + 3, 4);
                    }
                    cursor += 5 + size;
                }
            }
            offset += 8 + length;
        }
        // Over-allocates by 15 bytes so the copy can start on a 16-byte boundary. For example, a
        // block at 0x1003 rounds to (0x1003+15)&~15 = 0x1010, which is still inside the block.
        IntPtr allocation = Marshal.AllocHGlobal(raw.Length + 15);
        try
        {
            IntPtr pointer = new IntPtr((allocation.ToInt64() + 15L) & ~15L);
            Marshal.Copy(raw, 0, pointer, raw.Length);
            // LoadBankMemoryCopy keeps its own copy of the bytes, so the unmanaged block is freed
            // in finally whether or not the load succeeds.
            AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(pointer, (uint)raw.Length, out BankID);
            if (result != AKRESULT.AK_Success) throw new InvalidDataException("Owned original Wwise bank: " + result);
            BankLoaded = true;
        }
        finally { Marshal.FreeHGlobal(allocation); }
    }

    /// <summary>
    /// Clears the loaded state so that Load can run again.
    /// </summary>
    public static void Dispose()
    {
        if (!DraratixRuntimeFiles.NativeAudioAvailable)
        {
            // Never call even UnloadBank without a live Wwise engine.
            BankLoaded = false;
            Clips.Clear();
            return;
        }
        RestoreMonitor();
        if (BankLoaded) { AkSoundEngine.UnloadBank(BankID, IntPtr.Zero); BankLoaded = false; }
        Clips.Clear();
    }
}

/// <summary>
/// Per-body sound player. It holds the playing IDs of the looping sounds, counters that report
/// playback activity, and the emitter object that sounds are posted on.
/// </summary>
public sealed class DraratixOriginalAudio : MonoBehaviour
{
    public int NativeEnds;
    public int PositionUpdates;
    public float NativeDuration;
    public Vector3 LastEmitterPosition;
    public int MainStarts;
    public int ChestStarts;
    public int MoonStarts;
    public int HatchStarts;
    public bool Ready;
    /// <summary>
    /// Playing IDs of one-shot hatch sounds, pruned in LateUpdate once the engine no longer reports
    /// a play position for them.
    /// </summary>
    private readonly List<uint> shots = new();
    private DraratixPilot pilot;
    private GameObject emitter;
    /// <summary>
    /// mainUntil and chestUntil are Time.time deadlines after which those loops stop. hatchAt is
    /// the earliest time another hatch sound may start.
    /// </summary>
    private float mainUntil, chestUntil, hatchAt;
    private bool hatchOpen;
    /// <summary>
    /// Playing IDs, where 0 means not playing. Play also returns 0 when it posted nothing.
    /// </summary>
    private uint main, chest, moon, trigger;
    private static readonly string[] PodBones =
        { "ATH_SHOT_ASL01", "ATH_SHOT_ASR01", "ATH_SHOT_KAL01", "ATH_SHOT_KAR01" };
    /// <summary>
    /// Linear gain shared by every instance. Load writes it into the bank as decibels, and a value
    /// of 0 or below makes Play post nothing.
    /// </summary>
    public static float Volume = 0.65f;
    public long InputSamples, InputNonzero;
    public int InputFormatCalls;
    private bool liveProbing;
    public string LastQueryResult = "not queried";

    /// <summary>
    /// Streams one clip through audio input. Each post gets a fresh instance, so every playback has
    /// its own cursor.
    /// </summary>
    private sealed class InputPlayback
    {
        public DraratixAudioAssets.Clip clip;
        public DraratixOriginalAudio owner;
        private int cursor;
        private bool ended;

        /// <summary>
        /// Fills one channel's block per call, and the cursor advances only after the last channel
        /// is filled, so every channel reads the same frames. For stereo at cursor 100 with 256
        /// samples, channels 0 and 1 both read frames 100..355, and then the cursor becomes 356.
        /// After a call that ran past the end, later calls return false.
        /// </summary>
        public bool Samples(uint id, uint channel, float[] samples)
        {
            if (ended) return false;
            bool nonzero = false;
            bool pastEnd = false;
            int frame = cursor;
            for (int i = 0; i < samples.Length; i++)
            {
                // Looping clips wrap from end back to start, so they never reach the past-end
                // branch.
                if (clip.start >= 0 && frame >= clip.end) frame = clip.start;
                if (frame < clip.frames)
                {
                    // Samples are interleaved, so frame f of channel c sits at index f*channels +
                    // c.
                    float sample = clip.pcm[frame++ * clip.channels + (int)channel];
                    samples[i] = sample;
                    nonzero |= sample != 0f;
                }
                else
                {
                    // The object must stay alive while AK schedules its stop action.
                    samples[i] = 0f;
                    pastEnd = true;
                }
            }
            if (channel + 1 >= (uint)clip.channels)
            {
                cursor = frame;
                ended |= pastEnd;
            }
            // Totals cover all channels and calls. InputNonzero counts blocks that held any
            // nonzero sample.
            System.Threading.Interlocked.Add(ref owner.InputSamples, samples.Length);
            if (nonzero) System.Threading.Interlocked.Add(ref owner.InputNonzero, 1);
            return true;
        }

        public void Format(uint id, AkAudioFormat format)
        {
            format.uSampleRate = (uint)clip.rate;
            // Uses channel mask 3 (front left and right) for stereo and 4 (front center) for mono.
            format.channelConfig = AkChannelConfig.Standard(clip.channels == 2 ? 3u : 4u);
            System.Threading.Interlocked.Increment(ref owner.InputFormatCalls);
        }
    }

    /// <summary>
    /// Loads the shared assets before creating the emitter. If registration fails it throws and
    /// Ready stays false, so Shot and LateUpdate do nothing.
    /// </summary>
    private void Start()
    {
        pilot = GetComponent<DraratixPilot>();
        DraratixAudioAssets.Load();
        emitter = new GameObject("DraratixOriginalAudioEmitter");
        emitter.transform.SetParent(transform, false);
        AKRESULT registered = AkSoundEngine.RegisterGameObj(emitter, emitter.name);
        if (registered != AKRESULT.AK_Success) throw new InvalidDataException("Owned audio emitter: " + registered);
        AkSoundEngine.SetObjectPosition(emitter, emitter.transform);
        Ready = true;
    }

    /// <summary>
    /// The cookie is the instance passed by Play or ControlStart. The callback counts event ends
    /// and records the last reported duration.
    /// </summary>
    private static void PlaybackCallback(object cookie, AkCallbackType type, AkCallbackInfo info)
    {
        var audio = cookie as DraratixOriginalAudio;
        if (audio == null) return;
        if (type == AkCallbackType.AK_EndOfEvent) audio.NativeEnds++;
        if (type == AkCallbackType.AK_Duration) audio.NativeDuration = ((AkDurationCallbackInfo)info).fDuration;
    }

    /// <summary>
    /// Looks up the clip by prefix plus name, which throws if Load did not add it. Bank mode posts
    /// the hashed event with play-position, duration and end callbacks, while input mode streams
    /// the clip's PCM instead.
    /// </summary>
    private uint Play(string name)
    {
        if (Volume <= 0f) return 0;
        DraratixAudioAssets.Clip clip = DraratixAudioAssets.Clips["SE_CHR_GUNW_02HARM_" + name];
        if (!DraratixAudioAssets.AudioInputMode)
        {
            return AkSoundEngine.PostEvent(clip.eventID, emitter,
                (uint)(AkCallbackType.AK_EnableGetSourcePlayPosition | AkCallbackType.AK_Duration | AkCallbackType.AK_EndOfEvent),
                PlaybackCallback, this);
        }
        var playback = new InputPlayback { clip = clip, owner = this };
        return AkAudioInputManager.PostAudioInputEvent(clip.eventID, emitter, playback.Samples, playback.Format);
    }

    /// <summary>
    /// Uses a 35 ms fade when fading and none otherwise. The ID is zeroed either way, so a later
    /// Play can restart the sound.
    /// </summary>
    private void Stop(ref uint playing, bool fade)
    {
        if (playing != 0) AkSoundEngine.StopPlayingID(playing, fade ? 35 : 0);
        playing = 0;
    }

    /// <summary>
    /// Each shot pushes a 0.13 s deadline forward, so continuous fire keeps a single loop running,
    /// and LateUpdate stops it once shots lapse. Bones starting with Gatling_ drive the main and
    /// trigger loops, and every other bone drives the chest loop.
    /// </summary>
    public void Shot(string action, string bone, Vector3 position)
    {
        if (!Ready || !isActiveAndEnabled || liveProbing) return;
        if (bone.StartsWith("Gatling_", StringComparison.Ordinal))
        {
            mainUntil = Time.time + 0.13f;
            if (main == 0) { main = Play("GATLING_SHOT_LOOP"); trigger = Play("GATLING_TRIGGER_LOOP"); MainStarts++; }
        }
        else
        {
            chestUntil = Time.time + 0.13f;
            if (chest == 0) { chest = Play("MUNE_GATLING_SHOT_LOOP"); ChestStarts++; }
        }
    }

    /// <summary>
    /// Pause and loss of control silence everything first. Then lapsed loops are stopped, the moon
    /// loop follows the special move, and a hatch sound fires when a cover opens.
    /// </summary>
    private void LateUpdate()
    {
        if (!Ready)
            return;
        if (Time.timeScale <= 0f)
        {
            Silence();
            return;
        }
        if (emitter != null && AkSoundEngine.SetObjectPosition(emitter, emitter.transform) == AKRESULT.AK_Success)
        {
            PositionUpdates++;
            LastEmitterPosition = emitter.transform.position;
        }
        // Sound plays only for a live body that this client has authority over.
        if (pilot == null || pilot.Body == null || !pilot.Body.hasEffectiveAuthority ||
            pilot.Body.healthComponent == null || !pilot.Body.healthComponent.alive)
        {
            Silence();
            return;
        }
        if (Time.time > mainUntil) { Stop(ref main, true); Stop(ref trigger, true); }
        if (Time.time > chestUntil) Stop(ref chest, true);
        if (pilot.SpecialMoveName == "Moon")
        {
            if (moon == 0) { moon = Play("MOONSALTO_LOOP"); MoonStarts++; }
        }
        else Stop(ref moon, true);

        // A hatch counts as open when any pod bone's cover is open by more than 2 degrees.
        bool opened = false;
        const float audibleDegrees = 2f;
        if (pilot.Visual != null && pilot.Visual.PilotReady)
        {
            float degrees;
            foreach (string bone in PodBones)
                if (pilot.Visual.MissileCoverAngle(bone, out degrees) && degrees > audibleDegrees) { opened = true; break; }
        }
        // Fires only on a change from closed to open, and at most once per 0.15 s.
        if (opened && !hatchOpen && Time.time >= hatchAt)
        {
            uint id = Play("HATCH_OPEN");
            if (id != 0) shots.Add(id);
            HatchStarts++;
            hatchAt = Time.time + 0.15f;
        }
        hatchOpen = opened;
        // Walks backward so that RemoveAt does not skip any entries.
        for (int i = shots.Count - 1; i >= 0; i--)
            if (AkSoundEngine.GetSourcePlayPosition(shots[i], out _, true) != AKRESULT.AK_Success) shots.RemoveAt(i);
    }

    public uint ControlStart()
    {
        return AkSoundEngine.PostEvent("Play_UI_podDescentLoop", emitter,
            (uint)(AkCallbackType.AK_EnableGetSourcePlayPosition | AkCallbackType.AK_Duration | AkCallbackType.AK_EndOfEvent),
            PlaybackCallback, this);
    }

    /// <summary>
    /// Play position of the main loop, or -1 when nothing is playing or the query fails.
    /// LastQueryResult keeps the reason.
    /// </summary>
    public int MainPosition
    {
        get
        {
            if (main == 0)
            {
                LastQueryResult = "no active main ID";
                return -1;
            }
            AKRESULT result = AkSoundEngine.GetSourcePlayPosition(main, out int position, true);
            LastQueryResult = result.ToString();
            return result == AKRESULT.AK_Success ? position : -1;
        }
    }
    public bool MainActive => Ready && main != 0;
    /// <summary>
    /// True only once every loop has stopped and all hatch IDs have been pruned.
    /// </summary>
    public bool Silent => main == 0 && chest == 0 && moon == 0 && trigger == 0 && shots.Count == 0;
    /// <summary>
    /// Compares the loaded loop points of both gatling clips against fixed frame values.
    /// </summary>
    public bool SourceLoopLengths
    {
        get
        {
            DraratixAudioAssets.Clip main = DraratixAudioAssets.Clips["SE_CHR_GUNW_02HARM_GATLING_SHOT_LOOP"];
            DraratixAudioAssets.Clip chest = DraratixAudioAssets.Clips["SE_CHR_GUNW_02HARM_MUNE_GATLING_SHOT_LOOP"];
            return Ready && main.start == 17007 && main.end == 50464 && chest.start == 32230 && chest.end == 96755;
        }
    }

    /// <summary>
    /// Stops everything at once without fade and resets the deadlines and hatch state. It is
    /// skipped when the native engine is absent.
    /// </summary>
    private void Silence()
    {
        if (!Ready || !DraratixRuntimeFiles.NativeAudioAvailable) return;
        Stop(ref main, false); Stop(ref trigger, false); Stop(ref chest, false); Stop(ref moon, false);
        foreach (uint id in shots) AkSoundEngine.StopPlayingID(id, 0);
        shots.Clear(); hatchOpen = false; mainUntil = chestUntil = 0f;
    }

    /// <summary>
    /// When debugging is allowed, polls twice a second of real time for a flag file. The file is
    /// deleted before the probe starts, so one flag starts one probe.
    /// </summary>
    private void Update()
    {
        if (!DraratixAudioAssets.DebugAllowed || liveProbing || Time.realtimeSinceStartup < nextProbeCheck) return;
        nextProbeCheck = Time.realtimeSinceStartup + 0.5f;
        string flag = Path.Combine(DraratixContent.Root, "reload_owned_audio_probe.flag");
        if (!File.Exists(flag)) return;
        File.Delete(flag);
        StartCoroutine(LiveProbe());
    }

    private float nextProbeCheck;

    [Serializable]
    public class LiveResult
    {
        public bool inputMode, bankLoaded;
        public uint postedID;
        public long inputSamples;
        public int formatCalls, maxPosition;
        public float nativeDuration;
        public string query, failure;
    }

    // Replace this mod's disposable audio bank while the native engine remains up.
    private System.Collections.IEnumerator LiveProbe()
    {
        // Blocks Shot and further polls until the finally block runs.
        liveProbing = true;
        var result = new LiveResult();
        // LateUpdate silences all sound whenever time scale is zero or below, so an open pause
        // screen is closed for the probe and reopened afterwards.
        bool paused = RoR2.PauseManager.PauseScreenIsOpen();
        if (paused) RoR2.PauseManager.TogglePauseScreen();
        Silence();
        // Dispose clears BankLoaded, which Load needs in order to reload the bank.
        DraratixAudioAssets.Dispose();
        Ready = false;
        try
        {
            DraratixAudioAssets.Load();
            Ready = true;
            result.inputMode = DraratixAudioAssets.AudioInputMode; result.bankLoaded = DraratixAudioAssets.BankLoaded;
            InputSamples = InputFormatCalls = 0;
            main = Play("GATLING_SHOT_LOOP");
            result.postedID = main;
            // The 5 s deadline keeps LateUpdate from stopping the main loop during the 1.5 s
            // sampling window.
            mainUntil = Time.time + 5f;
            float end = Time.realtimeSinceStartup + 1.5f;
            // Samples once per frame against real time, so the window holds regardless of time
            // scale.
            while (Time.realtimeSinceStartup < end) { result.maxPosition = Math.Max(result.maxPosition, MainPosition); yield return null; }
            result.inputSamples = System.Threading.Interlocked.Read(ref InputSamples);
            result.formatCalls = InputFormatCalls;
            result.nativeDuration = NativeDuration;
            result.query = LastQueryResult;
        }
        finally
        {
            // Runs even if Load throws, so the probe always restores the pause state, clears
            // liveProbing and writes a result.
            Silence();
            if (paused && !RoR2.PauseManager.PauseScreenIsOpen()) RoR2.PauseManager.TogglePauseScreen();
            liveProbing = false;
            File.WriteAllText(Path.Combine(DraratixContent.Root, "playable_evidence/live_audio_probe.json"), JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] LIVE_AUDIO_PROBE " + JsonUtility.ToJson(result));
        }
    }

    private void OnDisable() => Silence();
    private void OnDestroy()
    {
        Silence();
        if (emitter != null)
        {
            if (DraratixRuntimeFiles.NativeAudioAvailable) AkSoundEngine.UnregisterGameObj(emitter);
            Destroy(emitter);
        }
    }
}
