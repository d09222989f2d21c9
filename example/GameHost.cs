// The host's part and no more: what BepInEx and the game do around the plug-in, on the stand-ins of stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EvsaVel.Stage3Preview;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EvsaVel.Example
{
    public static class GameHost
    {
        /// <summary>
        /// Every Unity log message from StartPlugin on, stored as "type: text". Program's Finish
        /// filters it for the plug-in's lines.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Set by LayOutPlugin to root/BepInEx/plugins/EvsaVel. Program writes settings beside it.
        /// </summary>
        public static string PluginFolder;
        /// <summary>
        /// Set by StartPlugin, User by StartSession, and Body by each StartRun.
        /// </summary>
        public static BepInExEntry Plugin;
        public static LocalUser User;
        public static CharacterBody Body;

        /// <summary>Lays out BepInEx/plugins/EvsaVel under root with the built plug-in, an optional .cfg and flag files.</summary>
        public static void LayOutPlugin(string root, string config = null, params string[] flags)
        {
            PluginFolder = Path.Combine(root, "BepInEx", "plugins", "EvsaVel");
            Directory.CreateDirectory(PluginFolder);
            string dll = Path.Combine(PluginFolder, "EvsaVel.dll");
            // The assembly that holds BepInExEntry is copied in as EvsaVel.dll, overwriting any
            // earlier copy.
            File.Copy(typeof(BepInExEntry).Assembly.Location, dll, true);
            // The Runtime folder beside the host's own binaries is copied tree and all, unless the
            // self-contained flag is given.
            string runtime = Path.Combine(AppContext.BaseDirectory, "Runtime");
            // The self-contained install a user tries holds the DLL alone.
            if (Array.IndexOf(flags, "selfcontained_model_probe_once.flag") < 0)
            foreach (string file in Directory.GetFiles(runtime, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps subfolders, so Runtime/a/b.bin lands at EvsaVel/a/b.bin.
                string target = Path.Combine(PluginFolder, Path.GetRelativePath(runtime, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            // BaseUnityPlugin reads its location and config path from these statics. They are set
            // here, before StartPlugin adds the plug-in component.
            BaseUnityPlugin.HostLocation = dll;
            BaseUnityPlugin.HostConfigPath = Path.Combine(root, "BepInEx", "config", "local.evsavel.playablepreview.cfg");
            // With no config text, neither the .cfg file nor its folder is created.
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BaseUnityPlugin.HostConfigPath));
                File.WriteAllText(BaseUnityPlugin.HostConfigPath, config);
            }
            // Each flag becomes an empty file in the plug-in folder. A repeated flag just rewrites
            // the same file.
            foreach (string flag in flags) File.WriteAllText(Path.Combine(PluginFolder, flag), "");
            // Points at the game's data folder under root; that folder is not created.
            Application.dataPath = Path.Combine(root, "Risk of Rain 2_Data");
        }

        /// <summary>The stock assets the plug-in loads by address.</summary>
        public static void RegisterStockAssets()
        {
            // The storage object is inactive, so everything parented under it stays inactive in
            // the hierarchy while staying loadable by address.
            var storage = new GameObject("GameAssets");
            storage.SetActive(false);
            // Parents without keeping world position and returns the same object, so it can be
            // registered inline.
            GameObject Stored(GameObject go) { go.transform.SetParent(storage.transform, false); return go; }
            var body = HostPrefabs.CreateBodyPrefab("CommandoBody");
            var display = Stored(new GameObject("CommandoDisplay"));
            Addressables.Register("RoR2/Base/Commando/CommandoBody.prefab", body);
            Addressables.Register("RoR2/Base/Commando/CommandoDisplay.prefab", display);
            Addressables.Register("RoR2/Base/Commando/Commando.asset", HostPrefabs.CreateSurvivorDef("Commando", body, display));
            // The standard shader is registered by name and by address; Cloud Remap is registered
            // by name only.
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", Shader.Register("Hopoo Games/Deferred/Standard"));
            Shader.Register("Hopoo Games/FX/Cloud Remap");
            Addressables.Register("RoR2/Base/Commando/TracerCommandoDefault.prefab", HostPrefabs.CreateTracerPrefab("TracerCommandoDefault"));
            Addressables.Register("RoR2/Base/Common/MissileProjectile.prefab", HostPrefabs.CreateMissilePrefab("MissileProjectile"));
            Addressables.Register("RoR2/Base/Characters/Scav/Skills/OmniExplosionVFXScavCannonImpactExplosion.prefab", Stored(new GameObject("OmniExplosionVFXScavCannonImpactExplosion")));
            var beetle = HostPrefabs.CreateBodyPrefab("BeetleBody", false);
            // Set on the body prefab before CreateMasterPrefab receives it.
            beetle.GetComponent<CharacterBody>().baseMaxHealth = 600f;
            Addressables.Register("RoR2/Base/Beetle/BeetleMaster.prefab", HostPrefabs.CreateMasterPrefab("BeetleMaster", beetle));
            Addressables.Register("RoR2/Base/Wisp/WispMaster.prefab", HostPrefabs.CreateMasterPrefab("WispMaster", HostPrefabs.CreateBodyPrefab("WispBody", false)));
        }

        /// <summary>The BepInEx start: the plug-in's object, then the game's content loading.</summary>
        public static void StartPlugin()
        {
            // Hooked before the component is added, so messages logged while it is being added are
            // captured too.
            Application.logMessageReceived += (text, trace, type) => Log.Add(type + ": " + text);
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugin = go.AddComponent<BepInExEntry>();
            // Content providers load only once the plug-in component exists. The single frame
            // after that lets per-frame work begin.
            ContentManager.LoadProviders();
            HostLoop.Frame();
        }

        /// <summary>The game's session: host and client in one process, a local user, the scene camera and ground.</summary>
        public static void StartSession()
        {
            // Both flags are on, so this process acts as host and client at once.
            NetworkServer.active = true;
            NetworkClient.active = true;
            var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            NetworkManager.singleton = manager;
            // The local client is created first, then the start-server and start-client events are
            // raised in that order.
            manager.client = ClientScene.ConnectLocalServer();
            NetworkManagerSystem.RaiseStartServer();
            NetworkManagerSystem.RaiseStartClient(manager.client);
            new GameObject("Console").AddComponent<RoR2.Console>();
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            // Put on the world layer and scaled 40 by 40 so the body has ground to land on.
            ground.layer = LayerIndex.world.intVal;
            ground.transform.localScale = new Vector3(40f, 1f, 40f);
            var rig = new GameObject("CameraRig");
            var camera = rig.AddComponent<Camera>();
            // The MainCamera tag is what lets Camera.main find it.
            camera.tag = "MainCamera";
            var cameraRig = rig.AddComponent<CameraRigController>();
            cameraRig.sceneCam = camera;
            User = LocalUserManager.AddUser(new LocalUser { inputPlayer = Rewired.ReInput.players.GetPlayer(0), cameraRigController = cameraRig });
            cameraRig.localUserViewer = User;
            // A command containing "host 0" enters pregame, and exactly "pregame_start_run" starts
            // the run. Both tests run on every command.
            RoR2.Console.onCommandSubmitted += (sender, command) =>
            {
                if (command.Contains("host 0")) EnterPregame();
                if (command == "pregame_start_run") StartRun();
            };
        }

        /// <summary>
        /// Builds the pregame controller and a NetworkUser bound to the local user and the local
        /// client's connection.
        /// </summary>
        static void EnterPregame()
        {
            new GameObject("PreGameController").AddComponent<PreGameController>();
            var networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            networkUser.localUser = User;
            networkUser.connectionToClient = NetworkManager.singleton.client.connection;
            User.currentNetworkUser = networkUser;
        }

        /// <summary>The survivor the player picks in the lobby: the one with the plug-in's body, from the catalog the content load filled.</summary>
        public static SurvivorDef Survivor => SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab != null && s.bodyPrefab.name == "EvsaVelPreviewBody");

        /// <summary>Starts a run and spawns the chosen survivor's body for the local user, as the game does.</summary>
        public static CharacterBody StartRun()
        {
            // If pregame was never entered, it is entered here. A survivor preference is set only
            // when none was chosen, and it can be null if the plug-in's body is missing.
            if (User.currentNetworkUser == null) EnterPregame();
            if (User.currentNetworkUser.GetSurvivorPreference() == null) User.currentNetworkUser.SetSurvivorPreferenceClient(Survivor);
            // The pregame controller is removed before the Run is created, and the body is spawned
            // at the origin.
            if (PreGameController.instance != null) UnityEngine.Object.Destroy(PreGameController.instance.gameObject);
            var run = new GameObject("Run").AddComponent<Run>();
            Body = run.SpawnPlayerBody(User.currentNetworkUser, Vector3.zero, Quaternion.identity);
            return Body;
        }

        public static void Frames(int count) => HostLoop.RunFrames(count);

        /// <summary>Holds a key for some frames, then releases it for one.</summary>
        public static void Press(KeyCode key, int frames = 1)
        {
            // The key is held for the given number of frames, then released for one more, so
            // Press(J, 60) advances 61 frames.
            Input.SetKey(key, true);
            HostLoop.RunFrames(frames);
            Input.SetKey(key, false);
            HostLoop.Frame();
        }
    }
}
