/*
 * Provides the setup every test class inherits. The static constructor loads the plugin once from
 * a settings file written for the purpose. Builders place players, sources and colliders on the
 * engine classes and record them. Helpers run frames, press the interact button, read the
 * character's private list and capture console output. Plugin settings, the global object list and
 * Console.Out are process-wide, so parallel tests are turned off, and after each test Dispose
 * deactivates the built objects and restores the baseline settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gathering.Tests
{
    /// <summary>Loads the plugin once, as BepInEx does, and builds small worlds of the game on the
    /// stand-ins. Each test class disposes what it built and the settings it changed.</summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Item IDs passed as requiredItem to Source and as carried items to Player.
        /// </summary>
        internal const int Pick = 2120050, Harpoon = 2130130;
        /// <summary>
        /// These are captured at load, before the baseline below overwrites them, so the load test
        /// can check what the plugin bound from the file.
        /// </summary>
        internal static readonly string LoadLog;
        internal static readonly float LoadedDistance;
        internal static readonly bool LoadedChests;
        /// <summary>
        /// Every object built by any test. The global object list never drops objects, so Dispose
        /// deactivates them instead and then forgets them.
        /// </summary>
        private static readonly List<GameObject> s_built = new List<GameObject>();

        static World()
        {
            // This is the relative path that BaseUnityPlugin reads under the working directory.
            var file = Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Distance 20 is out of range and Chests is turned off, so the load test can see both
            // clamping and a value read from its section.
            File.WriteAllText(file, "[Gathering]\nDistance = 20\n\n[Sources]\nChests = false\n");
            // The file is read when AddComponent constructs the plugin, so it has to exist before
            // this line and can be deleted right after.
            LoadLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
            File.Delete(file);
            (LoadedDistance, LoadedChests) = (Plugin.Distance.Value, Plugin.Chests.Value);
            // This is the baseline every test starts from, the same values Dispose restores.
            Plugin.Distance.Value = 3f;
            Plugin.Chests.Value = true;
        }

        public void Dispose()
        {
            // Inactive objects drop out of FindObjectsOfType, so their behaviours get no Update
            // and their coroutines stop on the next frame.
            s_built.ForEach(o => o.SetActive(false));
            s_built.Clear();
            GatherPatches.Vanilla = false;
            (Plugin.Distance.Value, Plugin.Angle.Value, Plugin.HoldTime.Value) = (3f, 180f, 0.2f);
            Plugin.NearestWins.Value = Plugin.FaceSource.Value = true;
            Plugin.Mining.Value = Plugin.Fishing.Value = Plugin.Chests.Value = true;
        }

        internal static string Capture(Action action)
        {
            var output = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The finally block restores the real console even if the action throws, so later
            // output is not lost.
            try { action(); }
            finally { Console.SetOut(output); }
            return log.ToString();
        }

        internal static GameObject Build(string name, float x, float y, float z)
        {
            var built = new GameObject(name);
            built.transform.position = new Vector3(x, y, z);
            s_built.Add(built);
            return built;
        }

        /// <summary>A living local player at the origin, facing +z.</summary>
        internal static Character Player(params int[] carried)
        {
            var player = Build("Player", 0f, 0f, 0f).AddComponent<Character>();
            player.IsLocalPlayer = true;
            player.CarriedItemIDs.AddRange(carried);
            return player;
        }

        /// <summary>A trigger of a T (a plain trigger without one) with a 0.5 m collider.</summary>
        internal static InteractionTriggerBase Source<T>(float x, float z, int requiredItem = 0, bool basic = false, float y = 0f)
            where T : Item, new()
        {
            var source = Build(typeof(T).Name, x, y, z);
            var trigger = source.AddComponent<InteractionTriggerBase>();
            // Each source gets one 0.5 m cube collider centred on its own object, so its edge is
            // 0.25 m from the centre.
            trigger.InteractionCollider = Collider(source, 0.5f);
            trigger.m_defaultTriggerManager = new EventActivator { CanDoBasic = basic };
            // With T = Item no component is added and ParentItem is not assigned, which gives a
            // plain trigger.
            if (typeof(T) != typeof(Item))
            {
                trigger.ParentItem = source.AddComponent<T>();
            }
            // The cast below needs ParentItem to be a Gatherable, so pass requiredItem only with
            // such a T.
            if (requiredItem != 0)
            {
                ((Gatherable)trigger.ParentItem).RequiredItem = new Item { ItemID = requiredItem };
            }
            return trigger;
        }

        internal static Collider Collider(GameObject on, float size)
        {
            var collider = on.AddComponent<Collider>();
            collider.size = new Vector3(size, size, size);
            return collider;
        }

        internal static List<InteractionTriggerBase> Listed(Character character)
            => Traverse.Create(character).Field<List<InteractionTriggerBase>>("m_closeInteractionTriggers").Value;

        internal static void Run(float seconds)
        {
            // Each frame is 0.02 s. The 0.001 margin keeps float drift from adding an extra frame,
            // so 0.1 s runs five frames, 0.06 s runs three, and anything under 0.001 s runs none.
            for (float t = 0f; t < seconds - 0.001f; t += 0.02f)
            {
                Engine.Frame(0.02f);
            }
        }

        /// <summary>A detection pass, then the interact button held for the given time.</summary>
        internal static void Press(Character character, float seconds)
        {
            // Ten frames first, so a detection pass has run before the button goes down.
            Run(0.2f);
            character.InteractHeld = true;
            Run(seconds);
            character.InteractHeld = false;
            // Two more frames after release, so the release is handled before the caller checks
            // counters or facing.
            Run(0.04f);
        }
    }
}
