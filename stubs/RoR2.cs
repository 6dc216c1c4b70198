// Stand-in for the game (a host, not served here): inventories, the Hex of Greed behaviour and the item orbs.
using System;
using System.Collections.Generic;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { }

    public class Inventory : UnityEngine.Object
    {
        public readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
        public readonly Dictionary<ItemIndex, float> temporaryStacks = new Dictionary<ItemIndex, float>();

        public int GetItemCountTotal(ItemIndex itemIndex) => permanentStacks.GetValueOrDefault(itemIndex) + Mathf.CeilToInt(temporaryStacks.GetValueOrDefault(itemIndex));

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountTotal(itemIndex);
    }

    public class CharacterBody : UnityEngine.Object
    {
        public CharacterMaster master;
    }

    public class CharacterMaster : UnityEngine.Object
    {
        public Inventory inventory;
    }
}

namespace RoR2.Items
{
    public class ShareItemsWithEnemiesBehaviour : MonoBehaviour
    {
        public CharacterBody body;
        public readonly List<Inventory> enemyInventories = new List<Inventory>();

        // Each fixed step, every enemy is sent one permanent copy of each item the owner holds.
        private void FixedUpdate()
        {
            foreach (var enemy in enemyInventories)
            {
                foreach (var itemIndex in body.master.inventory.permanentStacks.Keys)
                {
                    ItemTransferOrb.DispatchItemTransferOrb(new ItemTransferOrb.DispatchArgs { inventoryToGrantTo = enemy, itemIndex = itemIndex, permanentCount = 1, travelDuration = 0.5f });
                }
            }
        }
    }
}

namespace RoR2.Orbs
{
    public class ItemTransferOrb
    {
        // The orbs on their way, which the host makes arrive with ArriveDue.
        public static readonly List<ItemTransferOrb> inFlight = new List<ItemTransferOrb>();
        public float tempStack;
        private DispatchArgs args;
        private float arrivalTime;

        public Inventory inventoryToGrantTo => args.inventoryToGrantTo;

        public ItemIndex itemIndex => args.itemIndex;

        public struct DispatchArgs
        {
            public Inventory inventoryToGrantTo;
            public ItemIndex itemIndex;
            public int permanentCount;
            public int rentalCount;
            public float temporaryCount;
            public float travelDuration;
            public Action<ItemTransferOrb> onArrivalBehavior;
        }

        public static ItemTransferOrb DispatchItemTransferOrb(DispatchArgs args)
        {
            var orb = new ItemTransferOrb
            {
                tempStack = args.temporaryCount,
                args = args,
                arrivalTime = Time.fixedTime + args.travelDuration,
            };
            inFlight.Add(orb);
            return orb;
        }

        public static void DefaultOnArrivalBehavior(ItemTransferOrb orb)
        {
            var inventory = orb.inventoryToGrantTo;
            inventory.permanentStacks[orb.itemIndex] = inventory.permanentStacks.GetValueOrDefault(orb.itemIndex) + orb.args.permanentCount;
            inventory.temporaryStacks[orb.itemIndex] = inventory.temporaryStacks.GetValueOrDefault(orb.itemIndex) + orb.tempStack;
        }

        public static void ArriveDue()
        {
            foreach (var orb in inFlight.FindAll(x => x.arrivalTime <= Time.fixedTime))
            {
                inFlight.Remove(orb);
                (orb.args.onArrivalBehavior ?? DefaultOnArrivalBehavior)(orb);
            }
        }
    }
}
