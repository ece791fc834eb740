/*
 * Pins down the edge cases behind each feature on the same World setup: the reach limits, which
 * characters and frames the plugin acts on, how the active source is ranked, press and hold
 * timing, turning, the Vanilla switch, and the error path of HoldTimes. Settings changed in the
 * middle of a test take effect on the following frames without reloading the plugin. Dispose puts
 * them back for the next test.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Gathering.Tests
{
    /// <summary>The rules, branches and error paths that the features rest on.</summary>
    public class RuleTests : World
    {
        [Fact]
        public void Reach_DistanceHeightAngleAndBags()
        {
            Plugin.Angle.Value = 90f;
            var player = Player();
            // Its collider edge is 3.25 m away, beyond the 3 m Distance.
            Source<Gatherable>(0f, 3.5f);
            // At 3.5 m up, the nearest point of its collider is about 3.48 m away.
            Source<Gatherable>(1.5f, 0f, y: 3.5f);
            // It lies behind and to the left, 135 degrees off the facing direction, and is
            // expected to be absent.
            Source<Gatherable>(-1f, -1f);
            // It is only 0.2 m away, directly behind, and is still expected in the list.
            var close = Source<Gatherable>(0f, -0.45f);
            var bag = Source<Gatherable>(-1.5f, 0f, requiredItem: Harpoon);
            // IsBag keeps this one listed although the player carries no Harpoon.
            bag.IsBag = true;
            Run(0.1f);
            Assert.Equal(new[] { close, bag }, Listed(player));
        }

        [Fact]
        public void Reach_DeadAndOtherCharactersAndPassesWithoutDetectionAreLeftToTheGame()
        {
            var dead = Player();
            dead.IsDead = true;
            var other = Player();
            other.IsLocalPlayer = false;
            var player = Player();
            Source<Gatherable>(2.5f, 0f);
            // A single frame is enough for the dead and the non-local character; both lists stay
            // empty.
            Engine.Frame(0.02f);
            Assert.Empty(Listed(dead));
            Assert.Empty(Listed(other));
            var late = Source<Gatherable>(-2.5f, 0f);
            // Run(0.06) is three frames and does not yet list late; after the five further frames
            // below it is listed.
            Run(0.06f);
            Assert.DoesNotContain(late, Listed(player));
            Run(0.1f);
            Assert.Contains(late, Listed(player));
        }

        [Fact]
        public void NearestWins_PriorityFirstThenSourcesNearestColliderAndTheOthersToTheirs()
        {
            var player = Player();
            var door = Source<Item>(0f, 1.6f);
            // The 2 m collider puts the door's edge 0.6 m away, nearer than the 0.7 m of the
            // source behind, so the door is active.
            door.InteractionCollider.size = new Vector3(2f, 2f, 2f);
            Source<Gatherable>(0f, -0.95f);
            Run(0.1f);
            Assert.Same(door, player.Interactable);
            var twin = Source<Gatherable>(2.5f, 0f);
            // This flagged collider 0.5 m to the right puts twin's nearest edge at 0.25 m,
            // although twin itself is 2.5 m away.
            Collider(Build("Nearer collider", 0.5f, 0f, 0f), 0.5f).gameObject.AddComponent<TriggerColliderFlag>().Trigger = twin;
            Run(0.1f);
            Assert.Same(twin, player.Interactable);
            var far = Source<Gatherable>(2.5f, 0f);
            // DetectionPriority -1 makes far the active source even at 2.25 m, so priority is
            // compared before distance.
            far.DetectionPriority = -1;
            Run(0.1f);
            Assert.Same(far, player.Interactable);
        }

        [Fact]
        public void NearestWins_ATieKeepsTheEarlierEntryAndOffLeavesTheGamesPick()
        {
            var player = Player();
            // Left and the source at (1, 0) both have an edge 0.75 m away; left was added first
            // and wins the tie.
            var left = Source<Gatherable>(-1f, 0f);
            Source<Gatherable>(1f, 0f);
            var ahead = Source<Gatherable>(0f, 2.2f);
            Run(0.1f);
            Assert.Same(left, player.Interactable);
            // With NearestWins off, the active source is ahead at 1.95 m, the one the player
            // faces.
            Plugin.NearestWins.Value = false;
            Run(0.1f);
            Assert.Same(ahead, player.Interactable);
        }

        [Fact]
        public void HoldTime_PressThresholdAndOtherTriggers()
        {
            var player = Player();
            var chest = Source<TreasureChest>(0f, 1.5f, basic: true);
            // A 0.06 s press on a chest that allows the basic action fires it once and no hold.
            Press(player, 0.06f);
            Assert.Equal((1, 0), (chest.BasicActivations, chest.HoldActivations));
            Plugin.HoldTime.Value = 2f;
            // With a 2 s hold time, a 0.5 s press fires neither action.
            Press(player, 0.5f);
            Assert.Equal((1, 0), (chest.BasicActivations, chest.HoldActivations));
            Plugin.HoldTime.Value = 0f;
            // A hold time of 0 makes even a one-frame press count as a hold.
            Press(player, 0.02f);
            Assert.Equal((1, 1), (chest.BasicActivations, chest.HoldActivations));
            Plugin.Chests.Value = false;
            // With Chests off, the chest falls back to the game's timing: 1.2 s is too short and
            // 1.3 s fires, in line with the 1.25 s the harness logs in vanilla.
            Press(player, 1.2f);
            Assert.Equal(1, chest.HoldActivations);
            Press(player, 1.3f);
            Assert.Equal(2, chest.HoldActivations);
        }

        [Fact]
        public void FaceSource_YawOnlyTowardTheNearestActiveColliderAndOffWhenOff()
        {
            var player = Player();
            var source = Source<Gatherable>(1f, 1f, y: 1.5f);
            // The source's own collider is disabled, so only the two extra colliders can be faced;
            // both are 1.5 m up, at (-2, 0) and (0, -3).
            source.InteractionCollider.enabled = false;
            foreach (var (x, z) in new[] { (-2f, 0f), (0f, -3f) })
            {
                var extra = Collider(Build("Extra collider", x, 1.5f, z), 0.5f);
                extra.gameObject.AddComponent<TriggerColliderFlag>().Trigger = source;
                source.m_extraInteractionColliders.Add(extra);
            }
            Plugin.FaceSource.Value = false;
            Press(player, 0.3f);
            Assert.Equal(1f, player.transform.forward.z, 3);
            Plugin.FaceSource.Value = true;
            Press(player, 0.3f);
            // Forward is exactly -1 in x and 0 in y. The character turns toward the collider at
            // -2, 1.75 m away against 2.75 m for the other, and does not pitch up to its height.
            Assert.Equal((-1f, 0f), (player.transform.forward.x, player.transform.forward.y));
        }

        [Fact]
        public void Vanilla_EveryPatchLeavesTheGameAsItIs()
        {
            GatherPatches.Vanilla = true;
            var player = Player(Pick);
            Source<Gatherable>(1f, 0f);
            var ore = Source<Gatherable>(0.5f, 1.5f, requiredItem: Pick);
            Run(0.1f);
            // With Vanilla on, the game's own list holds only the ore ahead, not the plain source
            // 1 m to the right.
            Assert.Equal(new[] { ore }, Listed(player));
            Press(player, 0.3f);
            Assert.Equal(0, ore.HoldActivations);
            // The hold fires only after more than 0.3 s and within 1.3 s, and the character keeps
            // facing +z.
            Press(player, 1.3f);
            Assert.Equal(1, ore.HoldActivations);
            Assert.Equal(1f, player.transform.forward.z);
        }

        [Fact]
        public void HoldTimes_WithoutTheCharacterFieldLeavesTheCoroutineAndLogsAnError()
        {
            // HoldTimes gets a single float load with no field reference; it is expected to return
            // the same instructions and log an error.
            var code = new[] { new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R4, 0.4f) };
            var log = World.Capture(() => Assert.Equal(code, GatherPatches.HoldTimes(code)));
            Assert.Contains("no <>4__this field, hold time unchanged", log);
        }
    }
}
