/*
 * Redirects the item-orb dispatch inside ShareItemsWithEnemiesBehaviour.FixedUpdate through
 * DispatchShare. DispatchShare caps each share at the owner's effective count of that item, minus
 * what the target already holds and minus what is still in flight to it. Orbs that have been sent
 * are tracked in a static pending list. Entries leave the list when their orb arrives, when the
 * orb or its target is gone, or one second after the travel time ends. On arrival, OnShareArrived
 * checks the cap again before granting anything. Awake installs the hook, and OnDestroy removes it
 * and clears the list.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;

namespace NerfGreed
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class NerfGreedPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "lanmerio.NerfGreed";
        public const string PluginName = "NerfGreed";
        public const string PluginVersion = "1.0.2";

        private static ManualLogSource log;
        /// <summary>
        /// Shared by every behaviour instance, so orbs sent to one target by different owners all
        /// count against the same cap.
        /// </summary>
        private static readonly List<PendingShare> pendingShares = new List<PendingShare>();
        private ILHook fixedUpdateHook;

        private void Awake()
        {
            log = Logger;

            var fixedUpdate = typeof(ShareItemsWithEnemiesBehaviour).GetMethod(
                "FixedUpdate",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fixedUpdate == null)
            {
                log.LogError("Couldn't find ShareItemsWithEnemiesBehaviour.FixedUpdate; Hex of Greed is unchanged.");
                return;
            }

            // The hook is kept so OnDestroy can dispose it and restore the original method.
            fixedUpdateHook = new ILHook(fixedUpdate, ReplaceOrbDispatch);
        }

        private void OnDestroy()
        {
            fixedUpdateHook?.Dispose();
            fixedUpdateHook = null;
            pendingShares.Clear();
        }

        private static void ReplaceOrbDispatch(ILContext il)
        {
            var vanillaDispatch = typeof(ItemTransferOrb).GetMethod(
                nameof(ItemTransferOrb.DispatchItemTransferOrb),
                new[] { typeof(ItemTransferOrb.DispatchArgs) });
            var cursor = new ILCursor(il);
            // Only the first matching call is replaced.
            if (!cursor.TryGotoNext(MoveType.Before, x => x.MatchCall(vanillaDispatch)))
            {
                log.LogError("Couldn't find the item orb dispatch in ShareItemsWithEnemiesBehaviour.FixedUpdate; Hex of Greed is unchanged.");
                return;
            }

            // Removing the call leaves DispatchArgs on the stack. Pushing the behaviour supplies
            // DispatchShare's second argument.
            cursor.Remove();
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Call, typeof(NerfGreedPlugin).GetMethod(
                nameof(DispatchShare),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        }

        private static ItemTransferOrb DispatchShare(ItemTransferOrb.DispatchArgs args, ShareItemsWithEnemiesBehaviour behaviour)
        {
            var ownerBody = behaviour.body;
            var ownerMaster = ownerBody ? ownerBody.master : null;
            var ownerInventory = ownerMaster ? ownerMaster.inventory : null;
            var targetInventory = args.inventoryToGrantTo;

            if (!ownerInventory || !targetInventory)
            {
                return null;
            }

            var itemIndex = args.itemIndex;
            var currentCount = targetInventory.GetItemCountTotal(itemIndex);
            var pendingCount = CountPending(targetInventory, itemIndex);
            var ownerCount = ownerInventory.GetItemCountEffective(itemIndex);
            // Example: the owner has 5, the target has 2 and 1 is pending, so 2 more are allowed.
            // A request of 3 permanent items becomes min(3, 2) = 2.
            var remainingNeeded = ownerCount - currentCount - pendingCount;
            var requestedTotal = Mathf.Min(args.permanentCount + args.rentalCount + Mathf.CeilToInt(args.temporaryCount), remainingNeeded);
            if (requestedTotal <= 0)
            {
                return null;
            }

            // Whatever is allowed is sent as temporary stacks only. Permanent and rental counts
            // are dropped.
            args.permanentCount = 0;
            args.rentalCount = 0;
            args.temporaryCount = requestedTotal;
            // The lambda captures the owner's inventory so the cap can be rechecked when the orb
            // lands.
            args.onArrivalBehavior = orb => OnShareArrived(orb, ownerInventory);

            var dispatched = ItemTransferOrb.DispatchItemTransferOrb(args);
            pendingShares.Add(new PendingShare
            {
                orb = dispatched,
                expiresAt = Time.fixedTime + args.travelDuration + 1f,
            });
            return dispatched;
        }

        private static void OnShareArrived(ItemTransferOrb orb, Inventory ownerInventory)
        {
            // Removed before any early return, so the entry goes away even when nothing is
            // granted.
            RemovePending(orb);

            var targetInventory = orb.inventoryToGrantTo;
            if (!ownerInventory || !targetInventory)
            {
                return;
            }

            var currentCount = targetInventory.GetItemCountTotal(orb.itemIndex);
            var remainingNeeded = ownerInventory.GetItemCountEffective(orb.itemIndex) - currentCount;
            // Example: if the owner now has 3 and the target has 2, an orb carrying 2 is trimmed
            // to 1.
            orb.tempStack = Mathf.Min(orb.tempStack, remainingNeeded);
            if (orb.tempStack <= 0f)
            {
                return;
            }

            ItemTransferOrb.DefaultOnArrivalBehavior(orb);
        }

        private static int CountPending(Inventory targetInventory, ItemIndex itemIndex)
        {
            var count = 0;
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (var i = pendingShares.Count - 1; i >= 0; i--)
            {
                var pending = pendingShares[i];
                // Stale entries are pruned here, during counting.
                if (pending.orb == null || !pending.orb.inventoryToGrantTo || Time.fixedTime > pending.expiresAt)
                {
                    pendingShares.RemoveAt(i);
                    continue;
                }

                if (pending.orb.inventoryToGrantTo == targetInventory && pending.orb.itemIndex == itemIndex)
                {
                    // Rounded up to match the rounding of temporaryCount at dispatch.
                    count += Mathf.CeilToInt(pending.orb.tempStack);
                }
            }

            return count;
        }

        private static void RemovePending(ItemTransferOrb orb)
        {
            for (var i = pendingShares.Count - 1; i >= 0; i--)
            {
                if (pendingShares[i].orb == orb)
                {
                    pendingShares.RemoveAt(i);
                    // Each orb is added once, so the search stops at the first match.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Pairs an in-flight orb with the fixed-time point after which it stops counting as pending.
    /// </summary>
    internal struct PendingShare
    {
        public ItemTransferOrb orb;
        public float expiresAt;
    }
}
