using System.IO;
using Xunit;

public class KitTests : HostTest
{
    [Fact]
    public void LoadBindsSettingsAndHooksReachThePlugin()
    {
        string log = Start("[StarterKit]", "RepeatOnCampfire = true", "AutoRekitRevive = true");
        Assert.Contains("[Info:JalnoNex] JalnoNex 1.0.0 loaded. Menu key: F5", log);
        string cfg = File.ReadAllText(ConfigPath);
        Assert.Contains("Menu Key = F5", cfg);
        Assert.Contains("BackpackSlot4ItemID = 0", cfg);
        Assert.Contains("RepeatOnCampfire = True", cfg);
        Run("island", "wait 6");
        // The Harmony patches hand a lit campfire and a death to the plug-in.
        Assert.Contains("handed the starter kit to Me", Run("light", "wait 11"));
        Assert.Contains("handed the starter kit to Me", Run("die Me", "revive Me", "wait 11"));
    }
}
