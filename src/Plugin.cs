/*
 * Extends how far the local player can reach plants, mining spots, fishing spots and treasure
 * chests, and shortens how long the interact button must be held on them, using Harmony patches
 * set up in Awake. After each detection pass of the game, AfterDetection removes the sources the
 * game found and rescans with FindSources, which fills the shared s_found dictionary. It then
 * either picks the nearest candidate by priority and distance or lets the game's own picker
 * choose, and clears s_found afterwards. The rewritten interact coroutine asks HoldThreshold and
 * HoldActivationTime for its timings. Every patch is gated by Applies, so the Vanilla flag and the
 * per-kind toggles switch all of them off together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Gathering
{
    /// <summary>
    /// BepInEx calls Awake once; it binds the static config entries that GatherPatches reads on
    /// every frame, and only then applies the patches that read them.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "altalix.gathering";
        public const string NAME = "Gathering";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Stays null until Awake runs; HoldTimes uses it to report a coroutine it could not
        /// rewrite as expected.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> Distance, Angle, HoldTime;
        internal static ConfigEntry<bool> NearestWins, FaceSource;
        internal static ConfigEntry<bool> Mining, Fishing, Chests;

        void Awake()
        {
            Log = Logger;
            // The accepted range keeps the overlap sphere in FindSources between 2.5 and 12 m
            // across, since its radius is Distance plus the 2 m vertical reach.
            Distance = Config.Bind(NAME, "Distance", 3f,
                new ConfigDescription("Maximum horizontal distance (m) between the character and a source. "
                    + "Vanilla reaches about 2 m in front of the character and much less on the sides.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            Angle = Config.Bind(NAME, "Angle", 180f,
                new ConfigDescription("Maximum angle (degrees) between where the character faces and the source. "
                    + "180 = any direction, back included. Vanilla is roughly 60 at 1 m.",
                    new AcceptableValueRange<float>(0f, 180f)));
            // At 0, HoldThreshold gives 0 and sources report a zero hold time; the default of 0.2
            // gives a threshold of 0.1 s.
            HoldTime = Config.Bind(NAME, "Hold Time", 0.2f,
                new ConfigDescription("How long (s) the interact button must be held to gather (or to open a chest that opens on hold). "
                    + "0 = on press. Vanilla: 1.25 (3 for some chests).",
                    new AcceptableValueRange<float>(0f, 3f)));
            NearestWins = Config.Bind(NAME, "Nearest Wins", true,
                "When a source is among several interactables in reach, the nearest one becomes the active one "
                + "(vanilla favours what the character faces).");
            FaceSource = Config.Bind(NAME, "Face Source", true,
                "Turn the character toward the source when gathering (or opening) starts, so the animation reaches for it.");

            Mining = Config.Bind("Sources", "Mining", true, "Apply to mining spots (ore veins, which need a mining pick). Plants and dead wood always are.");
            Fishing = Config.Bind("Sources", "Fishing", true, "Apply to fishing spots (which need a fishing harpoon).");
            Chests = Config.Bind("Sources", "Chests", true, "Apply to chests and the other loot containers of the world (TreasureChest: chests, junk piles, stashes...).");

            // The attribute patches go in first; the coroutine's MoveNext is patched on its own
            // because its type is looked up by name at runtime.
            var harmony = new Harmony(GUID);
            harmony.CreateClassProcessor(typeof(GatherPatches)).Patch();
            harmony.Patch(GatherPatches.InteractCoroutine(), transpiler: new HarmonyMethod(typeof(GatherPatches), nameof(GatherPatches.HoldTimes)));

            TestHarness.StartIfRequested(gameObject);
        }
    }

    [HarmonyPatch]
    internal static class GatherPatches
    {
        /// <summary>
        /// Matched exactly against float constants in the coroutine, and also used as the upper
        /// bound in HoldThreshold.
        /// </summary>
        private const float VanillaHoldThreshold = 0.4f;
        /// <summary>
        /// Distances and angles are all measured from a point this far above the character's feet.
        /// </summary>
        internal const float TorsoHeight = 0.9f;
        /// <summary>
        /// Serves both as the extra radius of the overlap sphere and as the largest vertical gap a
        /// source may have from the torso.
        /// </summary>
        private const float VerticalReach = 2f;

        /// <summary>
        /// Compared with the ItemID of a gatherable's required item in KindOf; any other required
        /// item, or none, counts as a plant.
        /// </summary>
        private const int MiningPick = 2120050;
        private const int FishingHarpoon = 2130130;

        /// <summary>
        /// When true, Applies rejects every trigger, so all patches fall back to the game's
        /// behaviour.
        /// </summary>
        internal static bool Vanilla;

        /// <summary>
        /// OverlapSphereNonAlloc fills at most this many entries, so colliders beyond the 256th in
        /// the sphere are not seen.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[256];
        /// <summary>
        /// Trigger mapped to its smallest horizontal distance; FindSources fills it, AfterDetection
        /// and PickNearest read it, and it is empty outside a detection pass.
        /// </summary>
        private static readonly Dictionary<InteractionTriggerBase, float> s_found = new Dictionary<InteractionTriggerBase, float>();
        /// <summary>
        /// Accessors to private game members, resolved once when the class is first used;
        /// HoldThreshold reads the last interactable because that is what the coroutine acts on.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, InteractionTriggerBase> s_lastInteractable
            = AccessTools.FieldRefAccess<Character, InteractionTriggerBase>("m_lastInteractable");
        private static readonly AccessTools.FieldRef<InteractionTriggerBase, EventActivator> s_activator
            = AccessTools.FieldRefAccess<InteractionTriggerBase, EventActivator>("m_defaultTriggerManager");
        private static readonly AccessTools.FieldRef<InteractionTriggerBase, List<Collider>> s_extraColliders
            = AccessTools.FieldRefAccess<InteractionTriggerBase, List<Collider>>("m_extraInteractionColliders");
        private static readonly Func<Character, Collider, InteractionTriggerBase, bool> s_isBlocked
            = AccessTools.MethodDelegate<Func<Character, Collider, InteractionTriggerBase, bool>>(
                AccessTools.Method(typeof(Character), "GetIsBlockedByEnvironment"));
        private static readonly Action<Character> s_vanillaPick
            = AccessTools.MethodDelegate<Action<Character>>(
                AccessTools.Method(typeof(Character), "FindInteractableItem"));

        internal enum SourceKind { None, Plant, Mining, Fishing, Chest }

        /// <summary>
        /// A null trigger or parent item gives None; a Gatherable is classified by its required
        /// item before the chest test.
        /// </summary>
        internal static SourceKind KindOf(InteractionTriggerBase trigger)
        {
            var item = trigger != null ? trigger.ParentItem : null;
            if (item is Gatherable gatherable)
            {
                switch (gatherable.RequiredItem != null ? gatherable.RequiredItem.ItemID : 0)
                {
                    case FishingHarpoon: return SourceKind.Fishing;
                    case MiningPick: return SourceKind.Mining;
                    default: return SourceKind.Plant;
                }
            }
            if (item is TreasureChest) return SourceKind.Chest;
            return SourceKind.None;
        }

        /// <summary>
        /// Used as the RemoveAll predicate and as the gate of every patch, so a disabled kind keeps
        /// the game's detection, timing and facing.
        /// </summary>
        internal static bool Applies(InteractionTriggerBase trigger)
        {
            if (Vanilla)
            {
                return false;
            }
            switch (KindOf(trigger))
            {
                case SourceKind.Plant: return true;
                case SourceKind.Mining: return Plugin.Mining.Value;
                case SourceKind.Fishing: return Plugin.Fishing.Value;
                case SourceKind.Chest: return Plugin.Chests.Value;
                default: return false;
            }
        }

        /// <summary>
        /// Collects the sources in reach and settles the active interactable
        /// after the game's world item detection.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateWorldItemDetection")]
        private static void AfterDetection(
            Character __instance,
            List<InteractionTriggerBase> ___m_closeInteractionTriggers,
            ref int ___m_mostRelevantInteractableIndex,
            float ___m_lastItemDectionTime)
        {
            // Only act on passes that ran the detection this frame.
            if (___m_lastItemDectionTime != Time.time)
            {
                return;
            }
            // Other characters, and a dead player, keep the game's list untouched.
            if (__instance.IsDead || !__instance.IsLocalPlayer)
            {
                return;
            }

            var triggers = ___m_closeInteractionTriggers;
            // Sources the game found with its own narrower reach are dropped so that each returns
            // only through FindSources with the configured reach; triggers of disabled kinds stay.
            triggers.RemoveAll(Applies);

            FindSources(__instance);
            // The keys of s_found are unique and none remain in the list after RemoveAll, so each
            // source appears once.
            foreach (var found in s_found)
            {
                triggers.Add(found.Key);
            }

            // Cleared before choosing; with at least two entries PickNearest always returns a
            // valid index.
            ___m_mostRelevantInteractableIndex = -1;
            if (NearestWinsAmong(triggers))
            {
                ___m_mostRelevantInteractableIndex = PickNearest(__instance, triggers);
            }
            else
            {
                // The list was rewritten in place, so the game's FindInteractableItem runs on the
                // merged contents.
                s_vanillaPick(__instance);
            }

            // Cleared only after PickNearest, which reads the measured distances.
            s_found.Clear();
        }

        /// <summary>Everything of the enabled kinds in reach, with the horizontal distance between character and source.</summary>
        internal static void FindSources(Character character)
        {
            s_found.Clear();
            float distance = Plugin.Distance.Value;
            float angle = Plugin.Angle.Value;
            // Facing is flattened so that looking up or down does not change the angle test.
            var torso = character.transform.position + Vector3.up * TorsoHeight;
            var forward = Flat(character.transform.forward);

            // A radius of Distance plus 2 m covers the whole allowed cylinder: with Distance 3, a
            // point 3 m out and 2 m up lies about 3.6 m away, inside the 5 m sphere.
            int hits = Physics.OverlapSphereNonAlloc(torso, distance + VerticalReach, s_hits, Global.WorldItemsMask);
            for (int i = 0; i < hits; i++)
            {
                var collider = s_hits[i];
                var flag = collider.GetComponent<TriggerColliderFlag>();
                // Falls back to a parent search when the collider has no flag; a cast that fails
                // gives null, which Applies rejects.
                var trigger = flag != null && flag.Trigger != null
                    ? flag.Trigger as InteractionTriggerBase
                    : collider.GetComponentInParent<InteractionTriggerBase>();
                if (!Applies(trigger))
                {
                    continue;
                }
                // The nearest point of the bounding box is used, so a large vein is measured to
                // its near edge rather than its centre.
                var closest = collider.bounds.ClosestPoint(torso);
                var toCollider = Flat(closest - torso);
                float horizontal = toCollider.magnitude;
                if (horizontal > distance || Mathf.Abs(closest.y - torso.y) > VerticalReach)
                {
                    continue;
                }
                // Skipped at 180 degrees and within 0.3 m, where the direction to the source is
                // too short to be meaningful; with Angle 90, anything behind the character is
                // dropped.
                if (angle < 180f && horizontal > 0.3f && Vector3.Angle(forward, toCollider) > angle)
                {
                    continue;
                }
                // A trigger with several colliders keeps its smallest distance; the block and
                // action checks run until one of its colliders passes them, after which only a
                // shorter distance updates the entry.
                if (s_found.TryGetValue(trigger, out float seen))
                {
                    if (horizontal < seen) s_found[trigger] = horizontal;
                    continue;
                }
                // An unreachable source (behind a wall) is not candidate:
                // nearest-wins would keep it over a more relevant, reachable one.
                if (s_isBlocked(character, collider, trigger))
                {
                    continue;
                }
                // Keep it only if it is a bag or its basic or hold action can be triggered.
                if (trigger.IsBag
                    || trigger.GetBasicCanBeTriggered(character, trigger.NotifyOnInvalidConditions)
                    || trigger.GetHoldCanBeTriggered(character, trigger.NotifyOnInvalidConditions))
                {
                    s_found[trigger] = horizontal;
                }
            }
        }

        /// <summary>Nearest-wins turns on when at least two interactables are listed
        /// and one of them is a source of an enabled kind.</summary>
        private static bool NearestWinsAmong(List<InteractionTriggerBase> triggers)
        {
            if (!Plugin.NearestWins.Value || triggers.Count < 2)
            {
                return false;
            }
            foreach (var trigger in triggers)
            {
                if (Applies(trigger))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The lowest DetectionPriority wins and distance only breaks ties, so priority 0 at 2 m
        /// beats priority 1 at 0.5 m; on a full tie the earlier index stays.
        /// </summary>
        private static int PickNearest(Character character, List<InteractionTriggerBase> triggers)
        {
            var torso = character.transform.position + Vector3.up * TorsoHeight;
            int best = -1;
            int bestPriority = int.MaxValue;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < triggers.Count; i++)
            {
                var trigger = triggers[i];
                // Triggers that are not sources have no measured distance and are measured here
                // with the same torso point.
                float distance = s_found.TryGetValue(trigger, out float measured) ? measured : DistanceTo(trigger, torso);
                if (trigger.DetectionPriority < bestPriority
                    || (trigger.DetectionPriority == bestPriority && distance < bestDistance))
                {
                    best = i;
                    bestPriority = trigger.DetectionPriority;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Horizontal distance from a torso position to the trigger's collider
        /// (trigger position if it has none or it is disabled).
        /// </summary>
        internal static float DistanceTo(InteractionTriggerBase trigger, Vector3 torso)
        {
            // Only the main interaction collider is considered here, unlike NearestPoint, which
            // also checks the extra colliders.
            var collider = trigger.InteractionCollider;
            var point = collider != null && collider.enabled ? collider.bounds.ClosestPoint(torso) : trigger.transform.position;
            return Flat(point - torso).magnitude;
        }

        /// <summary>
        /// Dropping y makes every distance and angle horizontal.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>The MoveNext of the game's interact button coroutine.</summary>
        internal static MethodBase InteractCoroutine()
        {
            // First throws if no nested type matches, which ends Awake after the attribute patches
            // are in but before this one.
            var type = typeof(Character).GetNestedTypes(AccessTools.all).First(t => t.Name.Contains("InteractButtonCoroutine"));
            return AccessTools.Method(type, "MoveNext");
        }

        /// <summary>
        /// Two rewrites of the coroutine:
        /// - each 0.4 s threshold is replaced by a call to HoldThreshold with the coroutine's character
        /// - the read of the trigger's hold activation time is replaced by a call to HoldActivationTime
        /// </summary>
        internal static IEnumerable<CodeInstruction> HoldTimes(IEnumerable<CodeInstruction> instructions)
        {
            // First pass: the field of type Character whose name contains 4__this is taken as the
            // coroutine's owner; if several loads match, the last one seen is kept.
            FieldInfo owner = null;
            var getter = AccessTools.PropertyGetter(typeof(InteractionTriggerBase), nameof(InteractionTriggerBase.HoldActivationTime));
            var instructionList = new List<CodeInstruction>(instructions);
            foreach (var instruction in instructionList)
            {
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field
                    && field.FieldType == typeof(Character) && field.Name.Contains("4__this"))
                {
                    owner = field;
                }
            }
            if (owner == null)
            {
                Plugin.Log.LogError("InteractButtonCoroutine: no <>4__this field, hold time unchanged");
                return instructionList;
            }
            int thresholds = 0, holdTimes = 0;
            // Each matching constant becomes ldarg.0, ldfld owner, call HoldThreshold, which
            // leaves a float on the stack exactly where the constant was.
            for (int i = 0; i < instructionList.Count; i++)
            {
                if (instructionList[i].opcode == OpCodes.Ldc_R4 && (float)instructionList[i].operand == VanillaHoldThreshold)
                {
                    // carry the labels to the first inserted instruction
                    var load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instructionList[i]);
                    instructionList[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GatherPatches), nameof(HoldThreshold)));
                    instructionList.InsertRange(i, new[] { load, new CodeInstruction(OpCodes.Ldfld, owner) });
                    // Skips the two inserted instructions so the loop resumes after the call.
                    i += 2;
                    thresholds++;
                }
                else if (instructionList[i].Calls(getter))
                {
                    // The getter consumed the trigger already on the stack, and HoldActivationTime
                    // takes that same argument, so the stack shape is unchanged; labels move so
                    // branches still land here.
                    instructionList[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GatherPatches), nameof(HoldActivationTime)))
                        .MoveLabelsFrom(instructionList[i]);
                    holdTimes++;
                }
            }
            // A count mismatch is only logged, and whatever rewrites were made are still returned.
            if (thresholds != 4 || holdTimes != 1)
            {
                Plugin.Log.LogWarning($"InteractButtonCoroutine: replaced {thresholds} thresholds (expected 4) and {holdTimes} hold times (expected 1)");
            }
            return instructionList;
        }

        /// <summary>The threshold for the active interactable: vanilla's for sources left to vanilla;
        /// 0 when the default activator is missing or cannot do the basic action;
        /// otherwise half the hold time, but never more than vanilla's.</summary>
        internal static float HoldThreshold(Character character)
        {
            var trigger = s_lastInteractable(character);
            if (!Applies(trigger))
            {
                return VanillaHoldThreshold;
            }
            var activator = s_activator(trigger);
            if (activator == null || !activator.CanDoBasic)
            {
                return 0f;
            }
            // Half the configured hold, capped at the game's value: Hold Time 0.2 gives 0.1, and 3
            // gives 0.4.
            return Mathf.Min(VanillaHoldThreshold, Plugin.HoldTime.Value * 0.5f);
        }

        /// <summary>The configured hold time for enabled sources; other triggers keep their own.</summary>
        internal static float HoldActivationTime(InteractionTriggerBase trigger)
        {
            // For sources this overrides the trigger's own time, including chests that open on
            // hold.
            return Applies(trigger) ? Plugin.HoldTime.Value : trigger.HoldActivationTime;
        }

        /// <summary>Turn the character toward the source when its action starts.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InteractionTriggerBase), "ActivateBasicAction", new[] { typeof(Character), typeof(int) })]
        private static void FaceOnBasic(InteractionTriggerBase __instance, Character _character) => Face(__instance, _character);

        /// <summary>
        /// Both prefixes run before the game's action, so the turn happens before its animation
        /// starts.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InteractionTriggerBase), "ActivateHoldAction")]
        private static void FaceOnHold(InteractionTriggerBase __instance, Character _character) => Face(__instance, _character);

        private static void Face(InteractionTriggerBase trigger, Character character)
        {
            // Only the local player is turned, and only toward a source of an enabled kind.
            if (!Plugin.FaceSource.Value || character == null || !character.IsLocalPlayer || !Applies(trigger))
            {
                return;
            }
            var torso = character.transform.position + Vector3.up * TorsoHeight;
            var to = Flat(NearestPoint(trigger, torso) - torso);
            // Below about 0.1 m the horizontal direction is not meaningful, so the rotation is
            // left unchanged.
            if (to.sqrMagnitude > 0.01f)
            {
                // The direction is flat, so only the heading changes and the character stays
                // upright.
                character.transform.rotation = Quaternion.LookRotation(to);
            }
        }

        /// <summary>Nearest point of the trigger's colliders (own and extra), trigger position if none.</summary>
        internal static Vector3 NearestPoint(InteractionTriggerBase trigger, Vector3 from)
        {
            // Squared horizontal distances are compared, but the full 3D point is returned;
            // disabled or inactive colliders are skipped, and the trigger's position is the
            // fallback.
            var best = trigger.transform.position;
            float bestDistance = float.PositiveInfinity;
            void Consider(Collider collider)
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return;
                var p = collider.bounds.ClosestPoint(from);
                float d = Flat(p - from).sqrMagnitude;
                if (d < bestDistance) { best = p; bestDistance = d; }
            }
            Consider(trigger.InteractionCollider);
            foreach (var extra in s_extraColliders(trigger))
            {
                Consider(extra);
            }
            return best;
        }
    }
}
