// Stand-in for the BetterArmory plug-in, whose weapons BoltActionCrits hooks by name at run time:
// gun configs and ballistics, the gun behaviour, the clip registries and the flamethrower's stream
// driver. The sounds are clips made in code; the scene has no walls, so the flame always runs its
// full reach. Written from what BoltActionCrits calls, by name and by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Y4NGZUpgrades.Weapons
{
    /// <summary>
    /// Holds a fixed table of five weapon configs keyed by id, which the gun behaviour reads
    /// through its ConfigId. FireOnce does nothing while the gate set by HoldFireGate is running,
    /// and plays the dry-fire clip when the magazine is empty. Otherwise it spends a round, plays
    /// the shot sound, hits the nearest living monster within 1 m of the holder's aim line with
    /// damage scaled by distance, and makes a noise. The registry builds one prefab per id and
    /// reuses it, filling its AudioClip fields by reflection with generated clips that are left
    /// unloaded. The gun-drop clip is made and loaded on first use, then set as item sounds. The
    /// flamethrower driver builds its particle children in Awake and caches them in Start, so
    /// SetLocalUse relies on Start having run; while emitting, Update aims the stream along the
    /// holder and damages monsters in its cone once per DamageInterval.
    /// </summary>
    public class WeaponConfig
    {
        public string Id;
        public int EnemyDamageClose;
        public int EnemyDamageFar;
        public int MagazineSize;

        public static readonly Dictionary<string, WeaponConfig> All = new[]
        {
            new WeaponConfig { Id = "kar98k", EnemyDamageClose = 5, EnemyDamageFar = 3, MagazineSize = 5 },
            new WeaponConfig { Id = "revolver", EnemyDamageClose = 2, EnemyDamageFar = 1, MagazineSize = 6 },
            new WeaponConfig { Id = "x18", EnemyDamageClose = 1, EnemyDamageFar = 1, MagazineSize = 12 },
            new WeaponConfig { Id = "mx16a4", EnemyDamageClose = 2, EnemyDamageFar = 1, MagazineSize = 30 },
            new WeaponConfig { Id = "flamethrower", EnemyDamageClose = 1, EnemyDamageFar = 1, MagazineSize = 100 },
        }.ToDictionary(c => c.Id);
    }

    public static class Y4NGZWeaponBallistics
    {
        // Close damage up to 15 m, falling evenly to far damage at 45 m.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ForceAtDistance(WeaponConfig config, float distance)
        {
            return (int)Math.Round(config.EnemyDamageClose + (config.EnemyDamageFar - config.EnemyDamageClose) * Mathf.Clamp01((distance - 15f) / 30f));
        }
    }

    public class Y4NGZWeaponBase : GrabbableObject
    {
        public string ConfigId;
        public int Magazine;
        public AudioClip[] FireClips;
        public AudioClip[] FireMechanicalClips;
        public float FireMechanicalClipDelaySeconds;
        public AudioClip ReloadTacClip, ReloadEmptyClip, ReloadStageStartClip, ReloadStageLoopClip, ReloadStageEndClip;
        public AudioClip FireClip, DryFireClip, ReloadStartClip, ReloadFinishClip, SafetyOnClip, SafetyOffClip;
        private AudioSource _shotAudio;
        private float _fireGateUntil;

        public WeaponConfig Config { get { return WeaponConfig.All[ConfigId]; } }

        void Awake()
        {
            _shotAudio = gameObject.AddComponent<AudioSource>();
            _shotAudio.playOnAwake = false;
            _shotAudio.spatialBlend = 1f;
        }

        // One round at the first living monster along the holder's aim (within 1 m of it), and the
        // shot's noise.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireOnce()
        {
            if (Time.time < _fireGateUntil) return;
            if (Magazine <= 0) { PlayLocalClip(DryFireClip, 1f); return; }
            Magazine--;
            PlayShotAudio();
            PlayerControllerB holder = playerHeldBy;
            if (holder == null) return;
            Vector3 from = holder.transform.position, aim = holder.transform.forward;
            EnemyAI hit = null;
            float nearest = float.MaxValue;
            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            {
                if (ai == null || ai.isEnemyDead) continue;
                Vector3 rel = ai.transform.position - from;
                float along = Vector3.Dot(rel, aim);
                if (along > 0f && along < nearest && (rel - aim * along).sqrMagnitude < 1f) { hit = ai; nearest = along; }
            }
            if (hit != null) hit.HitEnemy(Y4NGZWeaponBallistics.ForceAtDistance(Config, nearest), holder, true, -1);
            RoundManager.Instance.PlayAudibleNoise(from, 20f, 1f, 0, false, 1840);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginReload()
        {
            PlayLocalClip(Magazine == 0 ? ReloadEmptyClip : ReloadTacClip, 1f);
            Magazine = Config.MagazineSize;
        }

        public void HoldFireGate(float seconds) { _fireGateUntil = Time.time + seconds; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayShotAudio()
        {
            _shotAudio.PlayOneShot(FireClips != null && FireClips.Length > 0 ? FireClips[Magazine % FireClips.Length] : FireClip, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayLocalClip(AudioClip clip, float volume)
        {
            if (clip != null) _shotAudio.PlayOneShot(clip, volume);
        }
    }

    public static class NativeWeaponRegistry
    {
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // The natively built prefab of a gun, with every clip slot filled.
        public static GameObject PrefabFor(string id)
        {
            if (!WeaponConfig.All.ContainsKey(id)) return null;
            if (Prefabs.TryGetValue(id, out GameObject prefab)) return prefab;
            prefab = new GameObject("Y4NGZ_" + id + "_Prefab");
            var w = prefab.AddComponent<Y4NGZWeaponBase>();
            w.ConfigId = id;
            foreach (FieldInfo f in typeof(Y4NGZWeaponBase).GetFields())
                if (f.FieldType == typeof(AudioClip)) f.SetValue(w, Packed(id + "_" + f.Name.Replace("Clip", ""), 0.3f, 0.02f));
            w.FireClips = new[] { Packed(id + "_Fire1", 0.4f, 0.02f), Packed(id + "_Fire2", 0.4f, 0.02f) };
            w.FireMechanicalClips = new[] { Packed(id + "_Mechanical", 0.3f, 0.02f) };
            w.FireMechanicalClipDelaySeconds = 0.15f;
            return Prefabs[id] = prefab;
        }

        // A packed clip: noise between silent ends, unloaded until something loads it.
        internal static AudioClip Packed(string name, float seconds, float silentEnds)
        {
            const int rate = 22050;
            int n = (int)(seconds * rate), edge = (int)(silentEnds * rate);
            var noise = new System.Random(n);
            var data = new float[n];
            for (int i = edge; i < n - edge; i++) data[i] = (float)(noise.NextDouble() - 0.5);
            AudioClip clip = AudioClip.Create("Y4NGZ_" + name, n, 1, rate, false);
            clip.SetData(data, 0);
            clip.loadType = AudioClipLoadType.CompressedInMemory;
            clip.preloadAudioData = false;
            clip.UnloadAudioData();
            return clip;
        }
    }

    public static class WeaponSoundRegistry
    {
        static AudioClip _gunDrop;

        // The loud gun-drop clip, which this registry loads itself.
        internal static AudioClip GunDrop
        {
            get
            {
                if (_gunDrop == null) { _gunDrop = NativeWeaponRegistry.Packed("GunDrop", 0.5f, 0.02f); _gunDrop.LoadAudioData(); }
                return _gunDrop;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyFoley(Item item)
        {
            item.grabSFX = item.pocketSFX = item.dropSFX = GunDrop;
        }
    }

    public static class AmmoPickupRegistry
    {
        public static readonly Dictionary<string, Item> Items = WeaponConfig.All.Keys.Where(id => id != "flamethrower")
            .ToDictionary(id => id, id => new Item { itemName = id + " ammo" });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplySoundsToRegisteredItems()
        {
            foreach (Item item in Items.Values) item.pocketSFX = item.dropSFX = WeaponSoundRegistry.GunDrop;
        }
    }

    public class FlamethrowerStreamDriver : MonoBehaviour
    {
        public class StreamParticle { public ParticleSystem System; }

        public static int DirectDamage { get; set; } = 1;
        public static float DamageInterval { get; } = 0.5f;

        private bool _localTriggerHeld;
        private bool _streamEmitting;
        private GameObject _streamObject;
        private AudioSource _streamAudio;
        private StreamParticle[] _streamParticles;
        private float _nextDamage;
        private Vector3 _scorchPoint;
        private float _scorchDwell;

        // The nozzle with the blue flame, and the looping stream sound.
        void Awake()
        {
            _streamObject = new GameObject("Y4NGZ_FlameStream");
            _streamObject.transform.SetParent(transform, false);
            var blue = new Material(Shader.Find("HDRP/Unlit")) { name = "Y4NGZ_FlameBlue" };
            blue.SetColor("_UnlitColor", new Color(0.3f, 0.5f, 1f));
            blue.SetColor("_EmissiveColor", new Color(0f, 1f, 4f));
            foreach (string n in new[] { "Y4NGZ_FlameJet", "Y4NGZ_FlameSmoke" })
            {
                var go = new GameObject(n);
                go.transform.SetParent(_streamObject.transform, false);
                var ps = go.AddComponent<ParticleSystem>();
                ps.main.startSpeed = 10f;
                ps.main.startLifetime = 0.8f;
                ps.velocityOverLifetime.enabled = true;
                ps.velocityOverLifetime.z = 2f;
                ps.shape.enabled = true;
                ps.shape.length = 0.5f;
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = blue;
            }
            _streamAudio = gameObject.AddComponent<AudioSource>();
            _streamAudio.loop = true;
            _streamAudio.playOnAwake = false;
            _streamAudio.clip = NativeWeaponRegistry.Packed("FlameLoop", 2f, 0.25f);
        }

        void Start()
        {
            _streamAudio.clip.LoadAudioData();
            CacheStreamParticles();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CacheStreamParticles()
        {
            _streamParticles = _streamObject.GetComponentsInChildren<ParticleSystem>(true).Select(ps => new StreamParticle { System = ps }).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocalUse(bool firing)
        {
            _localTriggerHeld = _streamEmitting = firing;
            foreach (StreamParticle p in _streamParticles)
                if (firing) p.System.Play(); else p.System.Stop();
            if (firing) _streamAudio.Play(); else _streamAudio.Stop();
        }

        // While emitting, the stream follows the holder's aim and burns every monster in its cone
        // once every DamageInterval.
        void Update()
        {
            PlayerControllerB holder = GetComponent<GrabbableObject>().playerHeldBy;
            if (!_streamEmitting || holder == null) return;
            _streamObject.transform.position = holder.transform.position + Vector3.up;
            _streamObject.transform.forward = holder.transform.forward;
            if (!TryTraceStream(out float length)) return;
            AdvanceScorchDwell(length);
            if (Time.time < _nextDamage) return;
            _nextDamage = Time.time + DamageInterval;
            DamageEnemiesByCollider(holder, length);
        }

        // The stream's length up to the first wall; the host scene has none.
        bool TryTraceStream(out float length)
        {
            length = 8f;
            return _streamObject.activeInHierarchy;
        }

        void DamageEnemiesByCollider(PlayerControllerB player, float length)
        {
            Vector3 nozzle = _streamObject.transform.position;
            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                Vector3 body = ai.transform.position + Vector3.up;
                if (ai.isEnemyDead || (body - nozzle).magnitude - 0.9f > 8f) continue;
                if (IsPointInsideCone(body, length)) TouchEnemy(ai, player);
            }
        }

        // The cone is 0.2 m wide at the nozzle and 0.9 m at the tip.
        bool IsPointInsideCone(Vector3 point, float length)
        {
            Vector3 rel = point - _streamObject.transform.position, forward = _streamObject.transform.forward;
            float along = Vector3.Dot(rel, forward);
            if (along < 0f || along > length) return false;
            float radius = Mathf.Lerp(0.2f, 0.9f, along / 8f);
            return (rel - forward * along).sqrMagnitude <= radius * radius;
        }

        // How long the stream's end has stayed on one spot, for the scorch mark there.
        void AdvanceScorchDwell(float length)
        {
            Vector3 end = _streamObject.transform.position + _streamObject.transform.forward * Math.Min(length, 8f);
            _scorchDwell = (end - _scorchPoint).magnitude < 0.9f ? _scorchDwell + Time.deltaTime : 0f;
            _scorchPoint = end;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TouchEnemy(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy.isEnemyDead) return false;
            enemy.HitEnemy(DirectDamage, player, false, -9410);
            return true;
        }
    }
}
