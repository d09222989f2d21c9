// Stand-in for the host game (RoR2): local users, network users, run and pregame, console, camera rig, HUD and mods.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using RoR2.CameraModes;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(users);

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        /// <summary>Signs a local user in (the host part calls this); returns the user.</summary>
        public static LocalUser AddUser(LocalUser user)
        {
            if (user == null || users.Contains(user)) return user;
            user.id = users.Count;
            users.Add(user);
            return user;
        }
    }

    public class LocalUser
    {
        public int id;
        public Rewired.Player inputPlayer;
        public CameraRigController cameraRigController;
        public NetworkUser currentNetworkUser;
        public bool isUIFocused;
        CharacterBody _cachedBody;
        public CharacterBody cachedBody
        {
            get
            {
                if (_cachedBody != null) return _cachedBody;
                var master = currentNetworkUser != null ? currentNetworkUser.master : null;
                return master != null ? master.GetBody() : null;
            }
            set { _cachedBody = value; }
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public LocalUser localUser;
        public CharacterMaster master;
        public NetworkConnection connectionToClient;
        SurvivorDef survivorPreference;

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        /// <summary>
        /// This stub stores the choice locally at once. The game's method sends the preference to
        /// the server through a network command instead of setting the field on the client.
        /// </summary>
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            survivorPreference = survivorDef;
        }

        void OnEnable()
        {
            if (!instances.Contains(this)) instances.Add(this);
        }

        void OnDisable()
        {
            instances.Remove(this);
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public bool isGameOverServer;
        public float fixedTime;

        void Awake()
        {
            instance = this;
        }

        void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        internal void BeginGameOver()
        {
            isGameOverServer = true;
        }

        /// <summary>Gives the user a player master for its preferred survivor and spawns the body (the host part calls this).</summary>
        public CharacterBody SpawnPlayerBody(NetworkUser user, Vector3 footPosition, Quaternion rotation)
        {
            var survivor = user != null ? user.GetSurvivorPreference() : null;
            if (survivor == null || survivor.bodyPrefab == null) return null;
            if (user.master == null)
            {
                var masterObject = new GameObject("PlayerMaster");
                masterObject.AddComponent<Inventory>();
                user.master = masterObject.AddComponent<CharacterMaster>();
                masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                user.master.preventGameOver = false;
            }
            user.master.bodyPrefab = survivor.bodyPrefab;
            user.master.teamIndex = TeamIndex.Player;
            var body = user.master.Respawn(footPosition, rotation);
            if (body != null && user.localUser != null)
            {
                user.localUser.cachedBody = body;
                if (user.localUser.cameraRigController != null) user.localUser.cameraRigController.targetBody = body;
            }
            return body;
        }
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        /// <summary>Every submitted command line, oldest first.</summary>
        public static readonly List<string> submittedCommands = new List<string>();

        /// <summary>Raised for each submitted command line with its sender (which may be null).</summary>
        public static event Action<NetworkUser, string> onCommandSubmitted;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// In this stub a line is only recorded and announced, never parsed or run, and
        /// recordSubmit is ignored. The game's console executes the command and, when recordSubmit
        /// is set, adds the line to its history.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (cmd == null) return;
            submittedCommands.Add(cmd);
            onCommandSubmitted?.Invoke(sender, cmd);
        }
    }

    public static class PauseManager
    {
        static bool open;
        static float savedTimeScale = 1f;

        public static bool PauseScreenIsOpen() => open;

        /// <summary>
        /// This stub opens no pause screen and only flips the flag and the time scale directly. The
        /// game's PauseManager instantiates a pause menu when toggled open and removes it when
        /// toggled closed.
        /// </summary>
        public static void TogglePauseScreen()
        {
            open = !open;
            if (open)
            {
                savedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            else
            {
                Time.timeScale = savedTimeScale > 0f ? savedTimeScale : 1f;
            }
        }
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public struct PitchYawPair
    {
        public float pitch;
        public float yaw;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public HUD hud;
        public LocalUser localUserViewer;
        public GameObject target;
        public bool isCutscene;
        public CameraModeBase cameraMode = new CameraModePlayerBasic();
        public CameraState currentCameraState;
        internal float baseFov = 60f;
        ICameraStateProvider overrideCam;
        float overrideLerpDuration;
        readonly Dictionary<CameraModeBase, object> modeData = new Dictionary<CameraModeBase, object>();

        public CharacterBody targetBody
        {
            get { return target != null ? target.GetComponent<CharacterBody>() : null; }
            set { target = value != null ? value.gameObject : null; }
        }

        internal CameraTargetParams targetParams => target != null ? target.GetComponent<CameraTargetParams>() : null;
        public bool hasOverride => overrideCam != null && !(overrideCam is UnityEngine.Object o && o == null);

        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) => hasOverride && ReferenceEquals(overrideCam, cameraStateProvider);

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
            overrideLerpDuration = lerpDuration;
        }

        void Awake()
        {
            currentCameraState = new CameraState { position = transform.position, rotation = transform.rotation, fov = baseFov };
        }

        internal object GetModeData(CameraModeBase mode)
        {
            if (mode == null) return null;
            if (!modeData.TryGetValue(mode, out object data))
            {
                data = mode.CreateInstanceData(this);
                modeData[mode] = data;
            }
            return data;
        }

        void LateUpdate()
        {
            var state = currentCameraState;
            // An override takes over in full on the very frame it is set, because
            // overrideLerpDuration is stored but never used. The game's rig instead blends from
            // the previous view to the override over that many seconds.
            if (hasOverride) overrideCam.GetCameraState(this, ref state);
            else if (cameraMode != null) cameraMode.UpdateCamera(this, ref state);
            if (state.fov <= 0f) state.fov = baseFov;
            currentCameraState = state;
            if (sceneCam != null)
            {
                sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
                sceneCam.fieldOfView = state.fov;
            }
        }
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;

        internal CharacterCameraParamsData currentCameraParamsData => cameraParams != null ? cameraParams.data : CharacterCameraParamsData.basic;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        internal BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        internal BlendableBool isFirstPerson;
        internal BlendableFloat overrideFirstPersonFadeDuration;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f,
            maxPitch = 70f,
            wallCushion = 0.1f,
            pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -5f),
            fov = 60f,
            isFirstPerson = false,
            overrideFirstPersonFadeDuration = 0f
        };

        public static void Blend(ref CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float alpha)
        {
            Blend(src.minPitch, ref dest.minPitch, alpha);
            Blend(src.maxPitch, ref dest.maxPitch, alpha);
            Blend(src.wallCushion, ref dest.wallCushion, alpha);
            Blend(src.pivotVerticalOffset, ref dest.pivotVerticalOffset, alpha);
            Blend(src.fov, ref dest.fov, alpha);
            Blend(src.overrideFirstPersonFadeDuration, ref dest.overrideFirstPersonFadeDuration, alpha);
            float t = Mathf.Clamp01(alpha * src.idealLocalCameraPos.alpha);
            dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, t);
            if (src.isFirstPerson.alpha * alpha >= 0.5f) dest.isFirstPerson.value = src.isFirstPerson.value;
        }

        static void Blend(BlendableFloat src, ref BlendableFloat dest, float alpha)
        {
            dest.value = Mathf.Lerp(dest.value, src.value, Mathf.Clamp01(alpha * src.alpha));
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public object DebugGetInstanceData(CameraRigController cameraRigController) => cameraRigController != null ? cameraRigController.GetModeData(this) : null;

        public abstract object CreateInstanceData(CameraRigController cameraRigController);
        public abstract void UpdateCamera(CameraRigController cameraRigController, ref CameraState cameraState);
    }

    internal class CameraModePlayerBasic : CameraModeBase
    {
        internal class InstanceData
        {
            public PitchYawPair pitchYaw;
        }

        public override object CreateInstanceData(CameraRigController cameraRigController) => new InstanceData();

        /// <summary>
        /// This stub reads no look input, so pitch and yaw stay wherever they were last set. The
        /// camera is also placed with no wall test, so wallCushion has no effect. The game's mode
        /// turns with the player's look input and pulls the camera in front of obstructing
        /// geometry.
        /// </summary>
        public override void UpdateCamera(CameraRigController rig, ref CameraState state)
        {
            var data = (InstanceData)DebugGetInstanceData(rig);
            var body = rig.targetBody;
            var ctp = rig.targetParams;
            var parameters = ctp != null ? ctp.currentCameraParamsData : CharacterCameraParamsData.basic;
            data.pitchYaw.pitch = Mathf.Clamp(data.pitchYaw.pitch, parameters.minPitch.value, parameters.maxPitch.value);
            var rotation = Quaternion.Euler(data.pitchYaw.pitch, data.pitchYaw.yaw, 0f);
            Vector3 pivot = ctp != null && ctp.cameraPivotTransform != null ? ctp.cameraPivotTransform.position : body != null ? body.transform.position + Vector3.up * parameters.pivotVerticalOffset.value : rig.transform.position;
            state.rotation = rotation;
            state.position = pivot + rotation * parameters.idealLocalCameraPos.value;
            state.fov = parameters.fov.value > 0f ? parameters.fov.value : rig.baseFov;
        }
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour
    {
        public static event Action onStartServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action onStopClientGlobal;

        /// <summary>Raise the network lifecycle events (the host part calls these).</summary>
        public static void RaiseStartServer() => onStartServerGlobal?.Invoke();
        public static void RaiseStartClient(NetworkClient client) => onStartClientGlobal?.Invoke(client);
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public HealthBar healthBar;
        public LevelText levelText;
        public ExpBar expBar;
        public SkillIcon[] skillIcons = Array.Empty<SkillIcon>();
        public SprintIcon sprintIcon;
        public EquipmentIcon[] equipmentIcons = Array.Empty<EquipmentIcon>();
        public ItemIcon keyItemIcon;
    }

    public class HealthBar : MonoBehaviour
    {
    }

    public class LevelText : MonoBehaviour
    {
    }

    public class ExpBar : MonoBehaviour
    {
    }

    public class SkillIcon : MonoBehaviour
    {
    }

    public class SprintIcon : MonoBehaviour { }

    public class ItemIcon : MonoBehaviour
    {
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public GameObject activationKeyDisplayObject;
    }

    public class ObjectivePanelController : MonoBehaviour { }

    public class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName = "";
        [SerializeField] Component guiLabel;
        [SerializeField] Component label;

        /// <summary>
        /// Refresh does nothing in this stub. The game's version rewrites the label with the key or
        /// glyph currently bound to actionName.
        /// </summary>
        public void Refresh()
        {
        }
    }
}

namespace RoR2.UI.SkinControllers
{
    internal static class NamespaceMarker { }
}

namespace RoR2.Modding
{
    public class Mod
    {
        public string identifier = "";

        public Mod() { }

        public Mod(string identifier)
        {
            this.identifier = identifier ?? "";
        }
    }
}

namespace RoR2.Audio
{
    internal static class NamespaceMarker { }
}

namespace RoR2.CharacterSpeech
{
    internal static class NamespaceMarker { }
}

namespace RoR2.Navigation
{
    internal static class NamespaceMarker { }
}

namespace RoR2.HudOverlay
{
    internal static class NamespaceMarker { }
}
