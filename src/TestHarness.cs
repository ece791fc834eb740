using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gathering
{
    /// <summary>
    /// In-game check, started with --gathering-test on the game's command line: flips
    /// GatherPatches.Vanilla every 10 s, so that one spot can be tried with the patches and without,
    /// and logs the trigger the interact button last acted on.
    /// </summary>
    internal class TestHarness : MonoBehaviour
    {
        private const string Argument = "--gathering-test";
        private const float FlipPeriod = 10f;

        private float m_nextFlip;
        private readonly Dictionary<Character, (InteractionTriggerBase Trigger, bool Vanilla)> m_logged
            = new Dictionary<Character, (InteractionTriggerBase, bool)>();

        internal static void StartIfRequested(GameObject host)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Argument) < 0)
            {
                return;
            }
            host.AddComponent<TestHarness>();
            Plugin.Log.LogInfo($"Test harness started: Vanilla flips every {FlipPeriod} s");
        }

        void Awake()
        {
            // The patches are on at start.
            m_nextFlip = Time.time + FlipPeriod;
        }

        void Update()
        {
            if (Time.time >= m_nextFlip)
            {
                m_nextFlip += FlipPeriod;
                GatherPatches.Vanilla = !GatherPatches.Vanilla;
                Plugin.Log.LogInfo(GatherPatches.Vanilla ? "Vanilla on" : "Vanilla off");
            }
            foreach (var character in FindObjectsOfType<Character>())
            {
                var trigger = character.IsLocalPlayer ? GatherPatches.s_lastInteractable(character) : null;
                // One line each time the trigger or Vanilla changes.
                if (trigger == null || (m_logged.TryGetValue(character, out var logged)
                    && logged.Trigger == trigger && logged.Vanilla == GatherPatches.Vanilla))
                {
                    continue;
                }
                m_logged[character] = (trigger, GatherPatches.Vanilla);
                var torso = character.transform.position + Vector3.up * GatherPatches.TorsoHeight;
                Plugin.Log.LogInfo($"{trigger.name}: {GatherPatches.KindOf(trigger)}, "
                    + $"{GatherPatches.DistanceTo(trigger, torso):0.00} m, threshold {GatherPatches.HoldThreshold(character):0.00} s, "
                    + $"hold time {GatherPatches.HoldActivationTime(trigger):0.00} s");
            }
        }
    }
}
