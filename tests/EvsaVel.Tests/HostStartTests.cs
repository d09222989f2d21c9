/*
 * Starts the built example program through dotnet, reads its standard output and checks the
 * printed report with string and regex assertions. Two lazily produced captures are shared by most
 * facts: a full run that ends on its own, and an auto-start run cut short at its controlled-smoke
 * line. Each capture runs at most once per test run. Many facts parse labelled rows of the report
 * (counters, an awakened flag, positions) and compare one row with an earlier one, so they depend
 * on the labels and column layout the example prints. The probe facts and the mod-loader fact
 * start their own runs with extra flag arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EvsaVel.Tests
{
    /// <summary>Runs the example host (the BepInEx start and the mod-loader start) as the README does.</summary>
    [Collection("example host")]
    public class HostStartTests
    {
        /// <summary>
        /// Computed once when the type initializes; RuntimeDataTests also reads it to find the
        /// shipped data.
        /// </summary>
        internal static readonly string Repository = FindRepository();
        /// <summary>
        /// Lazy, so the full example runs only on first use and every fact that reads it sees the
        /// same text; a null until lets the process run to its own exit.
        /// </summary>
        static readonly Lazy<string> played = new Lazy<string>(() => RunExample(null).Output);
        /// <summary>
        /// The process tree is killed once a line contains CONTROLLED_SMOKE, so this run never has
        /// to end by itself.
        /// </summary>
        static readonly Lazy<string> autoStarted = new Lazy<string>(() => RunExample("CONTROLLED_SMOKE", "auto_start_playable_once.flag").Output);

        /// <summary>
        /// Walks up from the test binary folder until a folder holds README.md; that folder is
        /// taken as the repository root.
        /// </summary>
        static string FindRepository()
        {
            // If no ancestor has README.md, Parent becomes null and the next step throws, which
            // fails type initialization.
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "README.md"))) directory = directory.Parent;
            return directory.FullName;
        }

        /// <summary>Runs the built example with the arguments; stops early once a line matches <paramref name="until"/>.</summary>
        static (string Output, int ExitCode) RunExample(string until, params string[] arguments)
        {
            // BaseDirectory is bin/<configuration>/<framework>/, so the parent's name is the
            // configuration (for example Debug), and the example is looked up under the same
            // configuration.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // Both streams must be redirected with UseShellExecute off before they can be read.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Repository, "example", "bin", configuration, "net10.0", "EvsaVel.Example.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            var output = new StringBuilder();
            using var process = Process.Start(start);
            // Standard error is drained asynchronously and discarded, so a full error pipe cannot
            // stall the example while standard output is read line by line.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            string line;
            // ReadLine returns null at end of stream, which comes when the process exits or is
            // killed.
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                // The matching line is appended before the kill, so callers still see the marker;
                // Kill(true) ends child processes too.
                if (until != null && line.Contains(until)) { process.Kill(true); break; }
            }
            // Waiting for exit makes ExitCode readable even after a kill.
            process.WaitForExit();
            return (output.ToString(), process.ExitCode);
        }

        /// <summary>
        /// Finds the first line that starts with the label and captures shots (1), missiles (2),
        /// main (3), the awakened word (4) and position x, y, z (5 to 7). For a row ending "at (0,
        /// 1.5, 2)", group 6 is 1.5. If no row matches, the groups are empty and the parse in the
        /// caller throws.
        /// </summary>
        static Match Row(string name) =>
            Regex.Match(played.Value, "^" + Regex.Escape(name) + @"\s+shots\s+(\d+)\s+missiles\s+(\d+)\s+main\s+(\d+).*awakened (\w+).*at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);

        [Fact]
        public void StartUpResolvesTheDataAndRegistersTheSurvivor()
        {
            // Reads the shared full run, so the example starts here only if no other fact has read
            // it yet.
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
            // Group 3 is the main count; a value under 150 is taken as ammunition spent.
            Assert.True(int.Parse(fired.Groups[3].Value) < 150);
            Assert.True(EnemyHealth("primary fire") < 600);
        }

        [Fact]
        public void JumpLiftsTheBodyAndItLands()
        {
            // Group 6 is the height, so the jump row must be more than one unit up.
            Assert.True(float.Parse(Row("jump (Space)").Groups[6].Value) > 1f);
            // Precision 2 compares both values rounded to two decimals, so the landed height must
            // round to zero.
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
            var events = Regex.Match(played.Value, @"hit reaction: events (\d+) before the hit, (\d+) after");
            // The second count must exceed the first; a missing line leaves empty groups and
            // int.Parse throws.
            Assert.True(int.Parse(events.Groups[2].Value) > int.Parse(events.Groups[1].Value));
            Assert.Contains("death playback: True", played.Value);
        }

        [Fact]
        public void BackquoteAndCtrlReadAsInfoAndEquipment()
        {
            Assert.Contains("rewired: info True, equipment True, jump True", played.Value);
        }

        [Fact]
        public void MissilesFlyToTheEnemyAndDamageIt()
        {
            // Both health lines come from the same run, so the missiles must take health below
            // what was left after the primary fire.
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
            var effects = Regex.Match(played.Value, @"effects: muzzle pulses (\d+); sound events posted (\d+) before the weapons, (\d+) after");
            Assert.True(int.Parse(effects.Groups[1].Value) > 0);
            Assert.True(int.Parse(effects.Groups[3].Value) > int.Parse(effects.Groups[2].Value));
        }

        /// <summary>
        /// The label is inserted without escaping; the labels passed contain no regex
        /// metacharacters.
        /// </summary>
        static int EnemyHealth(string after) =>
            int.Parse(Regex.Match(played.Value, "enemy health after the " + after + @": (\d+) of").Groups[1].Value);

        /// <summary>
        /// The tests read the missile column as a running total, so each row is compared with an
        /// earlier one.
        /// </summary>
        static int Missiles(string row) => int.Parse(Row(row).Groups[2].Value);

        [Fact]
        public void MissileKeyFiresOneMicroMissile()
        {
            // Exactly one missile more than the primary-fire row.
            Assert.Equal(Missiles("primary fire (J)") + 1, Missiles("missile (U)"));
        }

        [Fact]
        public void HeldMissileKeyReleasesTheChargedLegMissiles()
        {
            // At least six missiles more than the single-missile row.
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
            // Group 7 is the forward coordinate; the dash must end more than five units ahead of
            // where the body landed.
            Assert.True(float.Parse(Row("boost dash (L L) x1").Groups[7].Value) > float.Parse(Row("landed").Groups[7].Value) + 5f);
        }

        [Fact]
        public void BoostDashDrainsTheGauge()
        {
            // Reads the boost value later in the dash row; below 100 counts as drained.
            Assert.True(float.Parse(Regex.Match(played.Value, @"^boost dash \(L L\) x1 .*boost\s+([\d.]+)", RegexOptions.Multiline).Groups[1].Value) < 100f);
        }

        [Fact]
        public void AwakeningAttackFiresItsWarheads()
        {
            Assert.True(Missiles("awakening attack (Q)") > Missiles("awakening (Q)"));
        }

        [Fact]
        public void AwakeningStartsOnceDamageFillsTheGauge()
        {
            // Group 4 is the awakened word: still False after the step row, True on the awakening
            // row.
            Assert.Equal("False", Row("step (D D)").Groups[4].Value);
            Assert.Equal("True", Row("awakening (Q)").Groups[4].Value);
        }

        /// <summary>A row of the close-enemy block: foot (1-3), enemy health (4) and foot (5-7), assist state (8) and place (9-11), special move (12), assist hits (13).</summary>
        static Match Seen(string name) =>
            Regex.Match(played.Value, "^" + Regex.Escape(name) + @"\s+shots.*at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)\r?\n  enemy (\d+) of \d+ at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\), assist (\w+) at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\), move (\w+), assist hits (\d+)", RegexOptions.Multiline);

        /// <summary>
        /// Builds a vector from three consecutive groups starting at group, for example 1 for the
        /// body, 5 for the enemy and 9 for the assist.
        /// </summary>
        static Vector3 At(Match row, int group) =>
            new Vector3(float.Parse(row.Groups[group].Value), float.Parse(row.Groups[group + 1].Value), float.Parse(row.Groups[group + 2].Value));

        /// <summary>
        /// Group 4 of a Seen row is the enemy's current health.
        /// </summary>
        static int Enemy(Match row) => int.Parse(row.Groups[4].Value);

        [Fact]
        public void HeelDropMovesTheBodyForwardAndDamagesTheEnemy()
        {
            Match before = Seen("enemy close ahead"), heel = Seen("heel drop (W+U)");
            // The heel drop must carry the body more than one unit further along Z.
            Assert.True(At(heel, 1).Z > At(before, 1).Z + 1f);
            Assert.True(Enemy(heel) < Enemy(before));
        }

        [Fact]
        public void BackMeleeDamagesTheEnemy()
        {
            Assert.True(Enemy(Seen("back melee (S+U)")) < Enemy(Seen("heel drop (W+U)")));
        }

        [Fact]
        public void AssistAppearsAndReachesTheEnemy()
        {
            Match before = Seen("back melee (S+U)"), assist = Seen("assist (S+K)");
            // The assist starts more than 10 units from the enemy and must end within 3.
            Assert.True(Vector3.Distance(At(before, 9), At(before, 5)) > 10f);
            Assert.True(Vector3.Distance(At(assist, 9), At(assist, 5)) < 3f);
            // It is still slashing when the row is read, and its hits took the enemy's health.
            Assert.Equal("active", assist.Groups[8].Value);
            Assert.True(int.Parse(assist.Groups[13].Value) > int.Parse(before.Groups[13].Value));
            Assert.True(Enemy(assist) < Enemy(before));
        }

        [Fact]
        public void MoonLeavesTheGroundLandsAndLetsTheSideIFollow()
        {
            Match moon = Seen("moon (W+I)"), landed = Seen("moon landed");
            Assert.Equal("Moon", moon.Groups[12].Value);
            Assert.True(At(moon, 1).Y > 1f);
            Assert.Equal(0f, At(landed, 1).Y, 2);
            Assert.Equal("Side", Seen("side I (A+I)").Groups[12].Value);
        }

        [Fact]
        public void SideIMovesTheBodySideways()
        {
            Vector3 move = At(Seen("side I (A+I)"), 1) - At(Seen("moon landed"), 1);
            // Sideways means more than one unit along X while Z moves under half a unit.
            Assert.True(Math.Abs(move.X) > 1f && Math.Abs(move.Z) < .5f);
        }

        [Fact]
        public void StepMovesTheBodyInItsDirection()
        {
            // W is the front: toward the locked enemy.
            Match before = Seen("neutral I (I)"), step = Seen("step (W W)");
            // The unit vector from body to enemy; the dot product projects the step's displacement
            // onto it, so over 1 means more than one unit toward the enemy.
            Vector3 toward = Vector3.Normalize(At(before, 5) - At(before, 1));
            Assert.True(Vector3.Dot(At(step, 1) - At(before, 1), toward) > 1f);
        }

        [Fact]
        public void HeldBoostThrustRises()
        {
            float first = At(Seen("thrust (hold L)"), 1).Y, later = At(Seen("thrust held"), 1).Y;
            // Both readings must be above one unit, and the later one higher.
            Assert.True(first > 1f && later > first);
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
            // Reads the auto-start run, which ended at its CONTROLLED_SMOKE line.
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
            // Each probe starts its own run and stops once its marker appears.
            string output = RunExample("STEP_REPEAT", "auto_start_playable_once.flag", "step_repeat_probe_once.flag").Output;
            Assert.Contains("[EvsaVel.Playable] STEP_REPEAT", output);
        }

        [Fact]
        public void WeaponProbeCountsEachOrdinaryMissileOnceAndTheBallisticShots()
        {
            string output = RunExample("SOURCE_WEAPONS", "auto_start_playable_once.flag", "weapon_probe_once.flag").Output;
            // [1-9] requires the ballistic count to start with a nonzero digit.
            Assert.Matches(@"SOURCE_WEAPONS .* ordinary=2 ballistic=[1-9]", output);
        }

        [Fact]
        public void IntegrationProbeSyncsOwnedShotsAndRejectsForgedOnes()
        {
            string output = RunExample("NETWORK_INTEGRATION", "auto_start_playable_once.flag", "dust_probe_once.flag", "integration_only.flag").Output;
            Assert.Matches("NETWORK_INTEGRATION .*\"ownedLoopbackDelivered\":true,\"serverDamage\":true,\"duplicateRejected\":true,\"wrongOwnerRejected\":true", output);
        }

        [Fact]
        public void ModLoaderStartWritesItsCaptureEvidence()
        {
            // A fresh GUID folder per run; its path goes to the example right after "stage3", and
            // the capture is written under it.
            string folder = Path.Combine(Path.GetTempPath(), "evsavel-test-" + Guid.NewGuid().ToString("N"), "Mods", "evsavel");
            var (output, exitCode) = RunExample(null, "stage3", folder);
            Assert.Equal(0, exitCode);
            Assert.Contains("[EvsaVel.Stage3] RUNTIME_CAPTURE_COMPLETE", output);
            string capture = Path.Combine(folder, "capture");
            // At least one *_0.png must have a sibling with the same base name and a .vertices.bin
            // extension.
            Assert.Contains(Directory.GetFiles(capture, "*_0.png"), png => File.Exists(Path.ChangeExtension(png, ".vertices.bin")));
            string evidence = File.ReadAllText(Path.Combine(capture, "unity_runtime_evidence.json"));
            Assert.Contains("\"assetLoaded\":true", evidence);
            // Fails if the evidence holds any error key with a string value.
            Assert.DoesNotContain("\"error\":\"", evidence);
        }
    }
}
