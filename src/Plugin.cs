/*
 * Loads once through BepInEx, finds the armory assembly by its simple name and uses Harmony to
 * patch that assembly's weapon methods through reflection. The patches add rifle and revolver
 * damage rolls with crits, ramping and critting flamethrower burn ticks, gun jamming, flamethrower
 * overheat, preloading and repair of gun sound clips, a crossfaded flame sound loop, a longer and
 * wider flame reach done by rewriting float literals, and faster flame particles. Each feature
 * looks up its own members and is patched only when all of them exist; otherwise it logs and stays
 * off while the rest keep working. Per-object state sits in static dictionaries keyed by identity
 * hashes, and every timer reads one shared Stopwatch. Flame damage works by overwriting a static
 * damage property in a prefix and restoring it in a finalizer, with the original value carried in
 * __state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BoltActionCrits
{
    /// <summary>
    /// BepInDependency with default flags makes the dependency hard: BepInEx loads that plugin
    /// first and does not load this one without it, which is why Awake can expect the armory
    /// assembly to be present already.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.y4ngz.betterarmory")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id, so every patch applied in Awake is owned by this
        /// id.
        /// </summary>
        public const string Guid = "pelmetix.boltactioncrits";
        public const string Name = "BetterArmoryPlus";
        public const string Version = "1.0.1";
        /// <summary>
        /// These are static because Harmony calls the patch methods as static methods with no
        /// plugin instance; Awake fills them before any patch is applied.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LogCrits;
        internal static ConfigEntry<float> RifleAvgDamage;
        internal static ConfigEntry<float> RifleCritChance;
        internal static ConfigEntry<float> RifleCritMult;
        internal static ConfigEntry<float> FlameCritChance;
        internal static ConfigEntry<float> FlameCritMult;
        /// <summary>
        /// Set in Awake from the weapon config type and read by ForcePostfix to tell the revolver
        /// and the rifle apart; the rifle patch is applied only when it is found.
        /// </summary>
        internal static FieldInfo IdField;
        internal static ConfigEntry<bool> FixGunAudio;
        internal static ConfigEntry<bool> AudioDiagnostics;
        internal static ConfigEntry<float> FlameRangeMult;
        internal static ConfigEntry<float> RevolverCritChance;
        internal static ConfigEntry<float> RevolverCritMult;
        internal static ConfigEntry<float> JamChance;
        internal static ConfigEntry<float> OverheatSeconds;
        internal static ConfigEntry<float> OverheatLockout;
        internal static ConfigEntry<bool> ShowCritPopup;
        /// <summary>
        /// Compared case-insensitively against weapon ids in both ForcePostfix and HitEnemyPostfix.
        /// </summary>
        const string RifleId = "kar98k";

        internal static ConfigEntry<bool> FlameRamp;
        internal static ConfigEntry<bool> FlameRampLog;
        internal static ConfigEntry<bool> SmoothFlameLoop;
        internal static ConfigEntry<bool> OrangeFlame;
        internal static ConfigEntry<bool> FlameWalls;
        internal static ConfigEntry<float> FlameGlow;
        internal static ConfigEntry<float> FlameCustomLength;
        internal static ConfigEntry<float> FlameRampStep;
        internal static ConfigEntry<float> FlameRampCap;
        internal static ConfigEntry<float> FlameWidthMult;
        internal static ConfigEntry<float> FlameVisualMult;
        internal static ConfigEntry<float> FlameRampGrace;
        internal static ConfigEntry<string> JamWeapons;
        /// <summary>
        /// Read only by ShotAudioPostfix, so when it is missing the shot source diagnostics do
        /// nothing but the clip loading still runs.
        /// </summary>
        static FieldInfo ShotAudioField;
        /// <summary>
        /// Static method invoked with a config id string; RepairFromPrefab takes the component of
        /// the same type from its result as the template to copy clips from.
        /// </summary>
        static MethodInfo PrefabForMethod;
        /// <summary>
        /// Accessed with a null target in GetValue and SetValue, so it is static and shared by
        /// every flame tick; FlamePrefix overwrites it and FlameFinalizer puts the saved value
        /// back.
        /// </summary>
        internal static PropertyInfo FlameDamageProp;
        /// <summary>
        /// Invoked by PlayOn with a clip and 1f; since the same method is patched with
        /// LocalClipPrefix, clips played this way also pass through the load check.
        /// </summary>
        static MethodInfo PlayLocalMethod;
        /// <summary>
        /// Invoked with 0.8f after a jam is cleared on a full magazine, in place of the skipped
        /// reload.
        /// </summary>
        static MethodInfo HoldFireGateMethod;
        /// <summary>
        /// Assigned only after the overheat patches succeed; FlameUpdatePostfix invokes it with
        /// false to stop the flame on overheat.
        /// </summary>
        static MethodInfo SetLocalUseMethod;
        /// <summary>
        /// Read every Update to decide whether heat builds or cools; the overheat patches are
        /// applied only when it exists.
        /// </summary>
        static FieldInfo TriggerHeldField;
        /// <summary>
        /// TickLoop reads the looping flame audio source from this field and returns at once when
        /// it is null.
        /// </summary>
        static FieldInfo StreamAudioField;
        /// <summary>
        /// True only during the forced stop call in FlameUpdatePostfix (a finally clears it); while
        /// set, SetUsePrefix skips its lockout check.
        /// </summary>
        static bool _forcingStop;
        /// <summary>
        /// Lets FlameUpdatePostfix log only the first reactions error instead of one per frame.
        /// </summary>
        static bool _scareWarned;
        /// <summary>
        /// Set only at the end of StartReactions, so a failed reactions setup leaves
        /// FlameUpdatePostfix skipping the reactions tick.
        /// </summary>
        static bool _reactionsOn;

        /// <summary>
        /// LoopWarn logs only the first loop smoothing error and sets this to stay quiet after.
        /// </summary>
        static bool _loopWarned;

        /// <summary>
        /// Identity hashes of particle systems already sped up, so a system cached a second time is
        /// not multiplied again: with m = 1.5 it stays at 1.5x instead of reaching 2.25x.
        /// </summary>
        static readonly HashSet<int> ScaledParticles = new HashSet<int>();
        /// <summary>
        /// Set on the first ParticlesPostfix call, so only that call logs the before and after
        /// particle settings.
        /// </summary>
        static bool DumpedParticles;
        /// <summary>
        /// Filled lazily by FlameInterval; while the lookup finds nothing it is retried on each
        /// call.
        /// </summary>
        static PropertyInfo FlameIntervalProp;

        /// <summary>
        /// These carry one TouchEnemy call's data from FlamePrefix to FlameFinalizer: the Burn it
        /// advanced, the damage it set and whether it crit. Being thread-static, calls on different
        /// threads do not read each other's values.
        /// </summary>
        [ThreadStatic] static Burn _tickBurn;
        [ThreadStatic] static int _tickPlanned;
        [ThreadStatic] static bool _tickCrit;

        /// <summary>
        /// Binds every config entry before touching the armory assembly, so the settings exist even
        /// when patching later fails; each feature section then patches only if all its reflected
        /// members were found.
        /// </summary>
        void Awake()
        {
            // Assigned first because every later step and every patch logs through this static.
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Turn this mod on or off.");
            LogCrits = Config.Bind("General", "Log Crits", false, "Write a line to the log on every crit.");
            FixGunAudio = Config.Bind("Audio Fix", "Preload Gun Sounds", true, "Make sure Better Armory's packed gunshot/reload sounds are loaded into memory before they play.");
            AudioDiagnostics = Config.Bind("Audio Fix", "Log Audio Diagnostics", false, "Log each gun sound's load state once, and each gun's shot audio source settings once.");
            RifleAvgDamage = Config.Bind("Bolt-Action Rifle", "Average Damage", 3.5f,
                "Average damage per hit before crits. Fractions roll: 3.5 = 50% chance of 3, 50% chance of 4. 0 = use Better Armory's own Enemy Damage values.");
            RifleCritChance = Config.Bind("Bolt-Action Rifle", "Crit Chance", 0.33f, "Chance (0 to 1) a hit is critical.");
            RifleCritMult = Config.Bind("Bolt-Action Rifle", "Crit Multiplier", 2.5f, "Damage multiplier on a crit, rounded up.");
            RevolverCritChance = Config.Bind("Revolver", "Crit Chance", 0.25f, "Chance (0 to 1) a Revolver hit is critical.");
            RevolverCritMult = Config.Bind("Revolver", "Crit Multiplier", 2f, "Damage multiplier on a Revolver crit, rounded up.");
            ShowCritPopup = Config.Bind("Feedback", "Show CRIT Popup", true, "Show an on-screen CRIT! tip (with sound) when YOUR shot or flame crits.");
            JamChance = Config.Bind("Jamming", "Jam Chance", 0.03f, "Chance (0 to 1) per shot that a gun jams. 0 = off.");
            JamWeapons = Config.Bind("Jamming", "Weapon Ids", "x18,revolver", "Which Better Armory guns can jam (x18 = Pistol, revolver, mx16a4 = Assault Rifle, kar98k = Bolt-Action, heavy shotgun id).");
            // OverheatSeconds at 0 or below turns off both the lockout check in SetUsePrefix and
            // the heat tracking in FlameUpdatePostfix.
            OverheatSeconds = Config.Bind("Flame Thrower", "Overheat After Seconds", 6f,
                "Seconds of continuous flame before it overheats. Heat cools 1.5x faster than it builds. 0 = off.");
            OverheatLockout = Config.Bind("Flame Thrower", "Overheat Lockout Seconds", 3f, "How long the flamethrower is unusable after overheating.");
            FlameCritChance = Config.Bind("Flame Thrower", "Crit Chance", 0.15f, "Chance (0 to 1) each burn tick is critical.");
            FlameRamp = Config.Bind("Flame Thrower", "Ramping Burn", true,
                "Each consecutive burn tick on the same creature does more damage: Step, 2x Step, 3x Step... Resets if the flame leaves it for a moment.");
            FlameRampStep = Config.Bind("Flame Thrower", "Ramp Step", 0.5f, "Damage added per consecutive tick (0.5 = 0.5, 1, 1.5, 2...). Fractions carry over between ticks.");
            // FlamePrefix applies the cap only when this is above 0, so 0 leaves the per-tick ramp
            // unlimited.
            FlameRampCap = Config.Bind("Flame Thrower", "Ramp Max Per Tick", 0f, "Highest damage a single tick can ramp to. 0 = no cap.");
            FlameWidthMult = Config.Bind("Flame Thrower", "Width Multiplier", 1.6f,
                "Widens the flame's hit cone (Better Armory: 0.2 m at the nozzle, 0.9 m at the tip). 1.6 = 0.32 m / 1.44 m. Makes moving or big targets easier to keep burning. Host decides.");
            FlameVisualMult = Config.Bind("Flame Thrower", "Visual Length Multiplier", 1.5f, "How much farther the visible flame reaches (scales particle speed, same timing). Tune this until the flame you see ends where it stops hurting. 1 = Better Armory default.");
            FlameRampGrace = Config.Bind("Flame Thrower", "Ramp Grace Seconds", 2.5f, "How long the flame can leave a creature before its burn ramp resets.");
            OrangeFlame = Config.Bind("Flame Thrower", "Orange Flame", true,
                "Replaces the blue Old Bird flame with an orange fire stream that ends where the flame stops doing damage. Only changes what you see.");
            FlameCustomLength = Config.Bind("Flame Thrower", "Orange Flame Length", 0f,
                "How far the orange flame reaches in meters. 0 = match the damage range automatically (8 m x Range Multiplier).");
            FlameGlow = Config.Bind("Flame Thrower", "Orange Flame Glow", 1f, "Brightness of the orange flame. Raise it if the flame looks dull, lower it if it washes out the screen.");
            FlameWalls = Config.Bind("Flame Thrower", "Orange Flame Stops At Walls", true, "Fire splashes off walls and floors instead of passing through them.");
            SmoothFlameLoop = Config.Bind("Flame Thrower", "Smooth Sound Loop", true,
                "Removes the silent gap when the flamethrower's looping sound restarts, by skipping the clip's silent ends and crossfading the loop point.");
            FlameRampLog = Config.Bind("Flame Thrower", "Log Burn Ticks", false, "Log each ramping burn tick (for testing).");
            FlameCritMult = Config.Bind("Flame Thrower", "Crit Multiplier", 2.5f, "Damage multiplier on a crit tick, rounded up (1 -> 3).");
            FlameRangeMult = Config.Bind("Flame Thrower", "Range Multiplier", 1.5f,
                "Multiplies the flamethrower's reach (Better Armory default 8 m). 1.5 = 12 m. The visible flame is lengthened to match. Damage reach is decided by the host.");
            // An exception here stops the remaining setup, but patches applied before it stay in
            // place.
            try
            {
                // Only assemblies already loaded into the AppDomain are searched; the hard
                // dependency is what makes the armory assembly loaded by now.
                Assembly armory = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (asm.GetName().Name == "BetterArmory") { armory = asm; break; }
                // Returns before the Harmony instance is made, so nothing at all is patched in
                // this case.
                if (armory == null) { Log.LogError("BetterArmory not found; mod disabled."); return; }
                var harmony = new Harmony(Guid);
                // StartSwapSounds and StartReactions are marked NoInlining and have their own try
                // blocks, so a failure resolving the types they use is raised when they are called
                // here and is caught without stopping the rest of Awake.
                try { StartSwapSounds(harmony, armory); } catch (Exception e) { Log.LogError("Swap sound fix failed to start (rest of the mod still works): " + e); }
                try { StartReactions(harmony); } catch (Exception e) { Log.LogError("Monster reactions failed to start (rest of the mod still works): " + e); }

                var ballistics = armory.GetType("Y4NGZUpgrades.Weapons.Y4NGZWeaponBallistics");
                Type cfgType = armory.GetType("Y4NGZUpgrades.Weapons.WeaponConfig");
                var forceM = ballistics == null ? null :
                    ballistics.GetMethod("ForceAtDistance", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IdField = cfgType == null ? null :
                    cfgType.GetField("Id", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // IdField is required along with the method because ForcePostfix cannot tell
                // weapons apart without it.
                if (forceM != null && IdField != null)
                {
                    // Harmony binds ForcePostfix's config parameter to the original's parameter of
                    // that name and its ref __result to the int return value, which the postfix
                    // can rewrite.
                    harmony.Patch(forceM, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("ForcePostfix",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    Log.LogInfo(string.Format("Rifle active: avg {0}, crit {1:P0} x{2}.", RifleAvgDamage.Value, RifleCritChance.Value, RifleCritMult.Value));
                }
                else
                    Log.LogError("Rifle damage method not found (Armory version changed?); rifle changes off.");

                // Gun audio fix: make sure the packed sound clips are loaded into memory before they play.
                Type weaponType = armory.GetType("Y4NGZUpgrades.Weapons.Y4NGZWeaponBase");
                var shotM = weaponType == null ? null :
                    weaponType.GetMethod("PlayShotAudio", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ShotAudioField = weaponType == null ? null :
                    weaponType.GetField("_shotAudio", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                Type registryType = armory.GetType("Y4NGZUpgrades.Weapons.NativeWeaponRegistry");
                PrefabForMethod = registryType == null ? null :
                    registryType.GetMethod("PrefabFor", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Only PlayShotAudio is required: a missing _shotAudio field turns off the
                // diagnostics, and a missing PrefabFor turns off the repair from the prefab.
                if (shotM != null)
                {
                    harmony.Patch(shotM,
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("ShotAudioPrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)),
                        postfix: new HarmonyMethod(typeof(Plugin).GetMethod("ShotAudioPostfix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    // The clip argument of PlayLocalClip reaches LocalClipPrefix by matching the
                    // parameter name clip.
                    var localM = weaponType.GetMethod("PlayLocalClip", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (localM != null)
                        harmony.Patch(localM, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("LocalClipPrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    Log.LogInfo("Gun audio fix active.");
                }
                else
                    Log.LogError("Gun audio hook not found; audio fix off.");

                // Flame crits: roll on the actual burn tick.
                Type flameType = armory.GetType("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
                var flameTouch = flameType == null ? null :
                    flameType.GetMethod("TouchEnemy", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                FlameDamageProp = flameType == null ? null :
                    flameType.GetProperty("DirectDamage", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // GetSetMethod(true) also finds a non-public setter; a setter is required because
                // FlamePrefix writes the per-tick damage into the property.
                if (flameTouch != null && FlameDamageProp != null && FlameDamageProp.GetSetMethod(true) != null)
                {
                    // A finalizer runs even when TouchEnemy throws, so the damage value
                    // overwritten by the prefix is restored in every case.
                    harmony.Patch(flameTouch,
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FlamePrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)),
                        finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("FlameFinalizer", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    Log.LogInfo(string.Format("Flame crits active: {0:P0} x{1}.", FlameCritChance.Value, FlameCritMult.Value));
                }
                else
                    Log.LogError("Flamethrower damage hook not found; flame crits off.");
                // Jamming + fire sound.
                if (weaponType != null)
                {
                    // PlayLocalClip and HoldFireGate are optional here; without them the dry fire
                    // sound or the post-jam fire gate is skipped.
                    var fireM = weaponType.GetMethod("FireOnce", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var beginReload = weaponType.GetMethod("BeginReload", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    PlayLocalMethod = weaponType.GetMethod("PlayLocalClip", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    HoldFireGateMethod = weaponType.GetMethod("HoldFireGate", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    // Both are required, since a jam set after FireOnce can only be cleared in the
                    // BeginReload prefix.
                    if (fireM != null && beginReload != null)
                    {
                        harmony.Patch(fireM, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FireOncePrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)),
                            postfix: new HarmonyMethod(typeof(Plugin).GetMethod("FireOncePostfix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                        harmony.Patch(beginReload, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BeginReloadPrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                        Log.LogInfo(string.Format("Jamming active: {0:P0} per shot for [{1}].", JamChance.Value, JamWeapons.Value));
                    }
                    else Log.LogError("Jam hooks not found; jamming off.");
                }
                // Flame overheat.
                if (flameType != null)
                {
                    // TickLoop is called from FlameUpdatePostfix, so the sound loop smoothing and
                    // the flame reactions also run only when this Update patch is applied.
                    var useM = flameType.GetMethod("SetLocalUse", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var updateM = flameType.GetMethod("Update", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    TriggerHeldField = flameType.GetField("_localTriggerHeld", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    StreamAudioField = flameType.GetField("_streamAudio", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (useM != null && updateM != null && TriggerHeldField != null)
                    {
                        harmony.Patch(useM, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SetUsePrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                        harmony.Patch(updateM, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("FlameUpdatePostfix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                        // Assigned only after both patches are in place, so FlameUpdatePostfix
                        // never invokes it before it is set.
                        SetLocalUseMethod = useM;
                        Log.LogInfo(string.Format("Flame overheat active: {0}s burst, {1}s lockout.", OverheatSeconds.Value, OverheatLockout.Value));
                    }
                    else Log.LogError("Overheat hooks not found; overheat off.");
                }
                // Local "CRIT!" popup when you hit something.
                Type ai = AccessTools.TypeByName("EnemyAI");
                var hitM = ai == null ? null : AccessTools.Method(ai, "HitEnemy");
                if (hitM != null)
                {
                    // The postfix takes the arguments as an object array and reads them by
                    // position.
                    harmony.Patch(hitM, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("HitEnemyPostfix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    Log.LogInfo("Crit popup active.");
                }
                else Log.LogError("EnemyAI.HitEnemy not found; crit popup off.");

                // Longer flame reach: BA's range (8 m) lives as literals inside the stream driver.
                if (flameType != null)
                {
                    // One transpiler is shared by all four methods; in each it replaces the 8, 0.9
                    // and 0.2 float literals with calls.
                    var rangeTx = new HarmonyMethod(typeof(Plugin).GetMethod("RangeTranspiler", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public));
                    int hooked = 0;
                    foreach (var name in new[] { "TryTraceStream", "DamageEnemiesByCollider", "IsPointInsideCone", "AdvanceScorchDwell" })
                    {
                        var m = flameType.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        // A missing method is skipped with a warning, and the log line below
                        // reports how many of the four were hooked.
                        if (m == null) { Log.LogWarning("Flame range: method " + name + " not found"); continue; }
                        harmony.Patch(m, transpiler: rangeTx);
                        hooked++;
                    }
                    // Stop the visible stream where the damage ends.
                    var cacheParticlesM = flameType.GetMethod("CacheStreamParticles", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (cacheParticlesM != null)
                        harmony.Patch(cacheParticlesM,
                            prefix: new HarmonyMethod(typeof(Plugin).GetMethod("ParticlesPrefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)),
                            postfix: new HarmonyMethod(typeof(Plugin).GetMethod("ParticlesPostfix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
                    Log.LogInfo(string.Format("Flame range x{0} active ({1}/4 hooks, visuals {2}).",
                        FlameRangeMult.Value, hooked,
                        cacheParticlesM != null ? "on" : "off"));
                }
            }
            catch (Exception e) { Log.LogError("Setup failed; game continues without this mod: " + e); }
        }

        // Everything Better Armory packages as sound.
        static readonly string[] ClipFields = new[]
        {
            "FireClips", "FireMechanicalClips",
            "ReloadTacClip", "ReloadEmptyClip",
            "ReloadStageStartClip", "ReloadStageLoopClip", "ReloadStageEndClip",
            "FireClip"
        };

        /// <summary>
        /// Identity hashes of clips already seen; EnsureLoaded writes the diagnostic line for a
        /// clip only the first time it is added.
        /// </summary>
        static readonly HashSet<int> SeenClips = new HashSet<int>();
        /// <summary>
        /// Keyed by weapon name, so weapons sharing a name get one shot source log line between
        /// them.
        /// </summary>
        static readonly HashSet<string> SeenSources = new HashSet<string>();

        /// <summary>
        /// Reads each named property through reflection; a property that throws shows as "?" and a
        /// missing one as an empty value.
        /// </summary>
        static string Describe(object clip)
        {
            Type t = clip.GetType();
            Func<string, object> P = n => { try { var p = t.GetProperty(n); return p == null ? null : p.GetValue(clip, null); } catch { return "?"; } };
            return string.Format("'{0}' state={1} type={2} preload={3} len={4}",
                P("name"), P("loadState"), P("loadType"), P("preloadAudioData"), P("length"));
        }

        /// <summary>
        /// Asks a clip to load its audio data whenever its load state is neither Loaded nor
        /// Loading, which includes a missing loadState property; null clips and any exception do
        /// nothing but warn.
        /// </summary>
        static void EnsureLoaded(object clip, string owner)
        {
            if (clip == null) return;
            try
            {
                // RuntimeHelpers.GetHashCode gives the identity hash and ignores any overridden
                // GetHashCode, so two distinct clips with equal values still count separately.
                int id = RuntimeHelpers.GetHashCode(clip);
                // HashSet.Add returns true only the first time, so the seen flag is true on a
                // clip's first visit.
                bool seen = SeenClips.Add(id);
                Type t = clip.GetType();
                PropertyInfo stateP = t.GetProperty("loadState");
                string state = stateP?.GetValue(clip, null)?.ToString();
                string desc = (seen && AudioDiagnostics.Value) ? Describe(clip) : null;
                bool forced = false;
                object forceResult = null;
                if (FixGunAudio.Value && state != "Loaded" && state != "Loading")
                {
                    // Looks for the parameterless overload only; when none exists the result
                    // logged is null but the clip still counts as forced.
                    MethodInfo loadM = t.GetMethod("LoadAudioData", Type.EmptyTypes);
                    forceResult = loadM == null ? null : loadM.Invoke(clip, null);
                    forced = true;
                }
                if (desc != null)
                    Log.LogInfo("[Audio] " + owner + " clip " + desc + (forced ? " -> LoadAudioData=" + forceResult + ", now " + stateP?.GetValue(clip, null) : ""));
            }
            catch (Exception e) { Log.LogWarning("[Audio] check failed: " + e.Message); }
        }

        static readonly HashSet<int> RepairedWeapons = new HashSet<int>();
        static readonly string[] CopyFields = new[]
        {
            "FireClips", "FireMechanicalClips", "FireMechanicalClipDelaySeconds",
            "ReloadTacClip", "ReloadEmptyClip",
            "ReloadStageStartClip", "ReloadStageLoopClip", "ReloadStageEndClip",
            "FireClip", "DryFireClip", "ReloadStartClip", "ReloadFinishClip", "SafetyOnClip", "SafetyOffClip"
        };

        /// <summary>
        /// Walks the eight ClipFields names; array fields are checked clip by clip, and a field
        /// missing from this weapon type yields null, which EnsureLoaded ignores.
        /// </summary>
        static void EnsureWeaponClips(object weapon)
        {
            if (weapon == null) return;
            // The Unity object name is used only as a log label, with "weapon" when it cannot be
            // read.
            string name = weapon.GetType().GetProperty("name")?.GetValue(weapon, null)?.ToString() ?? "weapon";
            foreach (var f in ClipFields)
            {
                FieldInfo fi = weapon.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                object v = fi == null ? null : fi.GetValue(weapon);
                if (v is Array)
                    foreach (var clip in (Array)v) EnsureLoaded(clip, name + "." + f);
                else
                    EnsureLoaded(v, name + "." + f);
            }
        }

        /// <summary>How many sound slots in this weapon hold a real clip.</summary>
        static int CountClips(object weapon)
        {
            // Counts non-null entries across ClipFields; the Equals(null) test also drops
            // destroyed Unity objects, which compare equal to null.
            int n = 0;
            foreach (var f in ClipFields)
            {
                FieldInfo fi = weapon.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                object v = fi == null ? null : fi.GetValue(weapon);
                if (v is Array)
                {
                    foreach (var c in (Array)v)
                        if (c != null && !c.Equals(null)) n++;
                }
                else if (v != null && !v.Equals(null)) n++;
            }
            return n;
        }

        /// <summary>
        /// One-time repair of a weapon's audio fields. Empty clip slots are copied across from the
        /// natively built prefab of the same weapon id.
        /// </summary>
        static void RepairFromPrefab(object weapon)
        {
            // The id is recorded before the attempt, so each weapon instance is repaired at most
            // once, even when the repair throws.
            int id = RuntimeHelpers.GetHashCode(weapon);
            if (!RepairedWeapons.Add(id)) return;
            string name = weapon.GetType().GetProperty("name")?.GetValue(weapon, null)?.ToString() ?? "weapon";
            try
            {
                // ConfigId is the same string the prefab lookup takes; without it no template is
                // found and nothing is copied.
                FieldInfo cfgF = weapon.GetType().GetField("ConfigId", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                string cfg = cfgF == null ? null : cfgF.GetValue(weapon) as string;
                int before = CountClips(weapon);
                object prefab = PrefabForMethod != null && cfg != null ? PrefabForMethod.Invoke(null, new[] { (object)cfg }) : null;
                object template = null;
                if (prefab != null && !prefab.Equals(null))
                {
                    // GetComponent is called with the weapon's own runtime type, so the template
                    // is the prefab's matching weapon component.
                    MethodInfo gc = prefab.GetType().GetMethod("GetComponent", new[] { typeof(Type) });
                    template = gc == null ? null : gc.Invoke(prefab, new object[] { weapon.GetType() });
                }
                int copied = 0;
                // When the lookup returns this very weapon there is nothing to copy from.
                if (template != null && !template.Equals(null) && !ReferenceEquals(template, weapon))
                {
                    // CopyFields holds fourteen names, more than the eight that are checked for
                    // loading. A slot is empty when it is null, a destroyed object or a
                    // zero-length array; value-type fields such as the delay seconds are never
                    // null, so they are never copied.
                    foreach (var f in CopyFields)
                    {
                        FieldInfo fi = weapon.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        if (fi == null) continue;
                        object mine = fi.GetValue(weapon);
                        object theirs = fi.GetValue(template);
                        bool empty = mine == null || mine.Equals(null)
                            || (mine is Array && ((Array)mine).Length == 0);
                        if (empty && theirs != null && !theirs.Equals(null)) { fi.SetValue(weapon, theirs); copied++; }
                    }
                }
                // The before and after counts go through CountClips, so they cover only the eight
                // ClipFields slots.
                if (AudioDiagnostics.Value)
                    Log.LogInfo("[Audio] " + name + " (id=" + cfg + ") had " + before + " sound clips; master prefab " + (template == null ? "NOT FOUND" : "has " + CountClips(template)) + "; copied " + copied + " empty slots; now " + CountClips(weapon) + ".");
            }
            catch (Exception e) { Log.LogWarning("[Audio] repair failed for " + name + ": " + e.Message); }
        }

        /// <summary>
        /// Runs before each shot sound: the repair first fills empty slots, then every slot's clips
        /// are asked to load.
        /// </summary>
        static void ShotAudioPrefix(object __instance)
        {
            try
            {
                if (!Enabled.Value || __instance == null) return;
                if (FixGunAudio.Value) RepairFromPrefab(__instance);
                EnsureWeaponClips(__instance);
            }
            catch (Exception e) { Log.LogWarning("[Audio] prefix failed: " + e.Message); }
        }

        /// <summary>
        /// Logs the shot audio source settings once per weapon name, and only while diagnostics are
        /// on.
        /// </summary>
        static void ShotAudioPostfix(object __instance)
        {
            try
            {
                if (!AudioDiagnostics.Value || ShotAudioField == null) return;
                string name = __instance.GetType().GetProperty("name")?.GetValue(__instance, null)?.ToString() ?? "weapon";
                if (!SeenSources.Add(name)) return;
                object src = ShotAudioField.GetValue(__instance);
                if (src == null) { Log.LogInfo("[Audio] " + name + " shot source is NULL"); return; }
                Type t = src.GetType();
                Func<string, object> P = n => { try { var p = t.GetProperty(n); return p == null ? null : p.GetValue(src, null); } catch { return "?"; } };
                object group = P("outputAudioMixerGroup");
                string mixer = group == null ? "<none>" : group.GetType().GetProperty("name")?.GetValue(group, null)?.ToString();
                Log.LogInfo("[Audio] " + name + " shot source: enabled=" + P("enabled") +
                    " active=" + P("isActiveAndEnabled") + " mute=" + P("mute") + " volume=" + P("volume") +
                    " spatial=" + P("spatialBlend") + " maxDist=" + P("maxDistance") + " bus=" + mixer);
            }
            catch (Exception e) { Log.LogWarning("[Audio] source check failed: " + e.Message); }
        }

        static void LocalClipPrefix(object __instance, object clip)
        {
            // also fix the clip if it wasn't serialized at all
            try { if (Enabled.Value && FixGunAudio.Value && __instance != null) RepairFromPrefab(__instance); }
            catch { }
            // Kept in its own try block so a failed repair does not stop this clip from being
            // loaded.
            try { if (Enabled.Value) EnsureLoaded(clip, (__instance?.GetType().GetProperty("name")?.GetValue(__instance, null)?.ToString() ?? "weapon") + ".local"); }
            catch { }
        }

        /// <summary>
        /// Started when the class initializes; every cooldown, heat value and burn timer here is in
        /// seconds of this clock, so they ignore Unity's time scale.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double Now { get { return Clock.Elapsed.TotalSeconds; } }

        /// <summary>Shows the game's own tip popup. Header + body.</summary>
        static void ShowTip(string header, string body, bool warning)
        {
            try
            {
                Type hud = AccessTools.TypeByName("HUDManager");
                object inst = hud == null ? null :
                    hud.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null, null)
                    ?? hud.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (inst == null) return;
                MethodInfo m = null;
                // The first public DisplayTip with at least two parameters is used, whatever its
                // full signature.
                foreach (var mi in hud.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    if (mi.Name == "DisplayTip" && mi.GetParameters().Length >= 2) { m = mi; break; }
                if (m == null) return;
                var ps = m.GetParameters();
                object[] args = new object[ps.Length];
                object[] vals = { header, body, warning, false, "LC_Tip1" };
                // Arguments are filled by position from header, body, warning, false and the tip
                // name, then from parameter defaults or null. A three-parameter overload gets
                // header, body and warning.
                for (int i = 0; i < ps.Length; i++)
                    args[i] = i < vals.Length ? vals[i] : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
                m.Invoke(inst, args);
            }
            catch (Exception e) { Log.LogWarning("Tip failed: " + e.Message); }
        }

        /// <summary>
        /// Follows GameNetworkManager.Instance to its localPlayerController field and returns null
        /// if any step is missing.
        /// </summary>
        static object LocalPlayer()
        {
            Type gnm = AccessTools.TypeByName("GameNetworkManager");
            object gnmInst = gnm == null ? null :
                gnm.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null)
                ?? gnm.GetField("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            return gnmInst?.GetType().GetField("localPlayerController")?.GetValue(gnmInst);
        }

        /// <summary>
        /// Returns the weapon's ConfigId string, or null for a null object or one without that
        /// field, which is how non-armory items fail the id checks.
        /// </summary>
        static string WeaponIdOf(object weapon)
        {
            var f = weapon == null ? null : weapon.GetType().GetField("ConfigId", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return f == null ? null : f.GetValue(weapon) as string;
        }

        /// <summary>
        /// The crit itself is decided in ForcePostfix and not passed along, so this infers it from
        /// the damage. Arguments 0, 1 and 3 are read as damage, player and an id; a bad cast throws
        /// and the catch ignores it.
        /// </summary>
        static void HitEnemyPostfix(object[] __args)
        {
            try
            {
                if (!Enabled.Value || !ShowCritPopup.Value || __args == null || __args.Length < 4) return;
                int damage = (int)__args[0];
                object player = __args[1];
                int byId = (int)__args[3];
                // Only hits by the local player can pop up, compared by reference.
                if (player == null || !ReferenceEquals(player, LocalPlayer())) return;
                bool crit = false;
                string kind = null;
                if (byId == -9410) return; // burning tick -- handled by the flame crit popup
                object held = player.GetType().GetField("currentlyHeldObjectServer")?.GetValue(player);
                string id = WeaponIdOf(held);
                if (string.Equals(id, RifleId, StringComparison.OrdinalIgnoreCase))
                {
                    // The threshold sits above every non-crit roll. With average 3.5 the floor is
                    // 3, ceil(3 x 2.5) = 8 and max(5, 8) = 8, so 8 or more counts as a crit while
                    // plain rolls stay at 3 or 4.
                    int avg = RifleAvgDamage.Value > 0 ? (int)Math.Floor(RifleAvgDamage.Value) : 3;
                    crit = damage >= Math.Max(avg + 2, (int)Math.Ceiling(avg * RifleCritMult.Value));
                    kind = "Bolt-Action";
                }
                else if (string.Equals(id, "revolver", StringComparison.OrdinalIgnoreCase))
                {
                    // Reads EnemyDamageClose from the weapon config and falls back to 2. With 2
                    // and a multiplier of 2, max(3, 4) = 4 is the crit threshold.
                    int avg = 2;
                    try { var cfg = held.GetType().GetProperty("Config", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(held, null);
                        var fv = cfg?.GetType().GetField("EnemyDamageClose")?.GetValue(cfg);
                        avg = fv is int ? (int)fv : 2; } catch { }
                    crit = damage >= Math.Max(avg + 1, (int)Math.Ceiling(avg * RevolverCritMult.Value));
                    kind = "Revolver";
                }
                // _lastPopup is shared with the flame crit popup, so at most one CRIT tip appears
                // every 1.2 seconds across both.
                if (crit && Now - _lastPopup >= 1.2)
                {
                    _lastPopup = Now;
                    ShowTip("CRIT!", kind + " hit for " + damage + " damage", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// The id must match one entry of the comma-separated list after trimming, ignoring case;
        /// "x18, revolver" matches "Revolver". A chance of 0 or less turns jamming off for every
        /// weapon.
        /// </summary>
        static bool CanJam(object weapon)
        {
            string id = WeaponIdOf(weapon);
            if (string.IsNullOrEmpty(id) || JamChance.Value <= 0f) return false;
            foreach (var w in JamWeapons.Value.Split(','))
                if (string.Equals(w.Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tries a Magazine property, then a field, and returns -1 unless the value is an int.
        /// </summary>
        static int MagazineOf(object w)
        {
            var p = w.GetType().GetProperty("Magazine", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            object v = p == null ? null : p.GetValue(w, null);
            if (v == null)
            {
                var f = w.GetType().GetField("Magazine", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                v = f == null ? null : f.GetValue(w);
            }
            return v is int ? (int)v : -1;
        }

        /// <summary>
        /// Plays a clip taken from the named field through PlayLocalClip; a missing field, a null
        /// clip or any exception plays nothing.
        /// </summary>
        static void PlayOn(object w, string clipField)
        {
            try
            {
                var f = w.GetType().GetField(clipField, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                object clip = f == null ? null : f.GetValue(w);
                if (clip != null && PlayLocalMethod != null)
                    PlayLocalMethod.Invoke(w, new object[] { clip, 1f });
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips FireOnce. __state carries the magazine count before the shot, and
        /// stays -1 when the mod is off, the gun is jammed or reading fails, so the postfix does
        /// not roll a jam.
        /// </summary>
        static bool FireOncePrefix(object __instance, out int __state)
        {
            __state = -1;
            try
            {
                if (!Enabled.Value || __instance == null) return true;
                int key = RuntimeHelpers.GetHashCode(__instance);
                if (Jammed.Contains(key))
                {
                    PlayOn(__instance, "DryFireClip");
                    double shown;
                    // The JAMMED tip repeats at most every 2.5 seconds per weapon while the
                    // trigger keeps being pulled.
                    if (!JamTipShown.TryGetValue(key, out shown) || Now - shown > 2.5)
                    {
                        JamTipShown[key] = Now;
                        ShowTip("JAMMED!", "Reload to clear the jam.", true);
                    }
                    return false;
                }
                __state = MagazineOf(__instance);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped FireOnce, which is why a -1 state
        /// makes it return at once.
        /// </summary>
        static void FireOncePostfix(object __instance, int __state)
        {
            try
            {
                if (__state < 0 || !CanJam(__instance)) return;
                // A round counts as fired only if the magazine went down; a dry or gated trigger
                // pull never jams.
                if (MagazineOf(__instance) >= __state) return; // no round was fired
                // The jam is rolled once per round fired, so 0.03 jams on about 3 shots in 100.
                if (Roll() < JamChance.Value)
                {
                    int key = RuntimeHelpers.GetHashCode(__instance);
                    Jammed.Add(key);
                    JamTipShown[key] = Now;
                    ShowTip("JAMMED!", "Reload to clear the jam.", true);
                    Log.LogInfo("JAM! " + WeaponIdOf(__instance));
                }
            }
            catch { }
        }

        /// <summary>
        /// Only jammed weapons are handled; the jam is removed first, so an ordinary reload after
        /// it also clears the jam.
        /// </summary>
        static bool BeginReloadPrefix(object __instance)
        {
            try
            {
                if (__instance == null) return true;
                int key = RuntimeHelpers.GetHashCode(__instance);
                if (!Jammed.Remove(key)) return true;
                Log.LogInfo("Jam cleared: " + WeaponIdOf(__instance));
                bool full = false;
                try
                {
                    var cfgP = __instance.GetType().GetProperty("Config", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    object cfg = cfgP == null ? null : cfgP.GetValue(__instance, null);
                    var sizeF = cfg == null ? null : cfg.GetType().GetField("MagazineSize");
                    object size = sizeF == null ? null : sizeF.GetValue(cfg);
                    // Full needs MagazineSize to be an int and the magazine at least that size;
                    // any reflection failure leaves it false and the reload runs normally.
                    full = size is int && MagazineOf(__instance) >= (int)size;
                }
                catch { }
                if (full)
                {
                    // A full magazine only needs the jam cleared, not a reload.
                    PlayOn(__instance, "ReloadFinishClip");
                    // Returning false skips BeginReload, so only the finish sound plays and firing
                    // is held for 0.8.
                    try { if (HoldFireGateMethod != null) HoldFireGateMethod.Invoke(__instance, new object[] { 0.8f }); }
                    catch { }
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Rewrites the firing argument to false while this flamethrower's lockout lasts. The
        /// remaining time is rounded up for the tip: 2.3 seconds left shows "3s".
        /// </summary>
        static void SetUsePrefix(object __instance, ref bool firing)
        {
            try
            {
                if (!firing || _forcingStop || OverheatSeconds.Value <= 0f) return;
                int key = RuntimeHelpers.GetHashCode(__instance);
                double until;
                if (LockedUntil.TryGetValue(key, out until) && Now < until)
                {
                    firing = false;
                    ShowTip("OVERHEATED", string.Format("Cooling down... {0}s", Math.Ceiling(until - Now)), true);
                }
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartSwapSounds(Harmony harmony, Assembly armory)
        {
            SwapSounds.Bind(Config);
            SwapSounds.Patch(harmony, armory);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartReactions(Harmony harmony)
        {
            MonsterReactions.Bind(Config);
            MonsterReactions.Patch(harmony);
            // MonsterReactions.Replaced is compared against exactly 1 and only a warning is logged
            // when it differs; the reactions are still turned on.
            if (MonsterReactions.Replaced != 1)
                Log.LogWarning("Monster reactions: expected 1 AI hook, found " + MonsterReactions.Replaced + ".");
            _reactionsOn = true;
        }

        /// <summary>
        /// Passes the same reach and cone radii that the transpiled flame methods use, computed
        /// from the same clamped settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ReactionsFlameTick(object driver)
        {
            MonsterReactions.FlameTick(driver, 8f * Clamp(FlameRangeMult.Value, 0.25f, 4f), FlameMuzzleRadius(), FlameEndRadius());
        }

        /// <summary>
        /// Three independent steps in their own try blocks: loop smoothing, reactions and overheat,
        /// so one failing does not stop the others.
        /// </summary>
        static void FlameUpdatePostfix(object __instance)
        {
            try { if (Enabled.Value && SmoothFlameLoop.Value) TickLoop(__instance); }
            catch (Exception e) { LoopWarn(e); }
            try { if (Enabled.Value && _reactionsOn) ReactionsFlameTick(__instance); }
            catch (Exception e)
            {
                if (!_scareWarned) { _scareWarned = true; Log.LogWarning("Flame scare error: " + e.Message); }
            }
            try
            {
                if (!Enabled.Value || OverheatSeconds.Value <= 0f) return;
                int key = RuntimeHelpers.GetHashCode(__instance);
                double now = Now;
                double last;
                // The first frame for a flamethrower adds no heat, and a long pause adds at most
                // 0.25 seconds of heat or cooling.
                double dt = LastTick.TryGetValue(key, out last) ? Math.Min(0.25, now - last) : 0.0;
                LastTick[key] = now;
                object held = TriggerHeldField.GetValue(__instance);
                bool firing = held is bool && (bool)held;
                double heat;
                Heat.TryGetValue(key, out heat);
                // Heat rises by elapsed time while the trigger is held and falls 1.5x as fast,
                // never below 0. With a 6 s limit, 4 s of fire then 2 s off leaves 4 - 3 = 1.
                heat = firing ? heat + dt : Math.Max(0.0, heat - dt * 1.5);
                if (firing && heat >= OverheatSeconds.Value)
                {
                    // Heat resets to 0 on overheat, and the lockout is at least 0.5 seconds even
                    // if configured lower.
                    heat = 0.0;
                    LockedUntil[key] = now + Math.Max(0.5f, OverheatLockout.Value);
                    // The flag wraps the forced SetLocalUse(false) call, and finally clears it
                    // even if the call throws.
                    _forcingStop = true;
                    try { SetLocalUseMethod.Invoke(__instance, new object[] { false }); }
                    finally { _forcingStop = false; }
                    ShowTip("OVERHEATED", string.Format("Flamethrower locked for {0:0}s.", OverheatLockout.Value), true);
                    Log.LogInfo("Flamethrower overheated.");
                }
                Heat[key] = heat;
            }
            catch { }
        }

        static void LoopWarn(Exception e)
        {
            if (_loopWarned) return;
            _loopWarned = true;
            Log.LogWarning("Flame loop smoothing off (error): " + e.Message);
        }

        /// <summary>
        /// System.Random is not thread-safe, so every roll shares one instance under a lock.
        /// </summary>
        static double Roll()
        {
            lock (Rng) { return Rng.NextDouble(); }
        }

        /// <summary>
        /// Rounds up and never returns less than the input: 3 x 2.5 = 7.5 gives 8, 1 x 2.5 gives 3,
        /// and 4 x 0.5 stays 4.
        /// </summary>
        static int Crit(int dmg, float mult)
        {
            return Math.Max(dmg, (int)Math.Ceiling(dmg * mult));
        }

        /// <summary>
        /// Rewrites ForceAtDistance's integer damage: revolver hits only get a crit roll, while
        /// rifle hits first get their base rerolled from the configured average and then a crit
        /// roll. Zero or negative results and all other weapons are left alone.
        /// </summary>
        static void ForcePostfix(object config, ref int __result)
        {
            try
            {
                if (!Enabled.Value || config == null || __result <= 0) return;
                string id = IdField.GetValue(config) as string;
                if (string.Equals(id, "revolver", StringComparison.OrdinalIgnoreCase))
                {
                    if (Roll() < RevolverCritChance.Value)
                    {
                        int before = __result;
                        __result = Crit(before, RevolverCritMult.Value);
                        if (LogCrits.Value) Log.LogInfo(string.Format("CRIT! Revolver {0} -> {1}", before, __result));
                    }
                    return;
                }
                if (!string.Equals(id, RifleId, StringComparison.OrdinalIgnoreCase)) return;
                float avg = RifleAvgDamage.Value;
                if (avg > 0f)
                {
                    int floor = (int)Math.Floor(avg);
                    // The fractional part is the chance of one extra point: average 3.5 gives 3
                    // plus a 50% chance of 4, and 3.2 gives 4 one time in five.
                    __result = floor + (Roll() < (avg - floor) ? 1 : 0);
                    // An average below 1 can roll 0, and such a hit skips the crit roll; 0.4 gives
                    // 0 sixty percent of the time.
                    if (__result <= 0) return;
                }
                if (Roll() < RifleCritChance.Value)
                {
                    int before = __result;
                    __result = Crit(before, RifleCritMult.Value);
                    if (LogCrits.Value) Log.LogInfo(string.Format("CRIT! Bolt-Action {0} -> {1}", before, __result));
                }
            }
            catch (Exception e) { Log.LogWarning("Rifle roll failed, normal damage used: " + e.Message); }
        }

        /// <summary>
        /// Reads a static DamageInterval property from the flame driver type and uses 0.57 when it
        /// is missing, not a float or not positive.
        /// </summary>
        static double FlameInterval()
        {
            try
            {
                if (FlameIntervalProp == null)
                    FlameIntervalProp = FlameDamageProp.DeclaringType.GetProperty("DamageInterval", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                object v = FlameIntervalProp == null ? null : FlameIntervalProp.GetValue(null, null);
                if (v is float && (float)v > 0f) return (float)v;
            }
            catch { }
            return 0.57;
        }

        /// <summary>
        /// Clears the thread-static tick fields first so the finalizer never sees a previous call's
        /// data. __state stays -1 whenever the damage property is left unchanged, and the finalizer
        /// then restores nothing.
        /// </summary>
        static void FlamePrefix(object[] __args, out int __state)
        {
            __state = -1;
            _tickBurn = null;
            _tickPlanned = 0;
            _tickCrit = false;
            try
            {
                if (!Enabled.Value) return;
                int baseDmg = (int)FlameDamageProp.GetValue(null);
                if (baseDmg <= 0) return;
                object controller = (__args != null && __args.Length > 0) ? __args[0] : null;
                if (controller == null) return;

                // Without ramping, a crit raises the base damage for this one call and anything
                // else leaves it untouched.
                if (!FlameRamp.Value)
                {
                    if (Roll() >= FlameCritChance.Value) return;
                    __state = baseDmg;
                    _tickCrit = true;
                    FlameDamageProp.SetValue(null, Crit(baseDmg, FlameCritMult.Value));
                    return;
                }

                // Ramping ticks. Better Armory's hook can call TouchEnemy more than once per real tick,
                // so a tick that comes in too soon is zeroed and does not advance the ramp.
                int cid = RuntimeHelpers.GetHashCode(controller);
                Burn b;
                if (!Burns.TryGetValue(cid, out b)) { b = new Burn(); Burns[cid] = b; }
                double now = Now;
                double interval = FlameInterval();
                __state = baseDmg;
                // The ramp resets after a gap longer than 1.5 intervals or the grace time,
                // whichever is longer: with interval 0.57 and grace 2.5, a 2.5 second gap resets
                // it.
                if (now - b.Last > Math.Max(interval * 1.5, FlameRampGrace.Value))
                {
                    b.N = 0;
                    b.Carry = 0;
                }
                // A call within 98% of the interval deals 0 and leaves the Burn untouched;
                // _tickBurn stays null, so the finalizer only restores the base damage. A new
                // Burn's Last of -100 means its first tick is never too soon.
                if (now - b.Last < interval * 0.98)
                {
                    FlameDamageProp.SetValue(null, 0);
                    return;
                }
                // The previous state is saved so the finalizer can undo this tick if it does not
                // land.
                b.PrevLast = b.Last;
                b.PrevCarry = b.Carry;
                b.PrevN = b.N;
                b.N++;
                // Each tick adds Step x N to the carry and deals its whole part. With step 0.5 the
                // carry goes 0.5, 1.5, 2 and 2 for ticks 1 to 4, dealing 0, 1, 2, 2 and keeping
                // 0.5, 0.5, 0, 0.
                double add = FlameRampStep.Value * b.N;
                if (FlameRampCap.Value > 0 && add > FlameRampCap.Value) add = FlameRampCap.Value;
                b.Carry += add;
                // The small epsilon keeps a sum like 1.9999999 from flooring to 1.
                int dmg = (int)Math.Floor(b.Carry + 1e-9);
                b.Carry -= dmg;
                b.Last = now;
                // A tick that rounds to 0 cannot crit.
                if (dmg > 0 && Roll() < FlameCritChance.Value) { dmg = Crit(dmg, FlameCritMult.Value); _tickCrit = true; }
                _tickBurn = b;
                _tickPlanned = dmg;
                FlameDamageProp.SetValue(null, dmg);
                // The popup is shown here, before TouchEnemy runs, only when the second argument
                // is the local player, and it shares the 1.2 second throttle with hit popups.
                if (_tickCrit && ShowCritPopup.Value && __args.Length > 1 && __args[1] != null
                    && ReferenceEquals(__args[1], LocalPlayer()) && Now - _lastPopup >= 1.2)
                {
                    _lastPopup = Now;
                    ShowTip("CRIT!", "Flamethrower burn for " + dmg + " damage", false);
                }
            }
            catch (Exception e) { Log.LogWarning("Flame roll failed: " + e.Message); }
        }

        /// <summary>
        /// Returning __exception unchanged keeps TouchEnemy's own outcome, since Harmony rethrows
        /// whatever a finalizer returns. __result is the original's bool result and reads false
        /// when it threw.
        /// </summary>
        static Exception FlameFinalizer(Exception __exception, int __state, bool __result)
        {
            if (__state < 0) return __exception;
            try
            {
                // A tick that did not land is rolled back.
                Burn b = _tickBurn;
                // A planned tick that threw or returned false is rolled back, so a miss neither
                // advances the ramp nor spends its carry.
                if (b != null && _tickPlanned > 0 && (__exception != null || !__result))
                {
                    b.Last = b.PrevLast;
                    b.Carry = b.PrevCarry;
                    b.N = b.PrevN;
                }
                else if (__exception == null && __result && _tickCrit && LogCrits.Value)
                    Log.LogInfo(string.Format("CRIT! Flame tick -> {0}", FlameDamageProp.GetValue(null)));
                else if (b != null && __result && FlameRampLog.Value)
                    Log.LogInfo(string.Format("Burn tick #{0}: {1} damage", b.N, _tickPlanned));
            }
            catch { }
            // Puts back the base damage saved in __state, including after a zeroed early call.
            try { FlameDamageProp.SetValue(null, __state); }
            catch (Exception e) { Log.LogWarning("Flame restore failed: " + e.Message); }
            _tickBurn = null;
            return __exception;
        }

        /// <summary>
        /// One shared generator, read only through Roll.
        /// </summary>
        static readonly Random Rng = new Random();
        /// <summary>
        /// Starts ten seconds in the past so the first crit can show a popup at once.
        /// </summary>
        static double _lastPopup = -10.0;

        /// <summary>
        /// All of these are keyed by RuntimeHelpers identity hashes of weapon or flame driver
        /// instances; Jammed and JamTipShown serve jamming, while Heat, LastTick and LockedUntil
        /// serve overheat.
        /// </summary>
        static readonly HashSet<int> Jammed = new HashSet<int>();
        static readonly Dictionary<int, double> JamTipShown = new Dictionary<int, double>();
        static readonly Dictionary<int, double> Heat = new Dictionary<int, double>();
        static readonly Dictionary<int, double> LastTick = new Dictionary<int, double>();
        static readonly Dictionary<int, double> LockedUntil = new Dictionary<int, double>();
        /// <summary>
        /// Ramp state per burned object, filled by FlamePrefix and rolled back by FlameFinalizer.
        /// </summary>
        static readonly Dictionary<int, Burn> Burns = new Dictionary<int, Burn>();

        /// <summary>
        /// N counts consecutive ticks, Carry holds the fractional damage below 1, the Prev fields
        /// snapshot the state before the last tick, and Last starts at -100 so a new entry always
        /// begins a fresh ramp.
        /// </summary>
        class Burn
        {
            public int N;
            public double Carry;
            public double PrevLast;
            public double PrevCarry;
            public int PrevN;
            public double Last = -100.0;
        }

        /// <summary>
        /// Per flame driver: B is the second audio source made by MakeHelper, Clip is the analyzed
        /// clip, Start and End trim its silent ends, Fade is the crossfade length, and PrevT is the
        /// last playback time, used to notice a wrap.
        /// </summary>
        class LoopState { public object B; public object Clip; public float Start; public float End; public float Fade; public bool Fading; public double FadeStart; public float PrevT; }
        static readonly Dictionary<int, LoopState> Loops = new Dictionary<int, LoopState>();

        /// <summary>
        /// Reads a public property, then a public field, and throws MissingMemberException when
        /// neither exists, so a renamed member ends TickLoop in LoopWarn.
        /// </summary>
        static object P(object o, string n)
        {
            var p = o.GetType().GetProperty(n);
            if (p != null) return p.GetValue(o, null);
            var f = o.GetType().GetField(n);
            if (f != null) return f.GetValue(o);
            throw new MissingMemberException(o.GetType().Name, n);
        }
        /// <summary>
        /// Writes a public property, then a public field, throwing the same way as P when neither
        /// exists.
        /// </summary>
        static void SP(object o, string n, object v)
        {
            var p = o.GetType().GetProperty(n);
            if (p != null) { p.SetValue(o, v, null); return; }
            var f = o.GetType().GetField(n);
            if (f != null) { f.SetValue(o, v); return; }
            throw new MissingMemberException(o.GetType().Name, n);
        }
        /// <summary>
        /// Invokes a parameterless method by name; a missing one throws.
        /// </summary>
        static void Call(object o, string n) { o.GetType().GetMethod(n, Type.EmptyTypes).Invoke(o, null); }

        /// <summary>
        /// Trims silence from both ends of the clip by RMS level in short windows; when samples
        /// cannot be read or too little sound remains, the full length is used.
        /// </summary>
        static void AnalyzeClip(LoopState st, object clip)
        {
            st.Clip = clip;
            float len = (float)P(clip, "length");
            st.Start = 0f; st.End = len;
            try
            {
                int samples = (int)P(clip, "samples");
                int ch = (int)P(clip, "channels");
                int freq = (int)P(clip, "frequency");
                // Interleaved samples: samples frames times the number of channels.
                float[] data = new float[samples * ch];
                object got = clip.GetType().GetMethod("GetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { data, 0 });
                if (got is bool && (bool)got)
                {
                    // Windows are about 10 ms, at least 16 frames: at 44100 Hz that is 441 frames,
                    // and stride counts all channels of those frames.
                    int win = Math.Max(16, freq / 100);
                    int stride = win * ch;
                    int n = data.Length / stride;
                    // Fewer than four windows is too short to trim, so the full clip is kept.
                    if (n >= 4)
                    {
                        float[] rms = new float[n];
                        float peak = 0;
                        for (int i = 0; i < n; i++)
                        {
                            double s = 0;
                            for (int j = i * stride; j < (i + 1) * stride; j++) s += data[j] * data[j];
                            rms[i] = (float)Math.Sqrt(s / stride);
                            if (rms[i] > peak) peak = rms[i];
                        }
                        // A window is silent below 8% of the loudest window's RMS, and the scans
                        // stop at the first loud window from each end.
                        float thr = peak * 0.08f;
                        int a = 0;
                        while (a < n && rms[a] < thr) a++;
                        int b = n - 1;
                        while (b > a && rms[b] < thr) b--;
                        // Window indexes become seconds, with b + 1 so the last loud window is
                        // included. The trim is kept only if more than 0.6 s remains.
                        float ts = a * (float)win / freq, te = (b + 1) * (float)win / freq;
                        if (te - ts > 0.6f) { st.Start = ts; st.End = Math.Min(len, te); }
                    }
                }
            }
            catch { }
            // The crossfade is 20% of the used span, held to 0.05–0.3 s: a 0.1–1.9 s span gives
            // 0.3.
            st.Fade = Math.Max(0.05f, Math.Min(0.3f, (st.End - st.Start) * 0.2f));
            Log.LogInfo(string.Format("Flame loop: clip {0:F2}s, using {1:F2}-{2:F2}s with {3:F2}s crossfade.",
                len, st.Start, st.End, st.Fade));
        }

        /// <summary>
        /// Adds a second component of the same type to the same GameObject and copies its placement
        /// and routing settings one by one, skipping any that fail; the copy starts silent,
        /// non-looping and not playing.
        /// </summary>
        static object MakeHelper(object a)
        {
            object go = P(a, "gameObject");
            object h = go.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(go, new object[] { a.GetType() });
            foreach (string n in new[] { "spatialBlend", "minDistance", "maxDistance", "rolloffMode",
                                         "outputAudioMixerGroup", "dopplerLevel", "priority" })
            { try { SP(h, n, P(a, n)); } catch { } }
            SP(h, "loop", false); SP(h, "playOnAwake", false); SP(h, "volume", 0f);
            return h;
        }

        /// <summary>
        /// Runs every flame Update frame. A little before the loop end, the helper starts the same
        /// clip at the trimmed start and fades in; then the main source jumps to the helper's
        /// position and the helper stops, so the loop carries on without the silent gap.
        /// </summary>
        static void TickLoop(object driver)
        {
            if (StreamAudioField == null) return;
            object src = StreamAudioField.GetValue(driver);
            int key = RuntimeHelpers.GetHashCode(driver);
            LoopState st;
            Loops.TryGetValue(key, out st);
            // Nothing happens until the driver has a live stream source.
            if (src == null || src.Equals(null)) return;
            object clip = P(src, "clip");
            bool playing = (bool)P(src, "isPlaying");
            if (clip == null || clip.Equals(null) || !playing)
            {
                // When the main source stops or loses its clip, the helper is stopped too and the
                // fade state cleared, so the next start begins clean.
                if (st != null && st.B != null && (bool)P(st.B, "isPlaying")) Call(st.B, "Stop");
                if (st != null) { st.Fading = false; st.PrevT = 0; }
                return;
            }
            if (st == null) { st = new LoopState(); Loops[key] = st; }
            // A changed clip is analyzed again, so Start, End and Fade always match the current
            // clip.
            if (!ReferenceEquals(st.Clip, clip)) AnalyzeClip(st, clip);
            if (st.B == null || st.B.Equals(null)) st.B = MakeHelper(src);
            float t = (float)P(src, "time");
            float vol = (float)P(src, "volume");
            // skip the clip's silent start
            if (!st.Fading && t < st.Start - 0.02f && st.PrevT <= t) { SP(src, "time", st.Start); t = st.Start; }
            // The fade window opens at End - Fade: with End 1.9 and Fade 0.3 it starts once the
            // main time is between 1.6 and 1.9.
            if (!st.Fading && t >= st.End - st.Fade && t < st.End)
            {
                SP(st.B, "clip", clip);
                try { SP(st.B, "pitch", P(src, "pitch")); } catch { }
                SP(st.B, "time", st.Start); SP(st.B, "volume", 0f);
                Call(st.B, "Play");
                st.Fading = true; st.FadeStart = Now;
            }
            if (st.Fading)
            {
                // x goes from 0 to 1 over Fade seconds of clock time, and the helper follows the
                // main source's volume times x while the main volume stays as it is.
                float x = (float)Math.Min(1.0, (Now - st.FadeStart) / st.Fade);
                SP(st.B, "volume", vol * x);
                bool wrapped = t < st.PrevT - 0.05f;
                // Handover happens when the main source reaches End, has wrapped back by more than
                // 0.05 s, or the fade is complete, whichever comes first.
                if (t >= st.End - 0.005f || wrapped || x >= 1f)   // the loop point arrived: hand over
                {
                    // The main source takes the helper's exact sample position, so it carries on
                    // from past the trimmed start.
                    SP(src, "timeSamples", P(st.B, "timeSamples"));
                    Call(st.B, "Stop");
                    SP(st.B, "volume", 0f);
                    st.Fading = false;
                    t = (float)P(src, "time");
                }
            }
            st.PrevT = t;
        }

        /// <summary>Damage reach of the flamethrower, derived from Better Armory's 8 meters.</summary>
        public static float FlameRange()
        {
            // This is null before Awake binds the config, and then the plain 8 m is used. The
            // multiplier is held to 0.25–4, so 1.5 gives 12 m and anything under 0.25 gives 2 m.
            float m = FlameRangeMult == null ? 1f : FlameRangeMult.Value;
            if (m < 0.25f) m = 0.25f;
            if (m > 4f) m = 4f;
            // The transpiled flame methods call this wherever they used to load 8, so a changed
            // multiplier applies on the next call without repatching.
            return 8f * m;
        }

        /// <summary>Radius of the hit cone where it meets a target. BA: 0.9 m, times the width multiplier.</summary>
        public static float FlameEndRadius() { return 0.9f * Clamp(FlameWidthMult == null ? 1f : FlameWidthMult.Value, 0.5f, 4f); }
        /// <summary>Radius of the cone at the nozzle. BA: 0.2 m, times the width multiplier.</summary>
        public static float FlameMuzzleRadius() { return 0.2f * Clamp(FlameWidthMult == null ? 1f : FlameWidthMult.Value, 0.5f, 4f); }

        static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Replaces each float literal 8, 0.9 and 0.2 in the patched method with a call to
        /// FlameRange, FlameEndRadius or FlameMuzzleRadius; every matching literal is replaced,
        /// whatever it is used for.
        /// </summary>
        static IEnumerable<CodeInstruction> RangeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getter = typeof(Plugin).GetMethod("FlameRange",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (var ci in instructions)
            {
                // 8 is matched exactly; 0.9 and 0.2 are matched within 0.00001.
                bool isRange = ci.opcode == OpCodes.Ldc_R4 && ci.operand is float && (float)ci.operand == 8f;
                bool isEnd = ci.opcode == OpCodes.Ldc_R4 && ci.operand is float && Math.Abs((float)ci.operand - 0.9f) < 0.00001f;
                bool isMuzzle = ci.opcode == OpCodes.Ldc_R4 && ci.operand is float && Math.Abs((float)ci.operand - 0.2f) < 0.00001f;
                if (isEnd || isMuzzle)
                {
                    MethodInfo g = typeof(Plugin).GetMethod(isEnd ? "FlameEndRadius" : "FlameMuzzleRadius",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    // A call with no arguments returning a float has the same stack effect as
                    // ldc.r4, and the copied labels and blocks keep branches and exception regions
                    // pointing at the new instruction.
                    var c2 = new CodeInstruction(OpCodes.Call, g);
                    c2.labels.AddRange(ci.labels); c2.blocks.AddRange(ci.blocks);
                    yield return c2;
                }
                else if (isRange)
                {
                    // Ldc_R4 8 loads a constant; swap it for a call returning our number.
                    var call = new CodeInstruction(OpCodes.Call, getter);
                    call.labels.AddRange(ci.labels);
                    call.blocks.AddRange(ci.blocks);
                    yield return call;
                }
                else yield return ci;
            }
        }

        /// <summary>
        /// Public instance properties only; a null object or a missing property gives null.
        /// </summary>
        static object GetP(object o, string name)
        {
            if (o == null) return null;
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return p == null ? null : p.GetValue(o, null);
        }
        /// <summary>
        /// Does nothing for a null object, a missing property or a read-only one.
        /// </summary>
        static void SetP(object o, string name, object v)
        {
            var p = o == null ? null : o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite) p.SetValue(o, v, null);
        }
        /// <summary>
        /// Scales a value-over-lifetime curve (MinMaxCurve). Constants are multiplied directly;
        /// any other mode gets its curve multiplier scaled.
        /// </summary>
        static void ScaleCurve(object module, string prop, float m)
        {
            object c = GetP(module, prop);
            if (c == null) return;
            // The mode enum is compared by name: Constant and TwoConstants scale the stored
            // constants, and every other mode scales curveMultiplier.
            string mode = Convert.ToString(GetP(c, "mode"));
            if (mode == "Constant") SetP(c, "constant", (float)GetP(c, "constant") * m);
            else if (mode == "TwoConstants")
            {
                SetP(c, "constantMin", (float)GetP(c, "constantMin") * m);
                SetP(c, "constantMax", (float)GetP(c, "constantMax") * m);
            }
            else SetP(c, "curveMultiplier", (float)GetP(c, "curveMultiplier") * m);
            // c is a boxed copy of the curve struct, so its edits reach the module only through
            // this setter.
            SetP(module, prop, c); // structs: write back
        }
        /// <summary>
        /// Formats a curve for the log in the same three cases that ScaleCurve handles.
        /// </summary>
        static string DescCurve(object module, string prop)
        {
            object c = GetP(module, prop);
            if (c == null) return "?";
            string mode = Convert.ToString(GetP(c, "mode"));
            if (mode == "Constant") return Convert.ToString(GetP(c, "constant"));
            if (mode == "TwoConstants") return GetP(c, "constantMin") + "-" + GetP(c, "constantMax");
            return mode + "x" + GetP(c, "curveMultiplier");
        }
        /// <summary>
        /// A missing module or a missing enabled property counts as off.
        /// </summary>
        static bool ModOn(object ps, string module)
        {
            var m = GetP(ps, module);
            object e = GetP(m, "enabled");
            return e is bool && (bool)e;
        }

        /// <summary>
        /// Writes one diagnostic line describing a particle system's main settings, its modules and
        /// its renderer; any failure is only warned about.
        /// </summary>
        static void DumpParticle(object ps, string tag)
        {
            try
            {
                var main = GetP(ps, "main");
                var tr0 = GetP(ps, "transform");
                string s =
                    "[Flame visual] " + tag + " '" + GetP(ps, "name") + "'" +
                    " life=" + DescCurve(main, "startLifetime") +
                    " speed=" + DescCurve(main, "startSpeed") +
                    " size=" + DescCurve(main, "startSize") +
                    " grav=" + DescCurve(main, "gravityModifier") +
                    " simSpeed=" + GetP(main, "simulationSpeed") +
                    " space=" + GetP(main, "simulationSpace") +
                    " scaling=" + GetP(main, "scalingMode") +
                    " lossyScale=" + GetP(tr0, "lossyScale") +
                    " shape=" + (ModOn(ps, "shape") ? ("" + GetP(GetP(ps, "shape"), "shapeType") + "/ang" + GetP(GetP(ps, "shape"), "angle") + "/len" + GetP(GetP(ps, "shape"), "length") + "/scale" + GetP(GetP(ps, "shape"), "scale")) : "off") +
                    " vel=" + (ModOn(ps, "velocityOverLifetime") ? ("on(z=" + DescCurve(GetP(ps, "velocityOverLifetime"), "z") + ",mod=" + DescCurve(GetP(ps, "velocityOverLifetime"), "speedModifier") + ")") : "off") +
                    " limit=" + (ModOn(ps, "limitVelocityOverLifetime") ? ("on(" + DescCurve(GetP(ps, "limitVelocityOverLifetime"), "limit") + ",damp=" + GetP(GetP(ps, "limitVelocityOverLifetime"), "dampen") + ",drag=" + DescCurve(GetP(ps, "limitVelocityOverLifetime"), "drag") + ")") : "off") +
                    " force=" + (ModOn(ps, "forceOverLifetime") ? "on" : "off") +
                    " noise=" + (ModOn(ps, "noise") ? ("on(" + DescCurve(GetP(ps, "noise"), "strength") + ")") : "off") +
                    " collision=" + (ModOn(ps, "collision") ? ("on(loss=" + DescCurve(GetP(ps, "collision"), "lifetimeLoss") + ")") : "off") +
                    " sub=" + (ModOn(ps, "subEmitters") ? "on" : "off") +
                    " trails=" + (ModOn(ps, "trails") ? "on" : "off");
                object r0 = null;
                // The renderer type is found by name and fetched with GetComponent; if that fails
                // the render details are left out.
                try { var rt = AccessTools.TypeByName("UnityEngine.ParticleSystemRenderer"); if (rt != null) { var gc = ps.GetType().GetMethod("GetComponent", new[] { typeof(Type) }); r0 = gc == null ? null : gc.Invoke(ps, new object[] { rt }); } } catch { }
                if (r0 != null) s += " render=" + GetP(r0, "renderMode") + " lenScale=" + GetP(r0, "lengthScale") + " velScale=" + GetP(r0, "velocityScale");
                Log.LogInfo(s);
            }
            catch (Exception e) { Log.LogWarning("[Flame visual] dump failed: " + e.Message); }
        }

        static void ParticlesPrefix(object __instance)
        {
            // Build the orange flame before Better Armory caches its stream particles.
            try
            {
                // This setting only changes what is drawn; the damage reach is set separately by
                // the transpiler.
                if (OrangeFlame == null || !OrangeFlame.Value) return;
                var f = __instance.GetType().GetField("_streamObject", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var go = f == null ? null : f.GetValue(__instance) as GameObject;
                if (go == null) return;
                // A length above 0.5 m is used as set; otherwise it follows the damage reach, 8 x
                // 1.5 = 12 m by default. Length is held to 1–40 m and glow to 0–20 before
                // FlameFx.Build.
                float len = FlameCustomLength.Value > 0.5f ? FlameCustomLength.Value : 8f * Clamp(FlameRangeMult.Value, 0.25f, 4f);
                FlameFx.Build(go, Clamp(len, 1f, 40f), Clamp(FlameGlow.Value, 0f, 20f), FlameWalls.Value);
            }
            catch (Exception e) { Log.LogWarning("[Flame visual] orange flame failed, keeping the blue one: " + e); }
        }

        static void ParticlesPostfix(object __instance)
        {
            try
            {
                // The multiplier is held to 0.25–6, and a missing setting counts as 1.
                float m = Clamp(FlameVisualMult == null ? 1f : FlameVisualMult.Value, 0.25f, 6f);
                var fp = __instance.GetType().GetField("_streamParticles", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var arr = fp == null ? null : fp.GetValue(__instance) as Array;
                if (arr == null) return;
                bool dump = !DumpedParticles;          // log the defaults once per play
                DumpedParticles = true;
                foreach (var item in arr)
                {
                    if (item == null) continue;
                    var fSys = item.GetType().GetField("System", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    object ps = fSys == null ? null : fSys.GetValue(item);
                    if (ps == null) continue;
                    if (dump) DumpParticle(ps, "before");
                    // With a multiplier of 1 the systems are only logged and never changed.
                    if (Math.Abs(m - 1f) < 0.001f) continue;
                    var psUnity = ps as ParticleSystem;
                    // Systems FlameFx reports hidden, or whose name starts with its holder name,
                    // are skipped, so only the remaining stream particles are sped up.
                    if (psUnity != null && (FlameFx.IsHiddenVanilla(psUnity) || psUnity.name.StartsWith(FlameFx.HolderName))) continue;
                    int id = RuntimeHelpers.GetHashCode(ps);
                    if (!ScaledParticles.Add(id)) continue;

                    object main = GetP(ps, "main");
                    // Speed and gravity are scaled by the same factor: the position v t + 1/2 g
                    // t^2 then grows by m at every moment, so the path keeps its shape and reaches
                    // m times as far in the same lifetime.
                    ScaleCurve(main, "startSpeed", m);
                    ScaleCurve(main, "gravityModifier", m);
                    // Scale the velocities so the puffs travel farther in the same time.
                    if (ModOn(ps, "velocityOverLifetime"))
                    {
                        var v = GetP(ps, "velocityOverLifetime");
                        ScaleCurve(v, "x", m); ScaleCurve(v, "y", m); ScaleCurve(v, "z", m);
                    }
                    if (ModOn(ps, "limitVelocityOverLifetime"))
                    {
                        var l = GetP(ps, "limitVelocityOverLifetime");
                        ScaleCurve(l, "limit", m); ScaleCurve(l, "limitX", m); ScaleCurve(l, "limitY", m); ScaleCurve(l, "limitZ", m);
                    }
                    if (ModOn(ps, "forceOverLifetime"))
                    {
                        var fo = GetP(ps, "forceOverLifetime");
                        ScaleCurve(fo, "x", m); ScaleCurve(fo, "y", m); ScaleCurve(fo, "z", m);
                    }
                    // Lengthen the emission shape; its radius is left alone.
                    if (ModOn(ps, "shape"))
                    {
                        var sh = GetP(ps, "shape");
                        var len = GetP(sh, "length");
                        // Only a float length is scaled; the shape's radius and angle stay as they
                        // were.
                        if (len is float) SetP(sh, "length", (float)len * m);
                    }
                    if (dump) DumpParticle(ps, "after x" + m);
                }
            }
            catch (Exception e) { Log.LogWarning("Flame visuals scale failed (damage range still applies): " + e.Message); }
        }
    }
}
