// Stand-in for the host's sound engine (Wwise integration, global Ak* types): calls succeed, return playing ids and are
// remembered; callbacks are kept and raised on stop; nothing sounds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2,
    AK_IDNotFound = 15, AK_InvalidParameter = 31, AK_BankAlreadyLoaded = 54
}

[Flags]
public enum AkCallbackType : uint
{
    AK_EndOfEvent = 0x1, AK_Duration = 0x8,
    AK_EnableGetSourcePlayPosition = 0x100000
}

public enum AkMonitorErrorLevel
{
    ErrorLevel_All = 3
}

public enum AkMonitorErrorCode
{
    ErrorCode_NoError = 0
}

public class AkCallbackInfo
{
}

public class AkEventCallbackInfo : AkCallbackInfo
{
}

public class AkDurationCallbackInfo : AkEventCallbackInfo
{
    public float fDuration;
}

public class AkChannelConfig
{
    /// <summary>
    /// The channel mask is ignored and an empty config is returned, unlike Wwise, where Standard
    /// builds the config from the mask.
    /// </summary>
    public static AkChannelConfig Standard(uint in_uChannelMask)
    {
        return new AkChannelConfig();
    }
}

public class AkAudioFormat
{
    public uint uSampleRate = 48000;
    public AkChannelConfig channelConfig = AkChannelConfig.Standard(3u);
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
    public delegate void MonitoringCallback(AkMonitorErrorCode in_errorCode, AkMonitorErrorLevel in_errorLevel, uint in_playingID, ulong in_gameObjID, string in_msg);

    static MonitoringCallback m_MonitoringCB;

    /// <summary>
    /// Only stores the callback: the level is ignored and nothing here ever calls it. Wwise reports
    /// monitoring messages at or above the level through this callback.
    /// </summary>
    public static void SetMonitoringCallback(AkMonitorErrorLevel in_Level, MonitoringCallback in_CB)
    {
        m_MonitoringCB = in_CB;
    }
}

public static class AkAudioInputManager
{
    public delegate bool AudioSamplesDelegate(uint playingID, uint channelIndex, float[] samples);
    public delegate void AudioFormatDelegate(uint playingID, AkAudioFormat format);

    static readonly Dictionary<uint, (AudioSamplesDelegate samples, AudioFormatDelegate format)> inputs =
        new Dictionary<uint, (AudioSamplesDelegate, AudioFormatDelegate)>();

    // Posts the event and asks for the input format at once, as the engine does when the source starts.
    public static uint PostAudioInputEvent(uint akEventID, GameObject gameObject, AudioSamplesDelegate sampleDelegate, AudioFormatDelegate formatDelegate)
    {
        uint id = AkSoundEngine.PostEvent(akEventID, gameObject);
        if (id == 0) return 0;
        inputs[id] = (sampleDelegate, formatDelegate);
        formatDelegate?.Invoke(id, new AkAudioFormat());
        return id;
    }

    internal static void Forget(uint playingID) => inputs.Remove(playingID);
}

public static class AkSoundEngine
{
    public sealed class Posted
    {
        internal uint playingID;
        internal uint flags;
        internal AkCallbackManager.EventCallback callback;
        internal object cookie;
        internal float startTime;
    }

    static uint nextPlayingID = 1;
    static readonly Dictionary<uint, Posted> playing = new Dictionary<uint, Posted>();
    static readonly Dictionary<uint, byte[]> banks = new Dictionary<uint, byte[]>();
    static readonly Dictionary<GameObject, string> gameObjects = new Dictionary<GameObject, string>();
    static string capturePath;
    static float captureStart;

    // Host side: engine state and what was posted.
    internal static bool Initialized = true;
    public static readonly List<Posted> History = new List<Posted>();

    public static bool IsInitialized() => Initialized;

    // FNV-1 32-bit hash of the lower-cased name, as event and bank names map to ids.
    internal static uint GetIDFromString(string in_pszString)
    {
        uint h = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes((in_pszString ?? "").ToLowerInvariant())) h = (h * 16777619u) ^ b;
        return h;
    }

    // The bank id is read from the bank header chunk ("BKHD", size, version, id).
    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        out_bankID = 0;
        if (in_pInMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize < 16) return AKRESULT.AK_InvalidParameter;
        var copy = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, copy, 0, copy.Length);
        if (copy[0] != 'B' || copy[1] != 'K' || copy[2] != 'H' || copy[3] != 'D') return AKRESULT.AK_Fail;
        out_bankID = BitConverter.ToUInt32(copy, 12);
        if (banks.ContainsKey(out_bankID)) return AKRESULT.AK_BankAlreadyLoaded;
        banks[out_bankID] = copy;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr) =>
        banks.Remove(in_bankID) ? AKRESULT.AK_Success : AKRESULT.AK_IDNotFound;

    public static AKRESULT RegisterGameObj(GameObject gameObject, string name)
    {
        if (gameObject == null) return AKRESULT.AK_InvalidParameter;
        gameObjects[gameObject] = name;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterGameObj(GameObject gameObject) =>
        gameObject != null && gameObjects.Remove(gameObject) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;

    /// <summary>
    /// Checks for null but stores no position, unlike Wwise, which places the emitter at the
    /// transform.
    /// </summary>
    public static AKRESULT SetObjectPosition(GameObject gameObject, Transform transform) =>
        gameObject == null || transform == null ? AKRESULT.AK_InvalidParameter : AKRESULT.AK_Success;

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) => PostEvent(in_eventID, in_gameObjectID, 0, null, null);

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        return PostEvent(GetIDFromString(in_pszEventName), in_gameObjectID, in_uFlags, in_pfnCallback, in_pCookie);
    }

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        if (!Initialized || in_gameObjectID == null) return 0;
        var posted = new Posted
        {
            playingID = nextPlayingID++, flags = in_uFlags,
            callback = in_pfnCallback, cookie = in_pCookie, startTime = Time.realtimeSinceStartup
        };
        if (nextPlayingID == 0) nextPlayingID = 1;
        playing[posted.playingID] = posted;
        History.Add(posted);
        return posted.playingID;
    }

    // Position in milliseconds since the event was posted, while it plays.
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate = true)
    {
        out_puPosition = 0;
        if (!playing.TryGetValue(in_PlayingID, out Posted p)) return AKRESULT.AK_Fail;
        // Reports wall-clock milliseconds since the post for any playing event, whether or not it
        // was posted with AK_EnableGetSourcePlayPosition. Wwise returns the source's real play
        // position and requires that flag.
        out_puPosition = (int)Math.Max(0, Math.Round((Time.realtimeSinceStartup - p.startTime) * 1000.0));
        return AKRESULT.AK_Success;
    }

    public static void StopPlayingID(uint in_playingID) => StopPlayingID(in_playingID, 0);
    /// <summary>
    /// The transition duration is ignored and the event ends at once, where Wwise can fade it out
    /// over that time.
    /// </summary>
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => EndEvent(in_playingID);

    // What a stop does: ends a playing event, raising its end-of-event callback when asked for.
    internal static void EndEvent(uint playingID)
    {
        if (!playing.TryGetValue(playingID, out Posted p)) return;
        playing.Remove(playingID);
        AkAudioInputManager.Forget(playingID);
        if (p.callback != null && (p.flags & (uint)AkCallbackType.AK_EndOfEvent) != 0)
            p.callback(p.cookie, AkCallbackType.AK_EndOfEvent, new AkEventCallbackInfo());
    }

    public static AKRESULT StartOutputCapture(string in_CaptureFileName)
    {
        if (!Initialized || string.IsNullOrEmpty(in_CaptureFileName)) return AKRESULT.AK_Fail;
        capturePath = in_CaptureFileName;
        captureStart = Time.realtimeSinceStartup;
        return AKRESULT.AK_Success;
    }

    // Writes the capture as a silent 48 kHz stereo 16-bit wav file of the captured length.
    public static AKRESULT StopOutputCapture()
    {
        if (capturePath == null) return AKRESULT.AK_Fail;
        string path = capturePath;
        capturePath = null;
        try
        {
            int frames = (int)Math.Max(0, (Time.realtimeSinceStartup - captureStart) * 48000f);
            int data = frames * 4;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' }); w.Write(36 + data);
                w.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(48000); w.Write(48000 * 4); w.Write((short)4); w.Write((short)16);
                w.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' }); w.Write(data);
                w.Write(new byte[data]);
            }
            return AKRESULT.AK_Success;
        }
        catch (Exception)
        {
            return AKRESULT.AK_Fail;
        }
    }
}

namespace AK.Wwise
{
    internal static class NamespaceMarker { }
}
