// The start: does BepInEx's part (loads the plugin) and the game's (one world, frames, the
// interact button) on the stand-ins of stubs/. Settings: BepInEx/config/altalix.gathering.cfg
// under the working directory. `-- --gathering-test` starts the plugin's test harness.
using System;
using Gathering;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var player = new GameObject("Player").AddComponent<Character>();
player.IsLocalPlayer = true;
player.CarriedItemIDs.Add(2120050);

T Source<T>(string name, float x, float z, int requiredItem = 0, bool canDoBasic = false) where T : Item, new()
{
    var item = new GameObject(name);
    item.transform.position = new Vector3(x, 0f, z);
    var trigger = item.AddComponent<InteractionTriggerBase>();
    trigger.InteractionCollider = item.AddComponent<Collider>();
    trigger.InteractionCollider.size = new Vector3(0.5f, 0.5f, 0.5f);
    trigger.m_defaultTriggerManager = new EventActivator { CanDoBasic = canDoBasic };
    var parent = item.AddComponent<T>();
    trigger.ParentItem = parent;
    if (requiredItem != 0 && parent is Gatherable gatherable)
    {
        gatherable.RequiredItem = new Item { ItemID = requiredItem };
    }
    return parent;
}

Source<Gatherable>("Plant (2.5 m right)", 2.5f, 0f);
Source<Gatherable>("Ore vein (1.5 m ahead)", 0f, 1.5f, requiredItem: 2120050);
Source<TreasureChest>("Chest (1 m behind)", 0f, -1f, canDoBasic: true);
Source<Gatherable>("Fishing spot (2 m left, no harpoon)", -2f, 0f, requiredItem: 2130130);
var triggers = UnityEngine.Object.FindObjectsOfType<InteractionTriggerBase>();

const float Step = 0.02f;
InteractionTriggerBase active = null;
for (int frame = 1; frame <= 1250; frame++)
{
    // Every 5 s the interact button is held for 0.3 s.
    player.InteractHeld = frame % 250 > 0 && frame % 250 <= 15;
    Engine.Frame(Step);
    if (player.Interactable != active)
    {
        active = player.Interactable;
        Console.WriteLine($"{Time.time,5:0.00} s  active: {(active != null ? active.name : "none")}");
    }
    if (frame % 250 == 16)
    {
        string fired = "no action";
        foreach (var trigger in triggers)
        {
            if (trigger.BasicActivations + trigger.HoldActivations > 0)
            {
                fired = $"{(trigger.HoldActivations > 0 ? "hold" : "basic")} action on {trigger.name}";
            }
            trigger.BasicActivations = trigger.HoldActivations = 0;
        }
        Console.WriteLine($"{Time.time,5:0.00} s  held 0.3 s: {fired}");
        Console.WriteLine($"{Time.time,5:0.00} s  facing {player.transform.forward}");
        // The player faces +z again before the next press.
        player.transform.rotation = Quaternion.identity;
    }
}
