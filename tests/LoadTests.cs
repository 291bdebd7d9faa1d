/*
 * Reads back the settings file and the start-up log written when the shared harness loaded the
 * plug-in. It checks that every setting is written with its default, that a value already in the
 * file is kept, and that every hook reports itself active without a warning or an error.
 */
using System.IO;
using System.Linq;
using Xunit;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadWritesEverySettingWithItsDefaultAndReadsTheValueAlreadyInTheFile()
    {
        string section = "";
        // The Select walks the lines in order and remembers the last section header, so each key
        // becomes "[Section]Name" and lines from different sections cannot clash.
        var settings = File.ReadAllLines(ConfigPath)
            .Select(l => l.StartsWith("[") ? (section = l) : l).Where(l => !l.StartsWith("#") && l.Contains(" = "))
            .ToDictionary(l => section + l.Substring(0, l.IndexOf(" = ")), l => l.Substring(l.IndexOf(" = ") + 3));

        Assert.Equal(42, settings.Count);
        Assert.Equal("3.5", settings["[Bolt-Action Rifle]Average Damage"]);
        Assert.Equal("x18,revolver", settings["[Jamming]Weapon Ids"]);
        Assert.Equal("true", settings["[Flame Thrower]Ramping Burn"]);
        Assert.Equal("Vanilla", settings["[Audio Fix]Swap Sound Style"]);
        Assert.Equal("true", settings["[Monster Reactions]Log Monster Reactions"]);
        // The file held true and the default given here is false, so true shows that the value
        // from the file won.
        Assert.True(Loaded.Config.Bind("Monster Reactions", "Log Monster Reactions", false, "").Value);
    }

    [Fact]
    public void StartUpShowsEveryHookActiveWithNoErrorOrWarning()
    {
        foreach (string line in new[] { "Weapon swap sound fix active (2/2 hooks", "Monster reactions active: ", "Rifle active: ",
            "Gun audio fix active.", "Flame crits active: ", "Jamming active: ", "Flame overheat active: ", "Crit popup active.",
            "Flame range x1.5 active (4/4 hooks, visuals on)." })
            Assert.Contains("[Info   :BetterArmoryPlus] " + line, StartLog);
        Assert.DoesNotContain("[Warning", StartLog);
        Assert.DoesNotContain("[Error", StartLog);
    }
}
