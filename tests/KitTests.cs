/*
 * Tests the starter-kit plug-in end to end through the host wrapper in HostTest: each test writes
 * config lines and starts a fresh host, feeds text commands, and asserts on the printed log. "wait
 * N" advances simulated time, so the asserted counts pin down timing. Run clears earlier output,
 * so each assertion sees only its own commands' lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class KitTests : HostTest
{
    /// <summary>
    /// Puts the database item with this id into the slot with new instance data; the id must be
    /// present in itemLookup.
    /// </summary>
    static void Hold(ItemSlot slot, ushort id) { slot.SetItem(ItemDatabase.Instance.itemLookup[id], new ItemInstanceData(Guid.NewGuid())); }

    [Fact]
    public void LoadBindsSettingsAndHooksReachThePlugin()
    {
        string log = Start("[StarterKit]", "RepeatOnCampfire = true", "AutoRekitRevive = true");
        Assert.Contains("[Info:JalnoNex] JalnoNex 1.0.0 loaded. Menu key: F5", log);
        string cfg = File.ReadAllText(ConfigPath);
        Assert.Contains("Menu Key = F5", cfg);
        Assert.Contains("BackpackSlot4ItemID = 0", cfg);
        Assert.Contains("RepeatOnCampfire = True", cfg);
        // The run-start kit is handed during these six seconds; its output is discarded so the
        // next asserts see only hook-driven handouts.
        Run("island", "wait 6");
        // The Harmony patches hand a lit campfire and a death to the plug-in.
        Assert.Contains("handed the starter kit to Me", Run("light", "wait 11"));
        Assert.Contains("handed the starter kit to Me", Run("die Me", "revive Me", "wait 11"));
    }

    [Fact]
    public void RunStartServesEveryoneOnceAfterTheJoinDelay()
    {
        Start();
        Run("join Ann", "join Bob", "island");
        // No one is served four seconds after the run starts, but everyone is served by twelve, so
        // the join delay falls between the two.
        Assert.DoesNotContain("handed", Run("wait 4"));
        string log = Run("wait 8");
        // The trailing newline makes each name match only its own line.
        foreach (string name in new[] { "Me", "Ann", "Bob" }) Assert.Equal(1, Count(log, "handed the starter kit to " + name + "\n"));
        Assert.DoesNotContain("handed", Run("wait 20"));
        Assert.Contains("handed the starter kit to Cid", Run("join Cid", "wait 12"));
        // Returning to the lobby and starting a new run serves all four players again.
        Assert.Equal(4, Count(Run("lobby", "wait 6", "island", "wait 12"), "handed the starter kit"));
    }

    [Fact]
    public void OnlyTheHostServesAndOnlyAwakeFreeRealPlayers()
    {
        Start();
        // While in client mode nothing is handed out. The carried Cid, the carrying Dan, the
        // unconscious Eve and the bot are all skipped once hosting resumes, leaving Me and Ann.
        Run("join Ann", "join Robo bot", "join Cid", "join Dan", "join Eve", "island", "client");
        Host.Find("Cid").data.carrier = Host.Find("Dan");
        Host.Find("Dan").data.carriedPlayer = Host.Find("Cid");
        Host.Find("Eve").data.fullyConscious = false;
        Assert.DoesNotContain("handed", Run("wait 12"));
        string log = Run("host", "wait 12");
        Assert.Equal(2, Count(log, "handed the starter kit"));
        Assert.Contains("to Me", log);
        Assert.Contains("to Ann", log);
    }

    [Fact]
    public void AScanServesFourAndTheRestHalfASecondLater()
    {
        Start();
        Run("join A", "join B", "join C", "join D", "join E", "island");
        // Six players are present: four are served on the first scan and the remaining two on the
        // next, half a second later.
        Assert.Equal(4, Count(Run("wait 5.1"), "handed"));
        Assert.Equal(2, Count(Run("wait 0.5"), "handed"));
    }

    [Fact]
    public void TheKitFillsPocketsBackItemAndItsSlotsWithinTheKindsCapacity()
    {
        Start("[StarterKit]", "PocketSlot1ItemID = -1", "PocketSlot3ItemID = 25", "BackpackKind = 2",
            "BackpackSlot2ItemID = 65", "BackpackSlot3ItemID = 30");
        // The window first draws the back tile while the item database is still empty.
        Dictionary<ushort, Item> loaded = new Dictionary<ushort, Item>(ItemDatabase.Instance.itemLookup);
        // The first F5 press runs against an empty database. The finally block restores the items
        // even if it throws, so the rest of the test sees them.
        ItemDatabase.Instance.itemLookup.Clear();
        try { Run("key F5"); }
        finally { foreach (KeyValuePair<ushort, Item> e in loaded) ItemDatabase.Instance.itemLookup[e.Key] = e.Value; }
        Run("key F5");
        string log = Run("island", "wait 12");
        // Everything fits into slots, so one inventory sync is sent and nothing is spawned.
        // BackpackSlot3 is dropped because kind 2 gives a two-slot Fannypack.
        Assert.Equal(1, Count(log, "RPC SyncInventoryRPC to Others on Me: byte[59], False"));
        Assert.DoesNotContain("InstantiateItemRoom", log);
        Assert.Contains("Me: pockets Airline Food | - | FirstAidKit; back Fannypack: - | RopeSpool\n", Run("inv Me"));
    }

    [Fact]
    public void KitItemsWhoseSlotHoldsAnotherItemAreSpawnedInFront()
    {
        Start("[StarterKit]", "PocketSlot1ItemID = -1", "PocketSlot2ItemID = 25", "BackpackSlot4ItemID = 30");
        Player me = Host.Find("Me").player;
        Hold(me.itemSlots[0], 30);
        Hold(me.itemSlots[1], 25);
        // A worn Fannypack carries two slots, so the kit's fourth back slot spills too.
        Hold(me.backpackSlot, 7);
        me.backpackSlot.backpackType = BackpackSlot.BackpackType.Fannypack;
        me.backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.Backpack);
        string log = Run("island", "wait 12");
        // Pocket 1 already holds another item, and back slot 4 exceeds the Fannypack's two slots.
        // Both kit items are spawned in front, each with its own kinematic RPC.
        Assert.Contains("InstantiateItemRoom Airline Food at (2.78, 1.30, 1.20)", log);
        Assert.Contains("InstantiateItemRoom EnergyDrink at (3.22, 1.30, 1.20)", log);
        Assert.Equal(2, Count(log, "RPC SetKinematicRPC to AllBuffered"));
        Assert.Contains("handed the starter kit to Me (2 placed in front", log);
        Assert.Contains("Me: pockets EnergyDrink | FirstAidKit | -; back Fannypack: - | -\n", Run("inv Me"));
    }

    [Fact]
    public void NoNewBackItemWhileTheLastOneLiesWithinTenMetres()
    {
        Start();
        Run("join Ann", "island", "wait 12", "drop Me 5", "drop Ann 30", "lobby", "wait 6", "island");
        string log = Run("wait 12");
        // Me's last back item lies 5 m away, inside the ten-metre range, so Me gets none. Ann's
        // lies at 30 m, so Ann gets a new one.
        Assert.Contains("no backpack handed out - the last one is lying 5 m away", log);
        Assert.Contains("back -", Run("inv Me"));
        Assert.Contains("back Backpack", Run("inv Ann"));
    }

    [Fact]
    public void ALitCampfireRearmsAfterFiveSecondsTwoAScan()
    {
        Start("[StarterKit]", "RepeatOnCampfire = true");
        Run("join Ann", "join Bob", "island", "wait 12", "light");
        // Three players are present. Nothing is handed within five seconds of lighting; then two
        // are served, and the third half a second later.
        Assert.DoesNotContain("handed", Run("wait 5"));
        Assert.Equal(2, Count(Run("wait 3.2"), "handed"));
        Assert.Equal(1, Count(Run("wait 0.5"), "handed"));
    }

    [Fact]
    public void ARevivedPlayerIsServedAgainOnceAwake()
    {
        Start("[StarterKit]", "AutoRekitRevive = true");
        Run("join Ann", "join Bob", "island", "wait 12", "die Ann", "zombify Bob");
        // While Ann is dead and Bob zombified neither is served. After revival each is served
        // once, and Me is untouched.
        Assert.DoesNotContain("handed", Run("wait 12"));
        string log = Run("revive Ann", "revive Bob", "wait 12");
        Assert.Equal(2, Count(log, "handed the starter kit"));
        Assert.DoesNotContain("to Me", log);
    }

    [Fact]
    public void SettingsAreReadBackAtTheNextStartAndTheKindIsClamped()
    {
        Start("[StarterKit]", "BackpackKind = 9", "PocketSlot2ItemID = 25");
        Assert.Contains("BackpackKind = 4", File.ReadAllText(ConfigPath));
        // A second host on the same root reads back the clamped kind 4, which gives a Rocketpack.
        Host = new Host(Root);
        Assert.Contains("Me: pockets - | FirstAidKit | -; back Rocketpack\n", Run("island", "wait 12", "inv Me"));
    }
}
