/*
 * Checks the plug-in's loaders against the shipped run-time data in src/Assets/Runtime, using
 * fresh temp folders. A copy with one file cut in half must be refused, and the intact data must
 * load. Two facts resolve an empty plug-in folder with the cache variables pointed at a chosen
 * root, one expecting a restore from embedded resources and one an IOException. Sharing the
 * "example host" collection keeps these facts from running in parallel with HostStartTests, which
 * matters because environment variables and DraratixContent.Root are process-wide.
 */
using System;
using System.IO;
using EvsaVel.Stage3Preview;
using Xunit;

namespace EvsaVel.Tests
{
    /// <summary>The shipped run-time data, through the plug-in's own loaders.</summary>
    [Collection("example host")]
    public class RuntimeDataTests
    {
        static readonly string Shipped = Path.Combine(HostStartTests.Repository, "src", "Assets", "Runtime");

        /// <summary>
        /// Each call creates a new GUID-named folder, so runs never share files.
        /// </summary>
        static string Fresh() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evsavel-data-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>All shipped files, with <paramref name="file"/> cut to half when <paramref name="cut"/>.</summary>
        static string FolderWith(string file, bool cut)
        {
            string folder = Fresh();
            // Copies every shipped file, keeping its relative path under the new folder.
            foreach (string shipped in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(Shipped, shipped));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(shipped, target);
            }
            byte[] bytes = File.ReadAllBytes(Path.Combine(Shipped, file));
            // The chosen file is copied whole first, then overwritten with its first half; for
            // 1001 bytes, 500 remain.
            if (cut) File.WriteAllBytes(Path.Combine(folder, file), bytes[..(bytes.Length / 2)]);
            return folder;
        }

        /// <summary>Resolves the plug-in folder with the caches (local data, then temp) under <paramref name="cacheRoot"/>.</summary>
        static string ResolveWithCacheRoot(string pluginFolder, string cacheRoot)
        {
            // Saves both variables so the finally block restores them even if Resolve throws;
            // restoring a null value removes the variable.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), temp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", cacheRoot);
            Environment.SetEnvironmentVariable("TMPDIR", cacheRoot);
            try { return DraratixEmbeddedResources.Resolve(pluginFolder); }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("TMPDIR", temp);
            }
        }

        [Fact]
        public void EmbeddedResourcesRestoreIntoAnEmptyPluginFolder()
        {
            string cache = Fresh();
            // RepairedFiles keeps counting across calls, so the test compares against its value
            // before resolving.
            int repaired = DraratixEmbeddedResources.RepairedFiles;
            string root = ResolveWithCacheRoot(Fresh(), cache);
            // An empty plug-in folder sends the restore to cache/EvsaVel/Runtime/<Identity>.
            Assert.Equal(Path.Combine(cache, "EvsaVel", "Runtime", DraratixEmbeddedResources.Identity), root);
            Assert.True(DraratixEmbeddedResources.UsedEmbedded);
            // One repaired file for each manifest entry.
            Assert.Equal(repaired + DraratixEmbeddedResources.Manifest.Length, DraratixEmbeddedResources.RepairedFiles);
            Assert.True(DraratixEmbeddedResources.Complete(root, out string problem), problem);
        }

        [Fact]
        public void IncompletePluginFolderWithoutWritableCacheFailsTheStartUp()
        {
            // A plain file stands where the cache root should be, so no directory can be created
            // under it for either variable.
            string blocked = Path.Combine(Fresh(), "file");
            File.WriteAllText(blocked, "");
            var error = Assert.Throws<IOException>(() => ResolveWithCacheRoot(Fresh(), blocked));
            // The message must begin with the path the restore tried to use.
            Assert.StartsWith("Original assets could not be restored. " + Path.Combine(blocked, "EvsaVel", "Runtime", DraratixEmbeddedResources.Identity), error.Message);
        }

        [Fact]
        public void FrictionGateAcceptsTheShippedReferenceAndRefusesACutCopy()
        {
            string cut = FolderWith("original_friction_reference.bin", true);
            // Runtime files are initialized for each folder before Verify reads it.
            DraratixRuntimeFiles.Initialize(cut);
            Assert.ThrowsAny<IOException>(() => OriginalFriction.Verify(cut));
            string folder = FolderWith("original_friction_reference.bin", false);
            DraratixRuntimeFiles.Initialize(folder);
            OriginalFriction.Verify(folder);
            // A passing Verify writes its result to playable_evidence inside the checked folder.
            Assert.Contains("\"passed\":true", File.ReadAllText(Path.Combine(folder, "playable_evidence", "original_friction_check.json")));
        }

        [Theory]
        [InlineData("original_step_windows.bin")]
        [InlineData("original_charge.bin")]
        [InlineData("original_back_melee.bin")]
        [InlineData("original_side_motion.bin")]
        [InlineData("original_transition_rules.bin")]
        [InlineData("original_cancel_windows.bin")]
        [InlineData("original_heel_approach.bin")]
        [InlineData("original_assist_rules.bin")]
        [InlineData("original_moon_startup.bin")]
        [InlineData("original_moon_vertical.bin")]
        [InlineData("original_weapon_carry.bin")]
        [InlineData("original_side_I_stages.bin")]
        public void TableLoaderAcceptsItsShippedFileAndRefusesACutCopy(string file)
        {
            // Any name not listed falls to the side-I loader, which only the last InlineData
            // reaches.
            Action load = file switch
            {
                "original_step_windows.bin" => DraratixStepWindows.Load,
                "original_charge.bin" => DraratixChargeRules.Load,
                "original_back_melee.bin" => DraratixBackRules.Load,
                "original_side_motion.bin" => DraratixSideMotionRules.Load,
                "original_transition_rules.bin" => DraratixTransitionRules.Load,
                "original_cancel_windows.bin" => DraratixCancelWindows.Load,
                "original_heel_approach.bin" => DraratixHeelApproach.Load,
                "original_assist_rules.bin" => DraratixAssistRules.Load,
                "original_moon_startup.bin" => DraratixMoonStartupAssets.Load,
                "original_moon_vertical.bin" => DraratixMoonVerticalAssets.Load,
                "original_weapon_carry.bin" => DraratixWeaponCarryAssets.Load,
                _ => DraratixSideIReferences.Load,
            };
            // The loaders read from the static content root, so pointing it at the cut copy makes
            // load see the truncated file.
            DraratixContent.Root = FolderWith(file, true);
            var refusal = Record.Exception(load);
            // Record.Exception returns null when nothing is thrown; that fails this assert with a
            // null message.
            Assert.True(refusal is InvalidDataException || refusal is EndOfStreamException, refusal?.ToString());
            // The root is left at the shipped data, so later facts load the intact files.
            DraratixContent.Root = Shipped;
            load();
        }
    }
}
