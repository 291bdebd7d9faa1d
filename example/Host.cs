// The start: the host's part. It builds the scene, loads the plug-in the way BepInEx does, with
// BetterArmory already loaded, then runs the player's actions given as arguments and prints what
// each one left behind.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoltActionCrits;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Y4NGZUpgrades.Weapons;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// The local player, also registered as GameNetworkManager.localPlayerController; Face turns it
    /// toward Aimed, and the gun's holder fields point at it.
    /// </summary>
    public static PlayerControllerB Player;
    /// <summary>
    /// The monster the player faces. BuildScene sets it to the nearest monster and the "aim" action
    /// sets it by name. Fire and Frames turn the player toward it, so shots and the flame stream
    /// follow this choice.
    /// </summary>
    public static EnemyAI Aimed;
    /// <summary>
    /// The gun made by the last "hold". The "reload", "fire" and "flame" actions use it, so running
    /// any of them before a "hold" throws NullReferenceException.
    /// </summary>
    public static Y4NGZWeaponBase Weapon;
    static readonly List<Object> Scene = new List<Object>();
    /// <summary>
    /// Behaviours whose Start has already been called, so that Frames calls Start once, before the
    /// first Update of each behaviour.
    /// </summary>
    static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static double _lastFrame;
    /// <summary>
    /// How many HUD tips and played sounds were already printed, so that Print shows only what the
    /// last action added.
    /// </summary>
    static int _tipsPrinted, _soundsPrinted;

    public static void Main(string[] args)
    {
        // The plug-in is added after the scene exists. Its Start and Update run only when Frames
        // first finds it, which is during the first action that advances frames.
        BuildScene();
        LoadPlugin();
        Run(args);
    }

    // The player inside the building, four idle monsters with AI nodes around them, and the
    // game's own shotgun. Built again from scratch when called again.
    public static void BuildScene()
    {
        // Objects from an earlier build are destroyed before the list is cleared. The sound log
        // and the print counters are reset with them, so the output of a rebuilt scene starts
        // empty.
        foreach (Object o in Scene) Object.Destroy(o);
        Scene.Clear();
        AudioSource.Played.Clear();
        _tipsPrinted = _soundsPrinted = 0;
        // The shader is made only when Shader.Find finds none, so a rebuild does not add a second
        // one. The flamethrower driver looks this shader up by name when it builds its flame
        // material.
        if (Shader.Find("HDRP/Unlit") == null)
            new Shader("HDRP/Unlit", ("_UnlitColor", ShaderPropertyType.Color), ("_UnlitColorMap", ShaderPropertyType.Texture),
                ("_EmissiveColor", ShaderPropertyType.Color), ("_SurfaceType", ShaderPropertyType.Float), ("_BlendMode", ShaderPropertyType.Float));
        GameObject managers = Make(new GameObject("Managers"));
        managers.AddComponent<RoundManager>();
        managers.AddComponent<HUDManager>();
        // One chained statement adds the player and registers it as the network manager's local
        // player.
        managers.AddComponent<GameNetworkManager>().localPlayerController = Player = Make(new GameObject("Player")).AddComponent<PlayerControllerB>();
        Player.transform.position = new Vector3(0f, -100f, 0f);
        Player.gameObject.AddComponent<AudioSource>();
        // Each shotgun clip is 4410 samples at 22050 Hz, which is 0.2 s.
        Make(new Item { itemName = "Shotgun", grabSFX = Make(AudioClip.Create("ShotgunGrab", 4410, 1, 22050, false)), pocketSFX = Make(AudioClip.Create("ShotgunPocket", 4410, 1, 22050, false)) });

        // Every monster stands at y = -100, level with the player at the origin of that plane.
        // Their distances are: Crawler 10 m, Jester about 15.8 m, Hoarding bug about 26.9 m and
        // Flowerman 60 m.
        var monsters = new (string Name, Vector3 At, int HP)[]
        {
            ("Crawler", new Vector3(0f, -100f, 10f), 30), ("Hoarding bug", new Vector3(10f, -100f, 25f), 20),
            ("Flowerman", new Vector3(0f, -100f, 60f), 30), ("Jester", new Vector3(5f, -100f, 15f), 50),
        };
        var nodes = new List<GameObject>();
        // Each monster gets 12 nodes, at 5, 15 and 25 m along the +x, -x, +z and -z directions,
        // which makes 48 nodes in all. Every monster gets the whole list.
        foreach (var m in monsters)
            foreach (float d in new[] { 5f, 15f, 25f })
                foreach (Vector3 dir in new[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) })
                {
                    GameObject node = Make(new GameObject("AINode"));
                    node.transform.position = m.At + dir * d;
                    nodes.Add(node);
                }
        GameObject[] allNodes = nodes.ToArray();
        foreach (var m in monsters)
        {
            GameObject go = Make(new GameObject(m.Name));
            go.transform.position = m.At;
            var ai = go.AddComponent<EnemyAI>();
            ai.agent = go.AddComponent<NavMeshAgent>();
            ai.enemyType = Make(new EnemyType { enemyName = m.Name });
            ai.enemyHP = m.HP;
            // Each monster's destination is its own position, so Print shows it going where it
            // already is until something moves it.
            ai.destination = m.At;
            ai.allAINodes = allNodes;
            RoundManager.Instance.SpawnedEnemies.Add(ai);
        }
        // The squared distances are 100 for the Crawler and 250 for the Jester, so the Crawler is
        // aimed at first.
        Aimed = RoundManager.Instance.SpawnedEnemies.OrderBy(ai => (ai.transform.position - Player.transform.position).sqrMagnitude).First();
    }

    /// <summary>
    /// Registers the object for destruction on the next BuildScene and returns it, so creation and
    /// registration fit in one expression.
    /// </summary>
    static T Make<T>(T o) where T : Object { Scene.Add(o); return o; }

    public static Plugin LoadPlugin()
    {
        // Names the assembly that holds the flamethrower driver type.
        Console.WriteLine("BetterArmory loaded from " + typeof(FlamethrowerStreamDriver).Assembly.GetName().Name + ".dll");
        // Adding the component runs the BaseUnityPlugin constructor, which reads the plug-in
        // attribute and opens its config file. Main ignores the returned plug-in.
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static void Run(params string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string action = args[i];
            // Only "reload" and "ammo" take no argument; every other action consumes the next
            // element. For example, "hold kar98k fire 2 reload" gives three actions. A last action
            // that is missing its argument throws IndexOutOfRangeException.
            string arg = action == "reload" || action == "ammo" ? null : args[++i];
            Console.WriteLine("> " + action + " " + arg);
            switch (action)
            {
                case "hold": Hold(arg); break;
                // First throws InvalidOperationException when no monster has that name. A name
                // with a space, such as "Hoarding bug", must arrive as one argument.
                case "aim": Aimed = RoundManager.Instance.SpawnedEnemies.First(ai => ai.enemyType.enemyName == arg); break;
                case "fire": Fire(int.Parse(arg)); break;
                case "reload": Weapon.BeginReload(); break;
                case "flame": Flame(Seconds(arg)); break;
                case "wait": Frames(Seconds(arg)); break;
                case "ammo": Ammo(); break;
                default: throw new ArgumentException("unknown action '" + action + "'");
            }
            Print();
        }
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same way under any system locale.
    /// </summary>
    static float Seconds(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    // A new copy of the weapon, spawned with only its fire clips, as a network copy is.
    public static void Hold(string id)
    {
        // The prefab is read only for its fire clips. PrefabFor returns null for an unknown id, so
        // GetComponent then throws.
        var prefab = NativeWeaponRegistry.PrefabFor(id).GetComponent<Y4NGZWeaponBase>();
        GameObject go = Make(new GameObject(id));
        Weapon = go.AddComponent<Y4NGZWeaponBase>();
        Weapon.ConfigId = id;
        Weapon.Magazine = Weapon.Config.MagazineSize;
        // Only the fire clips are copied, so every other clip field stays null, and PlayLocalClip
        // skips null clips when reloading or dry firing.
        Weapon.FireClips = prefab.FireClips;
        Weapon.FireClip = prefab.FireClip;
        Weapon.itemProperties = Make(new Item { itemName = id });
        // Foley is applied before the grab sound is played, so the grab plays the clip that
        // ApplyFoley set.
        WeaponSoundRegistry.ApplyFoley(Weapon.itemProperties);
        // Only the flamethrower gets the stream driver, so "flame" with any other weapon fails on
        // a null driver.
        if (id == "flamethrower") go.AddComponent<FlamethrowerStreamDriver>();
        Weapon.playerHeldBy = Player;
        Player.currentlyHeldObjectServer = Weapon;
        Player.GetComponent<AudioSource>().PlayOneShot(Weapon.itemProperties.grabSFX, 1f);
        // 0.02 s is one frame, which gives the new components their Start and one Update.
        Frames(0.02f);
    }

    public static void Fire(int pulls)
    {
        for (int i = 0; i < pulls; i++)
        {
            // 0.25 s gives Math.Round(12.5), which rounds to even, so there are 12 frames (0.24 s
            // of game time) between pulls.
            if (i > 0) Frames(0.25f);
            Face();
            Weapon.FireOnce();
        }
    }

    public static void Flame(float seconds)
    {
        var driver = Weapon.GetComponent<FlamethrowerStreamDriver>();
        // Damage comes from the driver's own Update during these frames. The stream stays on only
        // for the frames in between.
        driver.SetLocalUse(true);
        Frames(seconds);
        driver.SetLocalUse(false);
    }

    public static void Ammo()
    {
        AmmoPickupRegistry.ApplySoundsToRegisteredItems();
        // After ApplySoundsToRegisteredItems every ammo item shares one pocket clip, so the first
        // item stands for all of them.
        Player.GetComponent<AudioSource>().PlayOneShot(AmmoPickupRegistry.Items.Values.First().pocketSFX, 1f);
    }

    // 50 frames a second in real time: each frame waits until 20 ms after the last one.
    public static void Frames(float seconds)
    {
        // The frame count is seconds × 50, rounded. For example, 1 s gives 50 frames, 0.02 s gives
        // 1 frame, and 0.01 s gives Math.Round(0.5) = 0 frames.
        for (int n = (int)Math.Round(seconds * 50f); n > 0; n--)
        {
            // After a slow frame the wait is negative and no sleep happens. Lost time is never
            // made up, because _lastFrame is reset to the present.
            double wait = _lastFrame + 0.02 - Clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait * 1000));
            _lastFrame = Clock.Elapsed.TotalSeconds;
            // Game time moves by exactly 20 ms a frame, whatever real time passed.
            Time.deltaTime = 0.02f;
            Time.time += 0.02f;
            Face();
            // The search runs every frame, so behaviours added during a frame are found, started
            // and updated on the next one.
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // Destroyed and inactive behaviours are skipped, and they are not marked as
                // started.
                if (b == null || !b.isActiveAndEnabled) continue;
                if (Started.Add(b)) Call(b, "Start");
                Call(b, "Update");
            }
        }
    }

    static void Call(MonoBehaviour b, string method)
    {
        // The method is found by name whether public or private. Types without one are skipped by
        // the null check.
        b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
    }

    // The player turns to the monster aimed at.
    static void Face()
    {
        Vector3 to = Aimed.transform.position - Player.transform.position;
        // Zeroing y keeps the aim horizontal, so only the direction in the ground plane counts.
        to.y = 0f;
        Player.transform.forward = to.normalized;
    }

    static void Print()
    {
        foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            Console.WriteLine(string.Format("  {0,-13} HP {1,3}{2}  at {3}  going to {4}  heard {5}", ai.enemyType.enemyName, ai.enemyHP,
                ai.isEnemyDead ? " (dead)" : "", ai.transform.position, ai.agent.destination, ai.lastNoiseHeard ?? "nothing"));
        List<string> tips = HUDManager.Instance.tipsShown;
        Console.WriteLine("  tips shown: " + string.Join(" | ", tips.Skip(_tipsPrinted)));
        Console.WriteLine("  sounds played: " + string.Join(", ", AudioSource.Played.Skip(_soundsPrinted)));
        // The counters are updated only after printing, so each action's output lists just its own
        // additions.
        _tipsPrinted = tips.Count;
        _soundsPrinted = AudioSource.Played.Count;
    }
}
