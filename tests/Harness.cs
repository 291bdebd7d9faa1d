/*
 * Provides the shared base for every test class: it loads the plug-in once for the whole run,
 * gives each test a new scene and the log written since that test began, and undoes the settings
 * the test changed. All console output is copied into one buffer, which both the log views and the
 * start-up log read from. Tests run one at a time because the scene, the buffer and the settings
 * are shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BoltActionCrits;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once for the whole run, as the example loads it, because Harmony patches
// stay for the process. Each test gets a new scene, and the settings it changes are put back.
public abstract class PluginTest : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    protected static readonly Plugin Loaded;
    protected static readonly string StartLog;
    static readonly StringBuilder Output = new StringBuilder();
    readonly int _logStart;
    readonly List<Action> _restore = new List<Action>();

    static PluginTest()
    {
        // Output is captured before the plug-in loads, so its start-up lines land in StartLog.
        Console.SetOut(new Tee(Console.Out));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // One value is written before the plug-in loads, so that the load tests can check it keeps
        // a value already in the file.
        File.WriteAllText(ConfigPath, "[Monster Reactions]\nLog Monster Reactions = true\n");
        Host.BuildScene();
        Loaded = Host.LoadPlugin();
        StartLog = Output.ToString();
    }

    protected PluginTest()
    {
        Host.BuildScene();
        _logStart = Output.Length;
    }

    // What the plug-in logged since the test began.
    protected string Log { get { lock (Output) return Output.ToString(_logStart, Output.Length - _logStart); } }
    protected static List<string> Tips { get { return HUDManager.Instance.tipsShown; } }
    protected static EnemyAI Monster(string name) { return RoundManager.Instance.SpawnedEnemies.First(ai => ai.enemyType.enemyName == name); }

    protected void Set<T>(string section, string key, T value)
    {
        // Bind hands back the entry that already exists when the key is bound, so the value given
        // as the default is only used for a key that is new.
        ConfigEntry<T> entry = Loaded.Config.Bind(section, key, value, "");
        T old = entry.Value;
        entry.Value = value;
        // Each change records the value it found, so a key set twice in one test stacks two
        // restores.
        _restore.Add(() => entry.Value = old);
    }

    /// <summary>
    /// Restoring in reverse order lets the earliest saved value win. For example, a jam chance set
    /// to 1 and then 0 goes back to 1 and then to its value before the test.
    /// </summary>
    public void Dispose() { for (int i = _restore.Count - 1; i >= 0; i--) _restore[i](); }

    sealed class Tee : TextWriter
    {
        readonly TextWriter _inner;
        public Tee(TextWriter inner) { _inner = inner; }
        public override Encoding Encoding { get { return _inner.Encoding; } }
        public override void Write(char value) { lock (Output) Output.Append(value); _inner.Write(value); }
        public override void Write(string value) { lock (Output) Output.Append(value); _inner.Write(value); }
    }
}
