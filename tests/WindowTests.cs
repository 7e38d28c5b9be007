/*
 * Drives the in-game window through a scripted host. Each test starts a session with Start and
 * sends text commands through Run: keys, clicks by label or by coordinates, waits and player
 * joins. It then checks the controls the engine recorded as drawn and the values written to the
 * config file. The small helpers find a control by text or tooltip, list the picker's buttons, hit
 * a tile's clear badge and read a setting back. Assertions read state only after Run returns, so
 * they depend on the order of the commands before them.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class WindowTests : HostTest
{
    /// <summary>
    /// Returns the first drawn control whose text or tooltip matches, or null when none does; tests
    /// use the null to assert that something is gone.
    /// </summary>
    static Engine.DrawnControl Shown(string text) { return Engine.Drawn.Find(d => d.text == text || d.tooltip == text); }

    static List<string> PickerItems()
    {
        // Only their 54-pixel width tells picker entries apart from other buttons, and their names
        // come from tooltips, in draw order.
        return Engine.Drawn.FindAll(d => d.kind == "button" && d.rect.width == 54f).ConvertAll(d => d.tooltip);
    }

    // A click on the clear badge in a tile's top-right corner.
    string ClickBadge(string tile)
    {
        // Example: a tile at x 100 with width 60 and y 40 gets a click at 148, 52.
        Rect r = Shown(tile).rect;
        return Run("click " + (r.xMax - 12f) + " " + (r.y + 12f));
    }

    string Setting(string key)
    {
        // Matches lines of the form "key = value" and returns everything after " = "; the first
        // match wins, and a missing key gives null.
        foreach (string line in File.ReadAllLines(ConfigPath))
            if (line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        return null;
    }

    [Fact]
    public void TheMenuKeyTogglesTheWindowOncePerPressAndFreesInputAndCursor()
    {
        Start();
        CharacterInput input = Host.Find("Me").GetComponent<CharacterInput>();
        // One frame of waiting lets the cursor state settle before the screen dump.
        Assert.Contains("cursor Locked, hidden", Run("wait 1", "screen"));
        Assert.Contains("box \"JalnoNex\"", Run("key F5", "screen"));
        Assert.Contains("cursor None, shown", Run("wait 1", "screen"));
        // While the window is open, the jump press must not reach the character.
        Run("key Space");
        Assert.False(input.jumpWasPressed);
        Run("key F5");
        Assert.Empty(Engine.Drawn);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Run("key Space");
        Assert.True(input.jumpWasPressed);
        Run("wait 1", "key F5", "click Close");
        Assert.Empty(Engine.Drawn);
    }

    [Fact]
    public void TheConfiguredMenuKeyIsUsedAndNoneFallsBackToF5()
    {
        Assert.Contains("Menu key: F6", Start("[Hotkey]", "Menu Key = F6"));
        Run("key F5");
        Assert.Empty(Engine.Drawn);
        Run("key F6");
        Assert.NotEmpty(Engine.Drawn);
        // A fresh Host is needed for the rewritten config to be read, and None must fall back to
        // F5.
        File.WriteAllText(ConfigPath, "[Hotkey]\nMenu Key = None\n");
        Host = new Host(Root);
        Run("key F5");
        Assert.NotEmpty(Engine.Drawn);
    }

    [Fact]
    public void APickedItemGoesIntoItsSlotAndTheBadgeClearsIt()
    {
        Start();
        Run("key F5", "click empty");
        Assert.NotNull(Shown("Filter"));
        Run("click Airline Food");
        // Picking an entry stores -1 in the first pocket slot and closes the picker.
        Assert.Equal("-1", Setting("PocketSlot1ItemID"));
        Assert.Null(Shown("Filter"));
        Assert.Same(ItemDatabase.Instance.itemLookup[0].UIData.icon, Shown("Airline Food").image);
        ClickBadge("Airline Food");
        Assert.Equal("0", Setting("PocketSlot1ItemID"));
        Assert.Null(Shown("Filter"));
    }

    [Fact]
    public void ThePickerHidesSortsRenamesAndFilters()
    {
        Start();
        Run("key F5", "click empty");
        // The expected list is in the window's own order and with its renamed labels, and hidden
        // items are absent.
        Assert.Equal(new[] { "First-Aid Kit", "Energy Drink", "Berrynana (Berrynana Blue)", "Berrynana (Berrynana Pink)", "Blue Berrynana Peel",
            "Airline Food", "Backpack", "Fannypack", "Jetpack", "Rocketpack", "Rope Spool", "Anti-Rope Spool", "Warpsketball" }, PickerItems());
        Rect field = Engine.Drawn.Find(d => d.kind == "field").rect;
        // The click inside the field focuses it before typing, and ROPE matching mixed-case names
        // shows the filter ignores case.
        Run("click " + (field.x + 5f) + " " + (field.y + 5f), "type ROPE");
        Assert.Equal(new[] { "Rope Spool", "Anti-Rope Spool" }, PickerItems());
    }

    [Fact]
    public void TheBackTileChoosesTheKindClearsSlotsBeyondItAndItsBadgeTurnsItOff()
    {
        Start("[StarterKit]", "BackpackSlot2ItemID = 65", "BackpackSlot3ItemID = 30");
        Run("key F5", "click Backpack");
        foreach (string kind in new[] { "Fannypack", "Jetpack", "Rocketpack" }) Assert.NotNull(Shown(kind));
        Run("click Fannypack");
        Assert.Equal("2", Setting("BackpackKind"));
        // Fannypack keeps slot 2 but clears slot 3.
        Assert.Equal("65", Setting("BackpackSlot2ItemID"));
        Assert.Equal("0", Setting("BackpackSlot3ItemID"));
        Assert.NotNull(Shown("In the fannypack"));
        ClickBadge("Fannypack");
        Assert.Equal("False", Setting("GiveBackpack"));
        Assert.Null(Shown("In the fannypack"));
        Assert.Null(Shown("Jetpack"));
        // Turning the back item on again through Jetpack clears slot 2 as well.
        Run("click no back item", "click Jetpack");
        Assert.Equal("True", Setting("GiveBackpack"));
        Assert.Equal("0", Setting("BackpackSlot2ItemID"));
    }

    [Fact]
    public void TheRekitRowsFlipTheirSettings()
    {
        Start();
        Run("key F5", "click OFF");
        // FindLast picks the second OFF row, because the first was already clicked by label.
        Rect second = Engine.Drawn.FindLast(d => d.text == "OFF").rect;
        Run("click " + (second.x + 5f) + " " + (second.y + 5f));
        Assert.Equal("True", Setting("RepeatOnCampfire"));
        Assert.Equal("True", Setting("AutoRekitRevive"));
        Assert.Equal(2, Engine.Drawn.FindAll(d => d.text == "ON").Count);
        Run("click ON");
        Assert.Equal("False", Setting("RepeatOnCampfire"));
    }

    [Fact]
    public void APlayerButtonHandsThatPlayerTheKitAndMarksThemServed()
    {
        Start();
        Run("join Ann", "join Bartholomew_the_Brave", "join Cid", "island", "wait 1", "die Cid", "key F5");
        // The long name is cut to eight characters plus an ellipsis, and the dead player's button
        // is disabled.
        Assert.NotNull(Shown("Bartholo…"));
        Assert.False(Shown("Cid").enabled);
        Assert.Contains("handed the starter kit to Ann", Run("click Ann"));
        Assert.NotNull(Shown("Ann received the kit"));
        // Twelve seconds later the kit reaches Me but is not given to the served Ann again.
        string log = Run("wait 12");
        Assert.Contains("to Me", log);
        Assert.DoesNotContain("to Ann", log);
        Run("client", "wait 1");
        Assert.NotNull(Shown("Only the host can hand out kits."));
        // Player buttons are the 26-pixel-tall ones, and a client must see none of them enabled.
        Assert.DoesNotContain(Engine.Drawn, d => d.kind == "button" && d.rect.height == 26f && d.enabled);
    }

    [Fact]
    public void TheWarpsketballIconIsARecolouredCopy()
    {
        Start();
        Run("key F5", "click empty");
        Texture2D plain = ItemDatabase.Instance.itemLookup[20].UIData.icon;
        Texture2D warp = (Texture2D)Shown("Warpsketball").image;
        Assert.NotSame(plain, warp);
        Color[] px = warp.GetPixels();
        Assert.Equal(0f, px[0].a);
        // The brightest part of the ball takes the light blue, a dark seam the glow bands.
        Color ball = px[2 * 16 + 5];
        // The index is y * 16 + x, so this reads row 2, column 5 of the 16-wide icon.
        Assert.Equal(new[] { 0.2f, 0.27f, 0.68f, 1f }, new[] { ball.r, ball.g, ball.b, ball.a }, new Tolerance());
        Color seam = px[8 * 16 + 7];
        Assert.True(seam.g > 0.5f && seam.a == 1f);
    }

    sealed class Tolerance : IEqualityComparer<float>
    {
        /// <summary>
        /// The 0.01 margin absorbs small rounding in the stored channel values.
        /// </summary>
        public bool Equals(float a, float b) { return System.Math.Abs(a - b) < 0.01f; }
        /// <summary>
        /// A constant hash keeps values that are equal within the margin consistent with Equals.
        /// </summary>
        public int GetHashCode(float f) { return 0; }
    }
}
