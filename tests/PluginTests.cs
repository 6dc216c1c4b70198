/*
 * Tests drive the Hex of Greed behaviour with the plugin loaded, on a clock set by hand, and check
 * how many orbs leave and what the enemy holds when they arrive. Each test gives the owner three
 * copies of item 0 and one enemy. Share runs one fixed step, and Arrive moves the clock on a
 * second, past the half-second travel, then grants every due orb.
 */
using System;
using NerfGreed;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

// The clock, the orbs in flight and the pending list are shared: each test starts anew and unloads the plugin.
public sealed class PluginTests : IDisposable
{
    private const ItemIndex Item = 0;
    private readonly Inventory owner = new Inventory();
    private readonly Inventory enemy = new Inventory();
    private readonly ShareItemsWithEnemiesBehaviour behaviour = new ShareItemsWithEnemiesBehaviour();
    private readonly NerfGreedPlugin plugin = new NerfGreedPlugin();

    public PluginTests()
    {
        Time.fixedTime = 0f;
        ItemTransferOrb.inFlight.Clear();
        owner.permanentStacks[Item] = 3;
        behaviour.body = new CharacterBody { master = new CharacterMaster { inventory = owner } };
        behaviour.enemyInventories.Add(enemy);
        plugin.SendMessage("Awake");
    }

    public void Dispose() => plugin.SendMessage("OnDestroy");

    private void Share() => behaviour.SendMessage("FixedUpdate");

    private void Arrive()
    {
        Time.fixedTime += 1f;
        ItemTransferOrb.ArriveDue();
    }

    [Fact]
    public void LoadedPluginSendsTemporaryCopiesUpToTheOwnersCountWithPendingOrbs()
    {
        enemy.permanentStacks[Item] = 1;
        Share();
        Share();
        Share();
        // Against the enemy's one copy the gap is two; the test expects the orbs in flight to
        // count toward it, so the third step sends none.
        Assert.Equal(2, ItemTransferOrb.inFlight.Count);
        Arrive();
        Assert.Equal((1, 2f), (enemy.permanentStacks[Item], enemy.temporaryStacks[Item]));
    }

    [Fact]
    public void ArrivalTrimsToTheGapAtThatMoment()
    {
        Share();
        enemy.permanentStacks[Item] = 3;
        Arrive();
        Assert.False(enemy.temporaryStacks.ContainsKey(Item));
    }

    [Fact]
    public void AnOrbPastItsDeadlineIsNoLongerPending()
    {
        enemy.permanentStacks[Item] = 2;
        Share();
        Time.fixedTime = 1.5f;
        Share();
        Assert.Single(ItemTransferOrb.inFlight);
        // The first orb, due at 0.5, was never granted; it is expected to count at 1.5 but not at
        // 1.6.
        Time.fixedTime = 1.6f;
        Share();
        Assert.Equal(2, ItemTransferOrb.inFlight.Count);
    }

    [Fact]
    public void NothingMovesWhenTargetOrOwnerIsGone()
    {
        Share();
        UnityEngine.Object.Destroy(enemy);
        Arrive();
        Assert.False(enemy.temporaryStacks.ContainsKey(Item));
        UnityEngine.Object.Destroy(owner);
        // A fresh enemy leaves the owner as the only destroyed object in this check.
        behaviour.enemyInventories[0] = new Inventory();
        Share();
        Assert.Empty(ItemTransferOrb.inFlight);
    }

    [Fact]
    public void UnloadBringsBackTheGamesUncappedPermanentCopies()
    {
        enemy.permanentStacks[Item] = 3;
        plugin.SendMessage("OnDestroy");
        Share();
        Arrive();
        // Three held plus one permanent copy from the default arrival gives 4.
        Assert.Equal(4, enemy.permanentStacks[Item]);
    }
}
