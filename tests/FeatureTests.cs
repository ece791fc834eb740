/*
 * Checks each plugin feature end to end. Every test inherits World, whose static constructor has
 * already loaded the plugin. A test places a player at the origin facing +z and sources around it,
 * runs frames with Run or Press, then reads the character's list, its active interactable, the
 * trigger counters or the captured console. World.Dispose sets back whatever a test changes, so
 * each test starts from Distance 3, Angle 180, a hold time of 0.2 s and every kind enabled.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Gathering.Tests
{
    /// <summary>One test for each thing the plugin does, through the plugin as BepInEx loads it.</summary>
    public class FeatureTests : World
    {
        [Fact]
        public void Load_BindsTheSettingsFileClampedAndPatchesWithoutWarning()
        {
            // The file written by World held Distance = 20 and Chests = false; the expected 10
            // shows Distance is clamped to its upper bound, and false shows the line under
            // [Sources] was read.
            Assert.Equal(10f, LoadedDistance);
            Assert.False(LoadedChests);
            // Keys absent from the file keep their defaults: angle 180, hold time 0.2 s and every
            // switch on.
            Assert.Equal((180f, 0.2f), (Plugin.Angle.Value, Plugin.HoldTime.Value));
            Assert.True(Plugin.NearestWins.Value && Plugin.FaceSource.Value && Plugin.Mining.Value && Plugin.Fishing.Value);
            (Plugin.Distance.Value, Plugin.Angle.Value, Plugin.HoldTime.Value) = (0f, -1f, 4f);
            // Out-of-range assignments show the other ends of the ranges: distance 0 becomes 0.5,
            // angle -1 becomes 0 and hold time 4 becomes 3; Dispose restores the baseline
            // afterwards.
            Assert.Equal((0.5f, 0f, 3f), (Plugin.Distance.Value, Plugin.Angle.Value, Plugin.HoldTime.Value));
            // GetAllPatchedMethods counts across every Harmony instance, so loading must leave
            // exactly four patched methods.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
            // LoadLog holds everything written to the console while the plugin loaded, so any
            // message at load fails this.
            Assert.Equal("", LoadLog);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<TestHarness>());
        }

        [Fact]
        public void Reach_ListsEverySourceInReachOnceInsteadOfTheGamesEntries()
        {
            var player = Player();
            var right = Source<Gatherable>(2.5f, 0f);
            // A second collider at the same spot is flagged as belonging to right, so right has
            // two colliders in reach and must still appear only once.
            Collider(Build("Second collider", 2.5f, 0f, 0.5f), 0.5f).gameObject.AddComponent<TriggerColliderFlag>().Trigger = right;
            // This one needs a Pick the player does not carry, so it stays out.
            Source<Gatherable>(0f, 1.5f, requiredItem: Pick);
            // BehindWall keeps this one out although its collider edge is only 1.25 m away.
            Source<Gatherable>(-1.5f, 0f).BehindWall = true;
            Run(0.1f);
            Assert.Equal(new[] { right }, Listed(player));
        }

        [Fact]
        public void Kinds_OnlyEnabledKindsAreSources()
        {
            // With Mining and Chests off, the Pick source to the side and the chest are expected
            // to be missing, while the Pick source straight ahead still appears.
            Plugin.Mining.Value = Plugin.Chests.Value = false;
            var player = Player(Pick, Harpoon, 42);
            var ahead = Source<Gatherable>(0f, 1.5f, requiredItem: Pick);
            Source<Gatherable>(2.5f, 0f, requiredItem: Pick);
            Source<TreasureChest>(-2.5f, 0f);
            var fishing = Source<Gatherable>(0f, -2.5f, requiredItem: Harpoon);
            var plant = Source<Gatherable>(2f, 2f, requiredItem: 42);
            Run(0.1f);
            // The expected order matches nearest collider edge first: 1.25, 2.25 and about 2.47 m.
            Assert.Equal(new[] { ahead, fishing, plant }, Listed(player));
        }

        [Fact]
        public void NearestWins_TheNearestSourceIsActive()
        {
            var player = Player(Pick);
            Source<Gatherable>(0f, 1.5f, requiredItem: Pick);
            var right = Source<Gatherable>(1f, 0f);
            Run(0.1f);
            // The plain source's edge is 0.75 m away against 1.25 m for the ore ahead, so the
            // nearer source beside the player wins over the one it faces.
            Assert.Same(right, player.Interactable);
        }

        [Fact]
        public void HoldTime_TheHoldActionFiresAfterTheSetting()
        {
            var player = Player(Pick);
            var ore = Source<Gatherable>(0f, 1.5f, requiredItem: Pick);
            // A 0.16 s hold, under the 0.2 s setting, fires nothing; the 0.3 s hold below fires
            // once.
            Press(player, 0.16f);
            Assert.Equal(0, ore.HoldActivations);
            Press(player, 0.3f);
            Assert.Equal(1, ore.HoldActivations);
        }

        [Fact]
        public void FaceSource_TheCharacterTurnsTowardTheSource()
        {
            var player = Player();
            Source<Gatherable>(2.5f, 0f);
            Press(player, 0.3f);
            // The player started facing +z; after the press its forward is +x to three decimals,
            // toward the source at (2.5, 0).
            Assert.Equal(1f, player.transform.forward.x, 3);
        }

        [Fact]
        public void TestHarness_FlipsVanillaAndLogsTheLastTrigger()
        {
            var player = Player();
            var harness = Build("Harness", 0f, 0f, 0f).AddComponent<TestHarness>();
            Source<TreasureChest>(0f, -1f);
            // Ten seconds of frames after the press give the harness time to switch Vanilla on and
            // log another trigger.
            var log = Capture(() => { Press(player, 0.3f); Run(10f); });
            Assert.True(GatherPatches.Vanilla);
            // 0.75 m is the chest 1 m behind, minus the 0.25 m half size of its collider. The two
            // lines give the plugin's timings before Vanilla and the game's 0.40 s threshold and
            // 1.25 s hold after it.
            Assert.Contains("TreasureChest: Chest, 0.75 m, threshold 0.00 s, hold time 0.20 s", log);
            Assert.Contains("Vanilla on", log);
            Assert.Contains("TreasureChest: Chest, 0.75 m, threshold 0.40 s, hold time 1.25 s", log);
        }
    }
}
