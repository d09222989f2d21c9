// The example host: runs the plug-in's BepInEx start (default) or its mod-loader start (stage3 <folder>) on the stand-ins.
using System;
using System.IO;
using System.Linq;
using EvsaVel.Example;
using EvsaVel.Stage3Preview;
using RoR2;
using RoR2.Modding;
using UnityEngine;
using Console = System.Console;

// Stage3 mode needs at least two arguments. The folder is made absolute, and its exit code returns
// before any other setup runs.
if (args.Length >= 2 && args[0] == "stage3") return Stage3(Path.GetFullPath(args[1]));

// Compared with qa_cleanup.json's write time, so only evidence written during this run ends the
// wait.
DateTime begun = DateTime.UtcNow;
// The GUID in "N" form gives a fresh install folder for each run.
string root = Path.Combine(Path.GetTempPath(), "evsavel-example-" + Guid.NewGuid().ToString("N"));
// With a flag file laid out, the plug-in starts the run itself.
string[] flags = args.Where(a => a.EndsWith(".flag")).ToArray();
// The config sets StepDoubleTapWindow to 0.2 under [Controls].
GameHost.LayOutPlugin(root, "[Controls]\nStepDoubleTapWindow = 0.2\n", flags);
// The portable install's user writes the default stage3-preview.json beside the data, as the stage3 mode does.
if (args.Contains("portable_model_probe_once.flag")) File.WriteAllText(Path.Combine(GameHost.PluginFolder, "stage3-preview.json"), DefaultSettings(GameHost.PluginFolder));
// Assets are registered before the plug-in starts, because its content load looks them up by
// address.
GameHost.RegisterStockAssets();
GameHost.StartPlugin();
Console.WriteLine("plug-in folder: " + GameHost.PluginFolder);
// A null content root is reported as a failed start-up.
Console.WriteLine("content root:   " + (DraratixContent.Root ?? "(start-up failed)"));
Console.WriteLine("restored from the DLL: " + DraratixEmbeddedResources.UsedEmbedded + " (" + DraratixEmbeddedResources.RepairedFiles + " files)");
var survivor = GameHost.Survivor;
Console.WriteLine("survivor registered: " + (survivor != null) + ", body index " + (int)BodyCatalog.FindBodyIndex("EvsaVelPreviewBody"));
// Without the survivor, no session starts and the exit code is 1.
if (survivor == null) return Finish(1);

GameHost.StartSession();
// The character-select lobby shows the survivor's display prefab.
var lobby = UnityEngine.Object.Instantiate(survivor.displayPrefab);
lobby.SetActive(true);
var lobbyModel = lobby.GetComponentInChildren<Preview>(true);
// The ??= repeats the lookup each frame until a Preview turns up. The wait ends when it is ready
// or failed, or after 600 frames, ten seconds at 60 per second.
HostLoop.RunUntil(() => (lobbyModel ??= lobby.GetComponentInChildren<Preview>(true)) != null && (lobbyModel.PilotReady || lobbyModel.LoadFailed), 600);
Console.WriteLine("lobby display model ready: " + (lobbyModel != null && lobbyModel.PilotReady));
// The lobby copy is destroyed, so only the body's model remains afterwards.
UnityEngine.Object.Destroy(lobby);
if (flags.Length > 0)
{
    Console.WriteLine("auto test: running the pregame and the QA branch");
    // With flags, the plug-in drives pregame itself. The host waits up to 12000 frames for the
    // command that makes StartSession's handler call StartRun.
    HostLoop.RunUntil(() => RoR2.Console.submittedCommands.Contains("pregame_start_run"), 60 * 200);
    Console.WriteLine("console commands: " + string.Join(" | ", RoR2.Console.submittedCommands));
}
else GameHost.StartRun();
// In both branches the body comes from GameHost.StartRun, called directly or from the console
// handler.
var body = LocalUserManager.GetFirstLocalUser().cachedBody;
var pilot = body.GetComponent<DraratixPilot>();
Console.WriteLine("body spawned: " + body.name + " with " + body.GetComponents<MonoBehaviour>().Length + " components");
HostLoop.RunUntil(() => pilot.Visual != null && (pilot.Visual.PilotReady || pilot.Visual.LoadFailed), 600);
Console.WriteLine("original model ready: " + (pilot.Visual != null && pilot.Visual.PilotReady));
// The QA tree ends when the plug-in writes this run's cleanup evidence; a wedged run stops after half an hour of game time.
if (flags.Length > 0) HostLoop.RunUntil(() => File.GetLastWriteTimeUtc(Path.Combine(EvsaVel.Stage3Preview.DraratixRuntimeFiles.EvidenceDirectory ?? root, "qa_cleanup.json")) >= begun, 60 * 60 * 30);
else
{
    // Reads the HUD afresh on each call; the label is left-aligned in 22 columns.
    void Report(string what)
    {
        var hud = pilot.ReadBattleHUD();
        Console.WriteLine($"{what,-22} shots {pilot.SourceShotsFired,3}  missiles {pilot.MissilesFired,2}  main {hud.main,3}  missile {hud.missile,2}  boost {hud.boost,5:F1}  awakening {hud.awakening,5:F1}  awakened {pilot.Awakened}  state {body.GetComponent<EntityStateMachine>().state?.GetType().Name}  at {body.footPosition}");
    }
    Report("ready");
    // The stage spawns an enemy ten metres ahead; the target lock picks it up.
    var beetle = Beetle(new Vector3(0f, 0f, 10f));
    // Thirty frames give the lock time to find the beetle.
    GameHost.Frames(30);
    Console.WriteLine("target lock: " + (pilot.TargetLock.Target != null ? pilot.TargetLock.Target.name : "none"));
    // Sound events counted before the weapon inputs, and again after them.
    int sounds = AkSoundEngine.History.Count;
    GameHost.Press(KeyCode.J, 60); Report("primary fire (J)");
    Console.WriteLine("enemy health after the primary fire: " + Health(beetle));
    GameHost.Press(KeyCode.U); GameHost.Frames(30); Report("missile (U)");
    GameHost.Press(KeyCode.U, 90); GameHost.Frames(60); Report("charged shot (hold U)");
    Console.WriteLine("enemy health after the missiles: " + Health(beetle));
    GameHost.Press(KeyCode.K); GameHost.Frames(60); Report("volley (K)");
    GameHost.Press(KeyCode.O); GameHost.Frames(60); Report("spin (O)");
    int weaponSounds = AkSoundEngine.History.Count;
    Input.SetKey(KeyCode.W, true); GameHost.Frames(30); Input.SetKey(KeyCode.W, false); GameHost.Frames(10); Report("walk (W)");
    GameHost.Press(KeyCode.Space, 20); Report("jump (Space)");
    GameHost.Frames(180); Report("landed");
    // One tap, three frames apart, then a 40-frame hold makes the boost double tap.
    GameHost.Press(KeyCode.L); GameHost.Frames(3); GameHost.Press(KeyCode.L, 40); Report($"boost dash (L L) x{pilot.BDStarts}");
    GameHost.Press(KeyCode.I); GameHost.Frames(60); Report("directional move (I)");
    // Three frames held, the release frame plus two more, then three held again make a double tap
    // three frames apart.
    GameHost.Press(KeyCode.D, 3); GameHost.Frames(2); GameHost.Press(KeyCode.D, 3); GameHost.Frames(60); Report("step (D D)");
    // An enemy close ahead for the melee, the assist and the I moves; the lock moves to it.
    var near = Beetle(body.footPosition + new Vector3(0f, 0f, 3f));
    GameHost.Frames(60);
    void Seen(string what)
    {
        Report(what);
        var assist = pilot.AssistActor;
        Console.WriteLine($"  enemy {Health(near)} at {near.footPosition}, assist {(assist == null ? "none" : (assist.Active ? "active" : "idle") + " at " + assist.transform.position)}, move {pilot.SpecialMoveName}, assist hits {(assist == null ? 0 : assist.Hits)}");
    }
    // Holds the direction while the key is pressed and released, then lets the direction go.
    void Keys(KeyCode direction, KeyCode key) { Input.SetKey(direction, true); GameHost.Press(key); Input.SetKey(direction, false); }
    Seen("enemy close ahead");
    Keys(KeyCode.W, KeyCode.U); GameHost.Frames(90); Seen("heel drop (W+U)");
    Keys(KeyCode.S, KeyCode.U); GameHost.Frames(90); Seen("back melee (S+U)");
    Keys(KeyCode.S, KeyCode.K); GameHost.Frames(60); Seen("assist (S+K)");
    Keys(KeyCode.W, KeyCode.I); GameHost.Frames(20); Seen("moon (W+I)");
    GameHost.Frames(100); Seen("moon landed");
    Keys(KeyCode.A, KeyCode.I); GameHost.Frames(40); Seen("side I (A+I)");
    GameHost.Press(KeyCode.I); GameHost.Frames(60); Seen("neutral I (I)");
    GameHost.Press(KeyCode.W, 3); GameHost.Frames(2); GameHost.Press(KeyCode.W, 3); GameHost.Frames(60); Seen("step (W W)");
    // Jumps for 10 frames, then keeps L held across both reports until it is released below.
    GameHost.Press(KeyCode.Space, 10); Input.SetKey(KeyCode.L, true); GameHost.Frames(30); Seen("thrust (hold L)");
    GameHost.Frames(30); Seen("thrust held");
    Input.SetKey(KeyCode.L, false); GameHost.Frames(180);
    // Damage taken fills the awakening gauge; the game's healing tops the body up between the hits.
    for (int i = 0; i < 2; i++)
    {
        body.healthComponent.TakeDamage(new DamageInfo { damage = 150f, position = body.corePosition, force = -body.transform.forward });
        GameHost.Frames(5);
        // A full heal between the hits keeps the body alive through both 150-point hits.
        body.healthComponent.HealFraction(1f, default);
        GameHost.Frames(5);
    }
    GameHost.Press(KeyCode.Q); GameHost.Frames(120); Report("awakening (Q)");
    GameHost.Press(KeyCode.Q); GameHost.Frames(120); Report("awakening attack (Q)");
    // Sixteen seconds of frames at 60 per second run before the effect counts are read.
    GameHost.Frames(60 * 16);
    Console.WriteLine($"effects: muzzle pulses {body.GetComponent<DraratixCombatEffects>().MuzzlePulses}; sound events posted {sounds} before the weapons, {weaponSounds} after");
    // The game polls its Rewired actions; for this body ` reads as "info" and Ctrl as the equipment, Space stays the jump.
    var player = GameHost.User.inputPlayer;
    // Jump is set on the Rewired player directly as well as through Space. The line below releases
    // everything after one frame.
    Input.SetKey(KeyCode.BackQuote, true); Input.SetKey(KeyCode.LeftControl, true); Input.SetKey(KeyCode.Space, true); player.SetButton("jump", true); GameHost.Frames(1);
    Console.WriteLine($"rewired: info {player.GetButton("info")}, equipment {player.GetButton(6)}, jump {player.GetButton("jump")}");
    Input.SetKey(KeyCode.BackQuote, false); Input.SetKey(KeyCode.LeftControl, false); Input.SetKey(KeyCode.Space, false); player.SetButton("jump", false); GameHost.Frames(1);
    // An enemy's shot from the front, then a killing blow, as the game's server deals them.
    int reactions = pilot.OriginalReactionEvents;
    // The hit lands one unit in front of the core, pushing against the body's facing.
    body.healthComponent.TakeDamage(new DamageInfo { damage = 30f, position = body.corePosition + body.transform.forward, force = -body.transform.forward });
    GameHost.Frames(30);
    Console.WriteLine($"hit reaction: events {reactions} before the hit, {pilot.OriginalReactionEvents} after, health {body.healthComponent.health:F0}");
    // Kills the body, then allows 60 frames for the death playback to be recorded.
    body.healthComponent.Suicide();
    GameHost.Frames(60);
    Console.WriteLine("death playback: " + (DraratixDeath.Last != null));
}
// Both branches end here with exit code 0.
return Finish(0);

// The stage's spawn of a monster beetle with its foot at the position.
static CharacterBody Beetle(Vector3 at) => new MasterSummon { masterPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab").Result, position = at, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster }.Perform().GetBody();

// Unity's null test is also true for a destroyed enemy, which reads as "destroyed".
static string Health(CharacterBody enemy) => enemy != null ? $"{enemy.healthComponent.health:F0} of {enemy.healthComponent.fullHealth:F0}" : "destroyed";

static int Finish(int code)
{
    // The loop is stopped and reset before printing, so nothing further runs. Up to 40 plug-in log
    // lines are printed, then the evidence files in sorted order.
    HostLoop.Quit();
    HostLoop.Reset();
    foreach (string line in GameHost.Log.Where(l => l.Contains("[EvsaVel")).Take(40)) Console.WriteLine("log " + line);
    string evidence = EvsaVel.Stage3Preview.DraratixRuntimeFiles.EvidenceDirectory;
    if (evidence != null && Directory.Exists(evidence))
        foreach (string file in Directory.GetFiles(evidence).OrderBy(f => f)) Console.WriteLine("evidence " + Path.GetFileName(file));
    return code;
}

// Backslashes become slashes, so a Windows path stays a valid JSON string.
static string DefaultSettings(string folder) =>
    "{\"dataPath\":\"stage3_preview.bin\",\"startupDelaySeconds\":0.5,\"imageSize\":64,\"outputDirectory\":\"" + Path.Combine(folder, "capture").Replace("\\", "/") + "\"}";

static int Stage3(string folder)
{
    Directory.CreateDirectory(folder);
    // Both starts run in one process: the BepInEx plug-in and its content load come first.
    GameHost.LayOutPlugin(Path.GetDirectoryName(Path.GetDirectoryName(folder)));
    GameHost.RegisterStockAssets();
    GameHost.StartPlugin();
    string settings = Path.Combine(folder, "stage3-preview.json");
    // An existing settings file is kept as it is. Only when it is missing are the data file and
    // the defaults written.
    if (!File.Exists(settings))
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Runtime", "stage3_preview.bin"), Path.Combine(folder, "stage3_preview.bin"), true);
        File.WriteAllText(settings, DefaultSettings(folder));
    }
    bool complete = false;
    // Every log line is echoed, and complete stays true once any line contains "_COMPLETE".
    Application.logMessageReceived += (text, trace, type) => { Console.WriteLine(type + ": " + text); complete |= text.Contains("_COMPLETE"); };
    // The Mod is named after the folder's last path segment.
    Entry.PreLaunch(new Mod(Path.GetFileName(folder)));
    var preview = UnityEngine.Object.FindObjectOfType<Preview>();
    // Waits up to 7200 frames, 120 seconds at 60 per second.
    HostLoop.RunUntil(() => complete || preview.LoadFailed, 60 * 120);
    string output = Path.Combine(folder, "capture");
    if (Directory.Exists(output))
        foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories).OrderBy(f => f)) Console.WriteLine("wrote " + file);
    // Only a reported load failure gives 1. Hitting the frame limit without _COMPLETE still gives
    // 0.
    return preview != null && preview.LoadFailed ? 1 : 0;
}
