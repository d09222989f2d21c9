using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EvsaVel.Tests
{
    /// <summary>Runs the example host (the BepInEx start and the mod-loader start) as the README does.</summary>
    public class HostStartTests
    {
        internal static readonly string Repository = FindRepository();
        static readonly Lazy<string> played = new Lazy<string>(() => RunExample(null));
        static readonly Lazy<string> autoStarted = new Lazy<string>(() => RunExample("CONTROLLED_SMOKE", "auto_start_playable_once.flag"));

        static string FindRepository()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "README.md"))) directory = directory.Parent;
            return directory.FullName;
        }

        /// <summary>Runs the built example with the arguments; stops early once a line matches <paramref name="until"/>.</summary>
        static string RunExample(string until, params string[] arguments)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Repository, "example", "bin", configuration, "net10.0", "EvsaVel.Example.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            var output = new StringBuilder();
            using var process = Process.Start(start);
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                if (until != null && line.Contains(until)) { process.Kill(true); break; }
            }
            process.WaitForExit();
            return output.ToString();
        }

        static Match Row(string name) =>
            Regex.Match(played.Value, "^" + Regex.Escape(name) + @"\s+shots\s+(\d+)\s+missiles\s+(\d+)\s+main\s+(\d+).*awakened (\w+).*at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);

        [Fact]
        public void StartUpResolvesTheDataAndRegistersTheSurvivor()
        {
            string output = played.Value;
            Assert.Contains("survivor registered: True", output);
            Assert.Matches(@"content root:\s+/.*BepInEx/plugins/EvsaVel", output);
            Assert.Contains("evidence original_friction_check.json", output);
            Assert.Contains("evidence original_prefab_isolation.json", output);
        }

        [Fact]
        public void SpawnedBodyLoadsTheOriginalModel()
        {
            Assert.Matches(@"body spawned: EvsaVelPreviewBody\(Clone\) with \d+ components", played.Value);
            Assert.Contains("original model ready: True", played.Value);
            Assert.Contains("evidence pilot_ready.json", played.Value);
        }

        [Fact]
        public void PrimaryFireShootsAndSpendsAmmunition()
        {
            var fired = Row("primary fire (J)");
            Assert.True(fired.Success);
            Assert.True(int.Parse(fired.Groups[1].Value) > 0);
            Assert.True(int.Parse(fired.Groups[3].Value) < 150);
            Assert.True(EnemyHealth("primary fire") < 600);
        }

        [Fact]
        public void JumpLiftsTheBodyAndItLands()
        {
            Assert.True(float.Parse(Row("jump (Space)").Groups[6].Value) > 1f);
            Assert.Equal(0f, float.Parse(Row("landed").Groups[6].Value), 2);
        }

        [Fact]
        public void LobbyDisplayLoadsTheOriginalModel()
        {
            Assert.Contains("lobby display model ready: True", played.Value);
        }

        [Fact]
        public void HitStartsAReactionAndDeathItsPlayback()
        {
            Assert.Matches(@"hit reaction: events [1-9]", played.Value);
            Assert.Contains("death playback: True", played.Value);
        }

        [Fact]
        public void BackquoteAndCtrlReadAsInfoAndEquipment()
        {
            Assert.Contains("rewired: info True, equipment True, jump False", played.Value);
        }

        [Fact]
        public void MissilesFlyToTheEnemyAndDamageIt()
        {
            Assert.True(EnemyHealth("missiles") < EnemyHealth("primary fire"));
        }

        [Fact]
        public void TargetLockPicksTheEnemyAhead()
        {
            Assert.Contains("target lock: BeetleBody(Clone)", played.Value);
        }

        [Fact]
        public void WeaponsPlayTheirEffectsAndSounds()
        {
            var effects = Regex.Match(played.Value, @"effects: muzzle pulses (\d+); sound events posted (\d+)");
            Assert.True(int.Parse(effects.Groups[1].Value) > 0);
            Assert.True(int.Parse(effects.Groups[2].Value) > 0);
        }

        static int EnemyHealth(string after) =>
            int.Parse(Regex.Match(played.Value, "enemy health after the " + after + @": (\d+) of").Groups[1].Value);

        static int Missiles(string row) => int.Parse(Row(row).Groups[2].Value);

        [Fact]
        public void MissileKeyFiresOneMicroMissile()
        {
            Assert.Equal(Missiles("primary fire (J)") + 1, Missiles("missile (U)"));
        }

        [Fact]
        public void HeldMissileKeyReleasesTheChargedLegMissiles()
        {
            Assert.True(Missiles("charged shot (hold U)") >= Missiles("missile (U)") + 6);
        }

        [Fact]
        public void VolleyFiresItsMissileSalvo()
        {
            Assert.True(Missiles("volley (K)") > Missiles("charged shot (hold U)"));
        }

        [Fact]
        public void SpinShotFiresAMissile()
        {
            Assert.True(Missiles("spin (O)") > Missiles("volley (K)"));
        }

        [Fact]
        public void BoostKeyTwiceDashesTheBodyForward()
        {
            Assert.True(float.Parse(Row("boost dash (L L) x1").Groups[7].Value) > float.Parse(Row("landed").Groups[7].Value) + 5f);
        }

        [Fact]
        public void AwakeningAttackFiresItsWarheads()
        {
            Assert.True(Missiles("awakening attack (Q)") > Missiles("awakening (Q)"));
        }

        [Fact]
        public void AwakeningStartsOnceDamageFillsTheGauge()
        {
            Assert.Equal("False", Row("directional move (D D)").Groups[4].Value);
            Assert.Equal("True", Row("awakening (Q)").Groups[4].Value);
        }

        [Fact]
        public void QuitDefersTheSoundEngineTeardown()
        {
            Assert.Contains("AUDIO_QUIT_NATIVE_TEARDOWN_DEFERRED", played.Value);
            Assert.Contains("evidence audio_quit_guard.json", played.Value);
        }

        [Fact]
        public void AutoStartFlagHostsARunThroughTheConsole()
        {
            Assert.Contains("transition_command \"gamemode ClassicRun; host 0;\" | pregame_start_run", autoStarted.Value);
        }

        [Fact]
        public void AutoStartedRunWithoutProbeFlagRunsTheControlledSmoke()
        {
            Assert.Matches("CONTROLLED_SMOKE .*\"bullets_fired\":true,\"missiles_fired\":true", autoStarted.Value);
        }

        [Fact]
        public void ProbeFlagSelectsItsJoinedQaSuite()
        {
            string output = RunExample("STEP_REPEAT", "auto_start_playable_once.flag", "step_repeat_probe_once.flag");
            Assert.Contains("[EvsaVel.Playable] STEP_REPEAT", output);
        }

        [Fact]
        public void IntegrationProbeSyncsOwnedShotsAndRejectsForgedOnes()
        {
            string output = RunExample("NETWORK_INTEGRATION", "auto_start_playable_once.flag", "dust_probe_once.flag", "integration_only.flag");
            Assert.Matches("NETWORK_INTEGRATION .*\"ownedLoopbackDelivered\":true,\"serverDamage\":true,\"duplicateRejected\":true,\"wrongOwnerRejected\":true", output);
        }

        [Fact]
        public void ModLoaderStartWritesItsCaptureEvidence()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evsavel-test-" + Guid.NewGuid().ToString("N"), "Mods", "evsavel");
            string output = RunExample(null, "stage3", folder);
            Assert.Contains("PreLaunch entered: " + folder, output);
            Assert.True(File.Exists(Path.Combine(folder, "capture", "unity_runtime_evidence.json")));
        }
    }
}
