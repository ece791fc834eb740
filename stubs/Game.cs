// Stand-in for the game's own classes (the game's Assembly-CSharp.dll), with the names the plugin
// patches and reads: the character's detection, pick and interact button coroutine, and the
// triggers of the world's items. A build for the game references the game's own assembly instead.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Global
{
    public static readonly int WorldItemsMask = 1 << 14;
}

public class Item : MonoBehaviour
{
    public int ItemID;
}

public class Gatherable : Item
{
    public Item RequiredItem;
}

public class TreasureChest : Item
{
}

public class EventActivator
{
    public bool CanDoBasic;
}

/// <summary>Put on a collider's object to lead it to a trigger on another object.</summary>
public class TriggerColliderFlag : MonoBehaviour
{
    public InteractionTriggerBase Trigger;
}

public class InteractionTriggerBase : MonoBehaviour
{
    public Item ParentItem;
    public bool IsBag, NotifyOnInvalidConditions;
    /// <summary>Lower wins.</summary>
    public int DetectionPriority;
    public Collider InteractionCollider;
    public EventActivator m_defaultTriggerManager;
    public List<Collider> m_extraInteractionColliders = new List<Collider>();
    /// <summary>The stand-in's word for an environment between the character and this trigger.</summary>
    public bool BehindWall;
    public int BasicActivations, HoldActivations;

    public float HoldActivationTime { get; set; } = 1.25f;

    public bool GetBasicCanBeTriggered(Character _character, bool _notify)
        => m_defaultTriggerManager != null && m_defaultTriggerManager.CanDoBasic && Carries(_character);

    public bool GetHoldCanBeTriggered(Character _character, bool _notify) => Carries(_character);

    private bool Carries(Character character)
        => !(ParentItem is Gatherable gatherable) || gatherable.RequiredItem == null
            || character.CarriedItemIDs.Contains(gatherable.RequiredItem.ItemID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateBasicAction(Character _character, int _toggleState) => BasicActivations++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateHoldAction(Character _character) => HoldActivations++;
}

public class Character : MonoBehaviour
{
    private const float DetectionInterval = 0.1f;

    public bool IsDead, IsLocalPlayer;
    public List<int> CarriedItemIDs = new List<int>();
    /// <summary>The interact button, set by the host.</summary>
    public bool InteractHeld;

    private List<InteractionTriggerBase> m_closeInteractionTriggers = new List<InteractionTriggerBase>();
    private int m_mostRelevantInteractableIndex = -1;
    private float m_lastItemDectionTime = float.NegativeInfinity;
    private InteractionTriggerBase m_lastInteractable;
    private bool m_interactWasHeld;
    private readonly Collider[] m_hits = new Collider[64];

    public InteractionTriggerBase Interactable
        => m_mostRelevantInteractableIndex >= 0 ? m_closeInteractionTriggers[m_mostRelevantInteractableIndex] : null;

    private void Update()
    {
        UpdateWorldItemDetection();
        if (InteractHeld && !m_interactWasHeld && Interactable != null)
        {
            m_lastInteractable = Interactable;
            StartCoroutine(InteractButtonCoroutine());
        }
        m_interactWasHeld = InteractHeld;
    }

    /// <summary>The game's own reach: a 1 m sphere centred 1 m in front of the torso.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWorldItemDetection()
    {
        if (Time.time < m_lastItemDectionTime + DetectionInterval)
        {
            return;
        }
        m_lastItemDectionTime = Time.time;
        m_closeInteractionTriggers.Clear();
        var center = transform.position + Vector3.up * 0.9f + transform.forward;
        int hits = Physics.OverlapSphereNonAlloc(center, 1f, m_hits, Global.WorldItemsMask);
        for (int i = 0; i < hits; i++)
        {
            var flag = m_hits[i].GetComponent<TriggerColliderFlag>();
            var trigger = flag != null ? flag.Trigger : m_hits[i].GetComponentInParent<InteractionTriggerBase>();
            if (trigger != null && !m_closeInteractionTriggers.Contains(trigger))
            {
                m_closeInteractionTriggers.Add(trigger);
            }
        }
        FindInteractableItem();
    }

    /// <summary>The game's pick: the lowest DetectionPriority, then the smallest angle to the facing.</summary>
    private void FindInteractableItem()
    {
        m_mostRelevantInteractableIndex = -1;
        int bestPriority = int.MaxValue;
        float bestAngle = float.PositiveInfinity;
        for (int i = 0; i < m_closeInteractionTriggers.Count; i++)
        {
            var trigger = m_closeInteractionTriggers[i];
            float angle = Vector3.Angle(transform.forward, trigger.transform.position - transform.position);
            if (trigger.DetectionPriority < bestPriority || (trigger.DetectionPriority == bestPriority && angle < bestAngle))
            {
                m_mostRelevantInteractableIndex = i;
                bestPriority = trigger.DetectionPriority;
                bestAngle = angle;
            }
        }
    }

    private bool GetIsBlockedByEnvironment(Collider _collider, InteractionTriggerBase _trigger) => _trigger.BehindWall;

    /// <summary>A press released under the threshold does the basic action; held on, the hold action
    /// fires once held for the hold time; released in between, nothing.</summary>
    private IEnumerator InteractButtonCoroutine()
    {
        var trigger = m_lastInteractable;
        float start = Time.time;
        float holdTime = trigger.HoldActivationTime;
        if (holdTime < 0.4f)
        {
            holdTime = 0.4f;
        }
        while (InteractHeld && Time.time - start < 0.4f)
        {
            yield return null;
        }
        if (!InteractHeld && Time.time - start < 0.4f)
        {
            if (trigger.GetBasicCanBeTriggered(this, true))
            {
                trigger.ActivateBasicAction(this, 0);
            }
            yield break;
        }
        while (InteractHeld && Time.time - start < holdTime)
        {
            yield return null;
        }
        if (InteractHeld && trigger.GetHoldCanBeTriggered(this, true))
        {
            trigger.ActivateHoldAction(this);
        }
    }
}
