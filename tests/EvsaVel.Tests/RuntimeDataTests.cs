using System;
using System.IO;
using EvsaVel.Stage3Preview;
using Xunit;

namespace EvsaVel.Tests
{
    /// <summary>The shipped run-time data, through the plug-in's own loaders.</summary>
    public class RuntimeDataTests
    {
        static readonly string Shipped = Path.Combine(HostStartTests.Repository, "src", "Assets", "Runtime");

        static string FolderWith(string file, bool cut)
        {
            string folder = Path.Combine(Path.GetTempPath(), "evsavel-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            byte[] bytes = File.ReadAllBytes(Path.Combine(Shipped, file));
            File.WriteAllBytes(Path.Combine(folder, file), cut ? bytes[..(bytes.Length / 2)] : bytes);
            return folder;
        }

        [Fact]
        public void EmbeddedResourcesRestoreIntoAnEmptyPluginFolder()
        {
            string empty = FolderWith("original_step_windows.bin", false);
            string root = DraratixEmbeddedResources.Resolve(empty);
            Assert.NotEqual(empty, root);
            Assert.True(DraratixEmbeddedResources.Complete(root, out string problem), problem);
            Assert.True(DraratixEmbeddedResources.Manifest.Length >= 100);
        }

        [Fact]
        public void FrictionGateAcceptsTheShippedReferenceAndRefusesACutCopy()
        {
            string cut = FolderWith("original_friction_reference.bin", true);
            DraratixRuntimeFiles.Initialize(cut);
            Assert.ThrowsAny<IOException>(() => OriginalFriction.Verify(cut));
            string folder = FolderWith("original_friction_reference.bin", false);
            DraratixRuntimeFiles.Initialize(folder);
            OriginalFriction.Verify(folder);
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
            DraratixContent.Root = FolderWith(file, true);
            Assert.ThrowsAny<Exception>(load);
            DraratixContent.Root = Shipped;
            load();
        }
    }
}
