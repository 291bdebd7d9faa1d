/*
 * Gunshots and flamethrower fire can take temporary control of monsters, and weapon-handling
 * sounds are swapped for quieter ones. A transpiler on EnemyAI.Update sends every DoAIInterval
 * call through Gate. Gate either steers a monster listed in the shared Active table or lets its
 * own AI run. Active is filled from two places: NoisePrefix, which runs before
 * RoundManager.PlayAudibleNoise, adds lure takeovers, and FlameTick, called from outside each
 * flamethrower tick, adds flee takeovers. Release ends a takeover and starts the scare cooldown.
 * Bind must run before Patch, because Patch and every hook read the config entries it creates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BoltActionCrits
{
    // Lets gunfire and flames get monsters' attention.
    //
    //   - Gunshot = the game's own audible noise. Its range is widened, and
    //     idle monsters nearby are walked over to where it was fired.
    //   - Flame = proximity, because the flamethrower makes no noise.
    //
    // Takeover is local: the monster's behaviour state is held until it
    // arrives or the time runs out. Only the owner of a monster steers it.
    // If anything looks off the vanilla call still runs, so a bug here
    // degrades to the monster's normal behaviour.
    internal static class MonsterReactions
    {
        /// <summary>
        /// Filled by Bind. Every hook reads .Value on each call, so edits made while running apply
        /// at once.
        /// </summary>
        internal static ConfigEntry<bool> LureOn, ScareOn, LogReactions;
        internal static ConfigEntry<float> LureRadius, LureChance, LureSeconds;
        internal static ConfigEntry<float> NoiseMult;
        internal static ConfigEntry<float> ScareSeconds, ScareCooldown;
        internal static ConfigEntry<string> Ignored;

        /// <summary>
        /// Only noises with this id are widened or lure monsters. Every other noise passes through
        /// the prefix untouched.
        /// </summary>
        private const int GunshotNoiseId = 1840;

        /// <summary>
        /// One temporary order for one monster. Until is an absolute Time.time deadline. StartState
        /// is the behaviour index recorded when the takeover began.
        /// </summary>
        private class Takeover
        {
            public bool Flee;
            public Vector3 Target;
            public float Until;
            public int StartState;
        }

        /// <summary>
        /// Holds at most one takeover per monster. Writing a new one for the same monster replaces
        /// the old one, so a burn overrides a lure.
        /// </summary>
        private static readonly Dictionary<EnemyAI, Takeover> Active = new Dictionary<EnemyAI, Takeover>();
        /// <summary>
        /// Time.time before which a monster cannot be scared again. Release sets it only after a
        /// flee ends. Sweep deletes expired entries.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> ScareImmuneUntil = new Dictionary<EnemyAI, float>();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Shared by all three reaction log lines, so logging stops for good after 200 messages
        /// even with LogReactions on.
        /// </summary>
        private static int _logBudget = 200;

        internal static void Bind(ConfigFile cfg)
        {
            LureOn = cfg.Bind("Monster Reactions", "Gunshots Lure Monsters", true,
                "Idle monsters that hear a gunshot come to investigate where it was fired.");
            LureRadius = cfg.Bind("Monster Reactions", "Gunshot Lure Radius", 45f,
                "How far away (m) a monster can hear a gunshot and come looking.");
            LureChance = cfg.Bind("Monster Reactions", "Gunshot Lure Chance", 0.6f,
                "Chance (0-1) each idle monster in range comes to investigate.");
            LureSeconds = cfg.Bind("Monster Reactions", "Gunshot Lure Seconds", 12f,
                "Longest a monster spends walking to the gunshot before going back to normal.");
            NoiseMult = cfg.Bind("Monster Reactions", "Gunshot Noise Multiplier", 1.5f,
                "Multiplies how far the game's own hearing reaches for gunshots (dogs, etc.). 1 = Better Armory default.");

            ScareOn = cfg.Bind("Monster Reactions", "Flame Scares Monsters", true,
                "Monsters caught in the flamethrower run away from it for a moment.");
            ScareSeconds = cfg.Bind("Monster Reactions", "Flame Scare Seconds", 3f,
                "How long a burned monster runs away.");
            ScareCooldown = cfg.Bind("Monster Reactions", "Flame Scare Cooldown", 6f,
                "After running away, how long before the same monster can be scared again.");

            // Stationary or scripted monsters that must never be redirected,
            // and monsters with their own special behaviour.
            Ignored = cfg.Bind("Monster Reactions", "Ignored Monsters",
                "Spring,Jester,Earth Leviathan,Blob,RadMech,Girl,Lasso,RunningLasso,Butler Bees,Red Locust Bees,Docile Locust Bees,Manticoil,Centipede,Red pill,Clay Surgeon,Maneater,Bush Wolf,Cadaver Growths,Cadaver Bloom,Observer,Herobrine,SlendermanEnemy",
                "Monsters (internal enemy names, comma separated) that never react. Stationary or special-behaviour monsters are listed so they keep working normally.");
            LogReactions = cfg.Bind("Monster Reactions", "Log Monster Reactions", false,
                "Log when a monster is lured or scared (for testing).");
        }

        internal static void Patch(Harmony harmony)
        {
            // Cached once. Release writes to this field through reflection and skips the write if
            // the lookup returned null.
            _prevDestination = AccessTools.Field(typeof(EnemyAI), "prevDestination");

            var update = AccessTools.Method(typeof(EnemyAI), "Update");
            harmony.Patch(update, transpiler: new HarmonyMethod(
                typeof(MonsterReactions).GetMethod("UpdateTranspiler", BindingFlags.Static | BindingFlags.NonPublic)));

            var noise = AccessTools.Method(typeof(RoundManager), "PlayAudibleNoise");
            harmony.Patch(noise, prefix: new HarmonyMethod(
                typeof(MonsterReactions).GetMethod("NoisePrefix", BindingFlags.Static | BindingFlags.NonPublic)));

            Plugin.Log.LogInfo("Monster reactions active: gunshot lure " + (LureOn.Value ? "on" : "off")
                + ", flame scare " + (ScareOn.Value ? "on" : "off") + ".");
        }

        // Every DoAIInterval call inside EnemyAI.Update goes through Gate, so
        // a monster under takeover is steered instead of running its own AI.
        private static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only this exact method is replaced. Any other call in Update is yielded unchanged.
            var target = AccessTools.Method(typeof(EnemyAI), "DoAIInterval");
            var gate = typeof(MonsterReactions).GetMethod("Gate", BindingFlags.Static | BindingFlags.NonPublic);

            foreach (var ci in instructions)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && ci.operand as MethodInfo == target)
                {
                    // The EnemyAI that was already pushed as the call's receiver becomes Gate's
                    // single argument, so the stack stays balanced without adding any
                    // instructions.
                    var replacement = new CodeInstruction(OpCodes.Call, gate);
                    // Labels and exception blocks move to the replacement, so branches and try
                    // regions that pointed at the old call now land on Gate.
                    replacement.labels.AddRange(ci.labels);
                    replacement.blocks.AddRange(ci.blocks);
                    // Counts patched call sites for every Update body transpiled.
                    Replaced++;
                    yield return replacement;
                    continue;
                }
                yield return ci;
            }
        }

        /// <summary>
        /// A monster with a takeover skips DoAIInterval while Steer reports it is held. When Steer
        /// ends the takeover or throws, the takeover is released and the normal interval runs in
        /// the same call.
        /// </summary>
        private static void Gate(EnemyAI ai)
        {
            // Checking the count first keeps the dictionary lookup off the path when nothing is
            // under takeover.
            if (ai != null && Active.Count > 0)
            {
                Takeover t;
                if (Active.TryGetValue(ai, out t))
                {
                    bool held;
                    try { held = Steer(ai, t); }
                    catch (Exception e)
                    {
                        held = false;
                        Plugin.Log.LogWarning("Monster reaction stopped: " + e.Message);
                    }
                    if (held) return;

                    Release(ai, t);
                }
            }
            ai.DoAIInterval();
        }

        internal static int Replaced;

        // Keeps the monster walking to the takeover target. Returns false
        // once the takeover is over and the monster should act normally.
        private static bool Steer(EnemyAI ai, Takeover t)
        {
            // Death or passing the deadline ends a takeover of either kind.
            if (ai.isEnemyDead || Time.time > t.Until) return false;

            NavMeshAgent agent = ai.agent;
            // SetDestination needs an active agent that sits on the NavMesh, so otherwise the
            // monster is let go.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;

            if (!t.Flee)
            {
                // A lure ends as soon as the monster's own logic changes state or starts chasing a
                // player. Flee takeovers skip these checks and the arrival check, and run until
                // their deadline.
                if (ai.currentBehaviourStateIndex != t.StartState || ai.movingTowardsTargetPlayer)
                    return false;   // the monster chose to do something else

                Vector3 here = ai.transform.position;
                Vector3 gap = here - t.Target;
                gap.y = 0f;
                // The distance is measured on the horizontal plane only. Squared 9 means 3 m, so a
                // monster 2 m east and 2 m north of the shot (8 < 9) counts as arrived, while 3 m
                // east and 1 m north (10) keeps walking.
                if (gap.sqrMagnitude < 9f) return false;   // arrived, let it idle
            }

            // The destination is not changed during special animations, but the takeover stays in
            // place.
            if (!ai.inSpecialAnimation)
                agent.SetDestination(t.Target);
            // Runs every held interval, so clients follow the owner's steered position.
            ai.SyncPositionToClients();
            return true;
        }

        private static void Release(EnemyAI ai, Takeover t)
        {
            Active.Remove(ai);
            // The cooldown is clamped so a negative setting gives no immunity rather than a past
            // time.
            if (t.Flee)
                ScareImmuneUntil[ai] = Time.time + Math.Max(0f, ScareCooldown.Value);

            try
            {
                // poison the remembered spot so the monster's own steering
                // sets its destination again
                if (_prevDestination != null)
                    _prevDestination.SetValue(ai, new Vector3(float.NaN, 0f, 0f));
            }
            catch { }

            // The post-decrement spends budget only while logging is on.
            if (LogReactions.Value && _logBudget-- > 0)
                Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " back to normal.");
        }

        private static FieldInfo _prevDestination;

        // ---------- target and eligibility ----------

        private static HashSet<string> _ignored;
        private static string _ignoredRaw;

        /// <summary>
        /// Falls back to "?" when the type is missing. No list entry in the default config matches
        /// it.
        /// </summary>
        private static string Name(EnemyAI ai)
        {
            return ai != null && ai.enemyType != null ? ai.enemyType.enemyName : "?";
        }

        /// <summary>
        /// The set is rebuilt only when the config text differs from the last parse. Entries are
        /// trimmed and empty ones dropped, and matching ignores case, so " spring , ,Jester" gives
        /// {spring, Jester}, which matches "Spring".
        /// </summary>
        private static bool IsIgnored(EnemyAI ai)
        {
            string raw = Ignored.Value ?? string.Empty;
            if (_ignored == null || raw != _ignoredRaw)
            {
                _ignoredRaw = raw;
                _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in raw.Split(','))
                    if (s.Trim().Length > 0) _ignored.Add(s.Trim());
            }
            return _ignored.Contains(Name(ai));
        }

        /// <summary>
        /// Only the owner may start a takeover, because Steer's movement and position sync come
        /// from whoever runs it.
        /// </summary>
        private static bool Usable(EnemyAI ai)
        {
            return ai != null
                && ai.IsOwner                       // the owner steers movement for everyone
                && !ai.isEnemyDead
                && ai.agent != null && ai.agent.enabled
                && ai.enemyType != null
                && !IsIgnored(ai);
        }

        /// <summary>
        /// Sweeps run at most once every 5 s, and only when a gunshot or flame check triggers them.
        /// </summary>
        private static float _nextSweep;

        private static void Sweep()
        {
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 5f;

            // Removal is collected first because a Dictionary cannot change while it is being
            // enumerated.
            var dead = new List<EnemyAI>();
            // Unity's overloaded == makes destroyed monsters equal null, so their stale entries
            // are found here.
            foreach (var kv in Active)
                if (kv.Key == null) dead.Add(kv.Key);
            foreach (var kv in ScareImmuneUntil)
                if (kv.Key == null || kv.Value < Time.time) dead.Add(kv.Key);
            foreach (EnemyAI ai in dead)
            {
                // Each collected monster is removed from both tables, so an expired immunity also
                // drops any takeover the same monster holds.
                Active.Remove(ai);
                ScareImmuneUntil.Remove(ai);
            }
        }

        // ---------- gunshot lure ----------

        private static void NoisePrefix(Vector3 noisePosition, ref float noiseRange, int noiseID)
        {
            // Harmony binds these parameters by name to PlayAudibleNoise's arguments. Because
            // noiseRange is ref, the widened range is what the original method uses.
            if (noiseID != GunshotNoiseId) return;
            try
            {
                // A setting of 10 is clamped to 5, so a 20 m noise reaches 100 m. A setting of 0
                // gives 0.25, or 5 m.
                float mult = Mathf.Clamp(NoiseMult.Value, 0.25f, 5f);
                // The range is widened even when luring is off or there is no RoundManager,
                // because those checks come after it.
                noiseRange = noiseRange * mult;

                if (!LureOn.Value || RoundManager.Instance == null) return;

                Sweep();

                // the interior sits far below the surface
                bool inside = noisePosition.y < -80f;

                float r2 = LureRadius.Value * LureRadius.Value;

                foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
                {
                    // A monster already under any takeover is neither re-lured nor given a fresh
                    // deadline.
                    if (!Usable(ai) || Active.ContainsKey(ai)) continue;
                    // only monsters on the same side (inside/outside) as the shot
                    if (ai.isOutside == inside) continue;
                    // Only monsters in behaviour state 0 that have no target are lured, so
                    // StartState is always 0 for lures.
                    if (ai.movingTowardsTargetPlayer || ai.targetPlayer != null
                        || ai.currentBehaviourStateIndex != 0) continue;
                    // LureRadius is compared squared. With 45 m, a monster at 40 m (1600 ≤ 2025)
                    // can be lured, while one at 50 m (2500) cannot.
                    if ((ai.transform.position - noisePosition).sqrMagnitude > r2) continue;

                    double roll;
                    // The lock serializes use of the shared System.Random.
                    lock (Rng)
                    {
                        roll = Rng.NextDouble();
                    }
                    // Each eligible monster rolls on its own. A chance of 0.6 lures a monster when
                    // the roll falls in [0, 0.6). A chance of 0 or less never lures, and 1 or more
                    // always does.
                    if (roll >= LureChance.Value) continue;

                    // The target is the shot's position itself, so the monster walks to where the
                    // gun was fired.
                    Active[ai] = new Takeover
                    {
                        Flee = false,
                        Target = noisePosition,
                        Until = Time.time + LureSeconds.Value,
                        StartState = ai.currentBehaviourStateIndex,
                    };

                    if (LogReactions.Value && _logBudget-- > 0)
                        Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " heard a gunshot "
                            + Mathf.Sqrt((ai.transform.position - noisePosition).sqrMagnitude).ToString("0")
                            + " m away and is coming to look.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gunshot lure failed: " + e.Message);
            }
        }

        // ---------- flame scare ----------

        private static FieldInfo _streamObjectField, _streamEmittingField;

        private static float _nextScareCheck;

        /// <summary>
        /// driver is the flamethrower object whose private stream fields are read. reach,
        /// muzzleRadius and endRadius describe the flame cone in metres, from the muzzle along the
        /// stream's forward axis.
        /// </summary>
        internal static void FlameTick(object driver, float reach, float muzzleRadius, float endRadius)
        {
            if (!ScareOn.Value || RoundManager.Instance == null) return;

            // The fields are looked up from the type of the first driver seen and then reused for
            // every later call.
            if (_streamObjectField == null)
            {
                Type t = driver.GetType();
                _streamObjectField = AccessTools.Field(t, "_streamObject");
                _streamEmittingField = AccessTools.Field(t, "_streamEmitting");
                if (_streamObjectField == null || _streamEmittingField == null)
                {
                    // Setting the config entry off makes every later call return at the first
                    // check.
                    ScareOn.Value = false;
                    Plugin.Log.LogWarning("Flame scare: stream fields not found, turning it off.");
                    return;
                }
            }

            if (!(bool)_streamEmittingField.GetValue(driver)) return;
            var go = _streamObjectField.GetValue(driver) as GameObject;
            if (go == null || !go.activeInHierarchy) return;
            // This throttle is static and shared by every driver, so monsters are checked at most
            // once every 0.15 s in total.
            if (Time.time < _nextScareCheck) return;
            _nextScareCheck = Time.time + 0.15f;

            Sweep();
            Vector3 muzzle = go.transform.position;
            Vector3 fwd = go.transform.forward;

            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            {
                if (!Usable(ai)) continue;

                Takeover already;
                // A monster already fleeing keeps its first escape point. A lured monster can be
                // switched to fleeing.
                if (Active.TryGetValue(ai, out already) && already.Flee) continue;
                float immuneUntil;
                if (ScareImmuneUntil.TryGetValue(ai, out immuneUntil) && Time.time < immuneUntil) continue;

                // A point 1 m above the monster's origin is tested against the cone.
                Vector3 chest = ai.transform.position + Vector3.up * 1f;
                Vector3 rel = chest - muzzle;
                float along = Vector3.Dot(rel, fwd);
                // along is the distance of that point along the flame's axis, so points behind the
                // muzzle or past reach are skipped.
                if (along < 0f || along > reach) continue;
                // The cone widens linearly, with 0.6 m of slack added. With muzzleRadius 0.5,
                // endRadius 2.5 and reach 10, a point 5 m along gets a radius of 1.5 + 0.6 = 2.1
                // m, so it is hit if its squared distance from the axis is at most 4.41.
                float beamHere = Mathf.Lerp(muzzleRadius, endRadius, along / reach) + 0.6f;
                if ((rel - fwd * along).sqrMagnitude > beamHere * beamHere) continue;

                // The flee point is picked once here and never recomputed while the takeover
                // lasts.
                Vector3 dest = FleeTarget(ai, muzzle);
                Active[ai] = new Takeover
                {
                    Flee = true,
                    Target = dest,
                    Until = Time.time + ScareSeconds.Value,
                    StartState = ai.currentBehaviourStateIndex,
                };

                if (LogReactions.Value && _logBudget-- > 0)
                    Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " got burned and is running away.");
            }
        }

        // The nearby AI node that is farthest from the flame for the least
        // walking, so a scared monster runs clear of it instead of into it.
        private static Vector3 FleeTarget(EnemyAI ai, Vector3 flame)
        {
            Vector3 here = ai.transform.position;
            float hereFlame = (here - flame).sqrMagnitude;

            // The fallback when no node qualifies is 12 m straight out from the flame past the
            // monster. If the monster sits on the flame, normalized gives zero and it stays where
            // it is.
            Vector3 best = here + (here - flame).normalized * 12f;
            float bestScore = float.MinValue;

            if (ai.allAINodes != null)
                foreach (GameObject n in ai.allAINodes)
                {
                    if (n == null) continue;
                    Vector3 p = n.transform.position;
                    float toHere = (p - here).sqrMagnitude;
                    // Candidate nodes must lie 4 to 30 m away, compared as squares.
                    if (toHere < 16f || toHere > 30f * 30f) continue;   // need somewhere to run to
                    float fromFlame = (p - flame).sqrMagnitude;
                    if (fromFlame <= hereFlame) continue;               // must be away from the flame
                    // Distance from the flame counts fully, and walking distance counts half, both
                    // as squares. A node 20 m from the flame and 10 m away scores 400 − 50 = 350.
                    // That beats a node 22 m from the flame and 25 m away, which scores 484 −
                    // 312.5 = 171.5.
                    float score = fromFlame - toHere * 0.5f;
                    if (score > bestScore) { bestScore = score; best = p; }
                }
            return best;
        }
    }

    // Weapon foley fixes.
    //   - Better Armory plays the loud gun-drop sound when switching weapons.
    //     We swap it for something meant for handling a weapon.
    //   - Its ammo pickup registry wires the same loud sound to pocketing
    //     clips; that is replaced too.
    internal static class SwapSounds
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<string> Style;
        internal static ConfigEntry<float> Volume;

        /// <summary>
        /// The registry's static Items field, read in AmmoPostfix. That hook is installed only when
        /// this field is found.
        /// </summary>
        private static FieldInfo _ammoItems;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("Audio Fix", "Fix Weapon Swap Sound", true,
                "Better Armory plays its loud 'gun dropped' sound when you switch to or away from a gun. "
                + "This replaces the switch sound and keeps the real drop sound.");
            Style = cfg.Bind("Audio Fix", "Swap Sound Style", "Vanilla",
                new ConfigDescription("Vanilla = the normal shotgun handling sound. Quiet = Better Armory's own sound, turned down.",
                    new AcceptableValueList<string>("Vanilla", "Quiet")));
            Volume = cfg.Bind("Audio Fix", "Swap Sound Volume", 0.3f,
                "Volume of the Quiet style (1 = as loud as dropping the gun).");
        }

        /// <summary>
        /// armory is the weapon assembly. Its types are looked up by full name, and each hook is
        /// installed only if its type and member are found.
        /// </summary>
        internal static void Patch(Harmony harmony, Assembly armory)
        {
            Type fx = armory.GetType("Y4NGZUpgrades.Weapons.WeaponSoundRegistry");
            Type am = armory.GetType("Y4NGZUpgrades.Weapons.AmmoPickupRegistry");

            MethodInfo applyFoley = fx != null ? AccessTools.Method(fx, "ApplyFoley") : null;
            MethodInfo applyAmmo = am != null ? AccessTools.Method(am, "ApplySoundsToRegisteredItems") : null;
            _ammoItems = am != null ? AccessTools.Field(am, "Items") : null;

            int n = 0;
            if (applyFoley != null)
            {
                harmony.Patch(applyFoley, postfix: new HarmonyMethod(
                    typeof(SwapSounds).GetMethod("WeaponPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                n++;
            }
            if (applyAmmo != null && _ammoItems != null)
            {
                harmony.Patch(applyAmmo, postfix: new HarmonyMethod(
                    typeof(SwapSounds).GetMethod("AmmoPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                n++;
            }
            // n counts the hooks actually installed.
            Plugin.Log.LogInfo("Weapon swap sound fix active (" + n + "/2 hooks, style " + Style.Value + ").");
        }

        /// <summary>
        /// Harmony fills item from the patched method's argument of the same name, after ApplyFoley
        /// has set up the item's sounds.
        /// </summary>
        private static void WeaponPostfix(Item item)
        {
            if (!On.Value || item == null) return;
            try
            {
                // The drop sound is left alone and serves as the source for both replacements.
                AudioClip drop = item.dropSFX;
                item.grabSFX = Replacement(drop, grab: true);
                item.pocketSFX = Replacement(drop, grab: false);
                LogOnce(item);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Swap sound fix (gun) failed: " + e.Message); }
        }

        private static void AmmoPostfix()
        {
            if (!On.Value) return;
            try
            {
                // Items is static, so it is read with a null instance. Values that are not Item
                // are skipped.
                var dict = _ammoItems.GetValue(null) as System.Collections.IDictionary;
                if (dict == null) return;
                foreach (object v in dict.Values)
                {
                    var item = v as Item;
                    if (item == null) continue;
                    item.pocketSFX = Replacement(item.dropSFX, grab: false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Swap sound fix (ammo) failed: " + e.Message); }
        }

        /// <summary>
        /// The Vanilla style uses the found shotgun clips, and pocketing falls back to the grab
        /// clip. If no vanilla clip is found, or the style is Quiet, a quieter copy of the drop
        /// sound is used. If that copy cannot be made, the drop sound itself comes back.
        /// </summary>
        private static AudioClip Replacement(AudioClip drop, bool grab)
        {
            if (string.Equals(Style.Value, "Vanilla", StringComparison.OrdinalIgnoreCase))
            {
                FindVanilla();
                AudioClip c = grab ? _vanillaGrab : (_vanillaPocket ?? _vanillaGrab);
                if (c != null) return c;
            }
            return QuietCopy(drop) ?? drop;
        }

        // The loaded vanilla shotgun foley, searched for until found.
        private static AudioClip _vanillaGrab, _vanillaPocket;
        private static bool _searchedVanilla;

        private static void FindVanilla()
        {
            // A failed search is retried on every call, because the early return needs a clip to
            // have been found.
            if (_searchedVanilla && _vanillaGrab != null) return;
            _searchedVanilla = true;
            foreach (Item it in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (it == null || it.grabSFX == null) continue;
                if (!string.Equals(it.itemName, "Shotgun", StringComparison.OrdinalIgnoreCase)) continue;
                // Better Armory's own sound is named "Y4NGZ_..." and must not
                // be what we hand back to it
                if (it.grabSFX.name.StartsWith("Y4NGZ", StringComparison.OrdinalIgnoreCase)) continue;
                _vanillaGrab = it.grabSFX;
                // An unsuitable pocket clip is stored as null, so Replacement uses the grab clip
                // for pocketing instead.
                _vanillaPocket = it.pocketSFX != null && !it.pocketSFX.name.StartsWith("Y4NGZ", StringComparison.OrdinalIgnoreCase)
                    ? it.pocketSFX : null;
                return;
            }
        }

        // Same audio data scaled down, cached. Needs the source to be
        // readable; if Unity will not give it to us we play it at full.
        private static readonly Dictionary<AudioClip, AudioClip> Quiet = new Dictionary<AudioClip, AudioClip>();

        /// <summary>
        /// Copies are cached per source clip. A cached copy that Unity has destroyed compares null
        /// and is rebuilt.
        /// </summary>
        private static AudioClip QuietCopy(AudioClip src)
        {
            if (src == null) return null;
            AudioClip hit;
            if (Quiet.TryGetValue(src, out hit) && hit != null) return hit;

            // The volume is clamped, so 0.3 multiplies every sample by 0.3 and values above 1
            // never make the copy louder than the source.
            float k = Mathf.Clamp(Volume.Value, 0f, 1f);
            if (src.loadState != AudioDataLoadState.Loaded) src.LoadAudioData();
            // Data that is still unloaded or empty returns null, and the caller then falls back to
            // the full drop sound.
            if (src.loadState != AudioDataLoadState.Loaded || src.samples <= 0) return null;

            // GetData returns interleaved samples, so the buffer holds frames times channels.
            float[] data = new float[src.samples * src.channels];
            if (!src.GetData(data, 0)) return null;
            for (int i = 0; i < data.Length; i++) data[i] *= k;

            // The final argument creates a non-streamed clip that holds all the scaled data at
            // once.
            AudioClip copy = AudioClip.Create(src.name + "_swap", src.samples, src.channels, src.frequency, false);
            copy.SetData(data, 0);
            // This flag keeps the copy out of saves and stops scene unloads from destroying it.
            copy.hideFlags = HideFlags.HideAndDontSave;
            Quiet[src] = copy;
            return copy;
        }

        private static bool _logged;
        /// <summary>
        /// Logs the sounds of the first patched weapon only, once per run.
        /// </summary>
        private static void LogOnce(Item item)
        {
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo("Swap sound for '" + item.itemName + "': grab='" + (item.grabSFX != null ? item.grabSFX.name : "none")
                + "' pocket='" + (item.pocketSFX != null ? item.pocketSFX.name : "none")
                + "' drop='" + (item.dropSFX != null ? item.dropSFX.name : "none") + "'.");
        }
    }
}
