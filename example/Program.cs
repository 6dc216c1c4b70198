// Does the host's part: an owner of Hex of Greed, two enemies, the plugin and three seconds of fixed steps.
using System;
using System.Collections.Generic;
using NerfGreed;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;

// The owner holds three permanent copies of item 0 and one of item 1; ItemIndex names no values,
// so the indices are casts.
var owner = new Inventory { permanentStacks = { [(ItemIndex)0] = 3, [(ItemIndex)1] = 1 } };
var enemies = new[] { new Inventory(), new Inventory { permanentStacks = { [(ItemIndex)0] = 2 } } };
var behaviour = new ShareItemsWithEnemiesBehaviour
{
    body = new CharacterBody { master = new CharacterMaster { inventory = owner } },
    enemyInventories = { enemies[0], enemies[1] },
};
var plugin = new NerfGreedPlugin();
plugin.SendMessage("Awake");
// Twelve steps run, from 0 to 2.75; orbs sent at 2.5 or later are due at 3.0 or later, so they are
// never granted.
for (Time.fixedTime = 0f; Time.fixedTime < 3f; Time.fixedTime += 0.25f)
{
    behaviour.SendMessage("FixedUpdate");
    ItemTransferOrb.ArriveDue();
}

plugin.SendMessage("OnDestroy");
// Items an enemy never received print as 0 through GetValueOrDefault.
foreach (var (itemIndex, count) in owner.permanentStacks)
{
    foreach (var enemy in enemies)
    {
        Console.WriteLine($"item {(int)itemIndex}: owner {count}, enemy permanent {enemy.permanentStacks.GetValueOrDefault(itemIndex)}, temporary {enemy.temporaryStacks.GetValueOrDefault(itemIndex)}");
    }
}
