/*
 * Checks FlamethrowerStreamDriver through the PluginTest base. Each test changes settings with Set
 * and builds a fresh driver with Flamethrower(). It then drives time with Host.Flame or
 * Host.Frames, or calls TouchEnemy directly, and reads monster HP, the Log and Tips lists, and the
 * built particle systems and audio sources. The Crawler starts at 30 HP and the Jester at 50.
 * Tests that want crits set Crit Chance again after the helper has zeroed it.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Y4NGZUpgrades.Weapons;
using Object = UnityEngine.Object;

public class FlameTests : PluginTest
{
    // A new flamethrower aimed at the Crawler, 10 m ahead, with no crits and no scare.
    FlamethrowerStreamDriver Flamethrower()
    {
        Set("Monster Reactions", "Flame Scares Monsters", false);
        Set("Flame Thrower", "Crit Chance", 0f);
        Host.Hold("flamethrower");
        return Host.Weapon.GetComponent<FlamethrowerStreamDriver>();
    }

    static Transform Stream { get { return Host.Weapon.transform.Find("Y4NGZ_FlameStream"); } }
    /// <summary>
    /// Walks a slash-separated path one child at a time, since the stub Transform.Find matches only
    /// direct children. A missing step throws NullReferenceException.
    /// </summary>
    static ParticleSystem System(string path) { return path.Split('/').Aggregate(Stream, (t, n) => t.Find(n)).GetComponent<ParticleSystem>(); }

    /// <summary>
    /// HitEnemy always throws here, so a test can check what TouchEnemy leaves behind when the hit
    /// fails.
    /// </summary>
    class ThrowingMonster : EnemyAI
    {
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { throw new InvalidOperationException(); }
    }

    [Fact]
    public void FlameTickCritsForTheMultiplierRoundedUp()
    {
        Set("Flame Thrower", "Ramping Burn", false);
        Flamethrower();
        Set("Flame Thrower", "Crit Chance", 1f);
        // With Ramping Burn off and every tick a crit, 1.1 s of flame gives three ticks of 3 each:
        // 30 - 9 = 21 HP. The static DirectDamage then reads 1 again.
        Host.Flame(1.1f);
        Assert.Equal(30 - 3 * 3, Monster("Crawler").enemyHP);
        Assert.Equal(1, FlamethrowerStreamDriver.DirectDamage);
    }

    [Fact]
    public void DirectDamageIsPutBackAfterATickThatThrows()
    {
        Set("Flame Thrower", "Ramping Burn", false);
        FlamethrowerStreamDriver driver = Flamethrower();
        Set("Flame Thrower", "Crit Chance", 1f);
        var thrower = new GameObject("Thrower").AddComponent<ThrowingMonster>();
        // The exception from HitEnemy escapes TouchEnemy unchanged, and DirectDamage still reads 1
        // afterward.
        Assert.Throws<InvalidOperationException>(() => driver.TouchEnemy(thrower, Host.Player));
        Object.Destroy(thrower.gameObject);
        Assert.Equal(1, FlamethrowerStreamDriver.DirectDamage);
    }

    [Fact]
    public void BurnRampsTickByTickWithTheFractionCarriedAndLogsEachTick()
    {
        Set("Flame Thrower", "Log Burn Ticks", true);
        Flamethrower();
        // 2.6 s of flame gives six ticks of 0, 1, 2, 2, 2 and 3, so the Crawler ends at 30 - 10 =
        // 20.
        Host.Flame(2.6f);
        Assert.Equal(30 - (0 + 1 + 2 + 2 + 2 + 3), Monster("Crawler").enemyHP);
        Assert.Contains("Burn tick #6: 3 damage", Log);
    }

    [Fact]
    public void RampMaxPerTickCapsTheAddedDamage()
    {
        Set("Flame Thrower", "Ramp Max Per Tick", 1f);
        Flamethrower();
        Host.Flame(1.6f);
        // With the added damage capped at 1, 1.6 s gives ticks of 0, 1, 1 and 1, leaving 27 HP.
        Assert.Equal(30 - (0 + 1 + 1 + 1), Monster("Crawler").enemyHP);
    }

    [Fact]
    public void RampResetsOnceTheFlameWasOffForTheGraceTime()
    {
        Set("Flame Thrower", "Ramp Grace Seconds", 0.6f);
        Flamethrower();
        Host.Flame(1.1f);
        // One second off is longer than the 0.6 s grace, so the next tick deals 0 again: 30 - 3 =
        // 27.
        Host.Frames(1f);
        Host.Flame(0.1f);
        Assert.Equal(30 - (0 + 1 + 2 + 0), Monster("Crawler").enemyHP);
    }

    [Fact]
    public void TickSoonerThanTheIntervalDealsNothingAndAFailedTickIsRolledBack()
    {
        Set("Flame Thrower", "Ramp Step", 1f);
        FlamethrowerStreamDriver driver = Flamethrower();
        EnemyAI crawler = Monster("Crawler"), jester = Monster("Jester");
        driver.TouchEnemy(crawler, Host.Player);
        // The second touch comes sooner than the interval and deals nothing, leaving 29 after the
        // first tick's 1.
        driver.TouchEnemy(crawler, Host.Player);
        Assert.Equal(29, crawler.enemyHP);

        jester.isEnemyDead = true;
        // A dead target makes TouchEnemy return false. Once alive again, the Jester takes 1 at
        // once, so the failed attempt did not count as a tick.
        Assert.False(driver.TouchEnemy(jester, Host.Player));
        jester.isEnemyDead = false;
        driver.TouchEnemy(jester, Host.Player);
        Assert.Equal(49, jester.enemyHP);
    }

    [Fact]
    public void OnlyTheLocalPlayersFlameCritShowsTheCritTip()
    {
        Set("Flame Thrower", "Ramp Step", 1f);
        FlamethrowerStreamDriver driver = Flamethrower();
        Set("Flame Thrower", "Crit Chance", 1f);
        Host.Frames(1.25f);
        // A crit touch by a PlayerControllerB other than Host.Player adds no tip. The local
        // player's flame afterward adds exactly one.
        driver.TouchEnemy(Monster("Jester"), new GameObject("Other").AddComponent<PlayerControllerB>());
        Assert.Empty(Tips);
        Host.Flame(0.1f);
        Assert.Equal(new[] { "CRIT! Flamethrower burn for 3 damage" }, Tips);
    }

    [Fact]
    public void ContinuousFlameOverheatsReleasesTheTriggerAndLocksOut()
    {
        Set("Flame Thrower", "Ramping Burn", false);
        Set("Flame Thrower", "Overheat After Seconds", 1f);
        Set("Flame Thrower", "Overheat Lockout Seconds", 3f);
        Flamethrower();
        // Heat reaches the 1 s limit partway through the 2 s flame, so the Crawler takes only 2 or
        // 3 ticks.
        Host.Flame(2f);
        Assert.Contains("Flamethrower overheated.", Log);
        Assert.InRange(30 - Monster("Crawler").enemyHP, 2, 3);
        Host.Flame(0.1f);
        Assert.Equal("(!) OVERHEATED Flamethrower locked for 3s.", Tips[0]);
        Assert.StartsWith("(!) OVERHEATED Cooling down... ", Tips[1]);
        Host.Frames(2.2f);
        Host.Flame(0.1f);
        Assert.Equal(2, Tips.Count);
    }

    [Fact]
    public void HeatCools1_5TimesFasterThanItBuilds()
    {
        Set("Flame Thrower", "Overheat After Seconds", 1.9f);
        Flamethrower();
        Host.Flame(1.5f);
        Host.Frames(1f);
        // 1.5 s of flame builds 1.5 of heat, and 1 s off cools 1.5, back to 0. The second 1.5 s
        // therefore stays under the 1.9 limit. At an even cooling rate, 0.5 would remain and the
        // total of 2.0 would overheat.
        Host.Flame(1.5f);
        Assert.DoesNotContain("overheated", Log);
    }

    [Fact]
    public void RangeMultiplierStretchesTheReachAndWidthMultiplierWidensTheCone()
    {
        Set("Flame Thrower", "Ramping Burn", false);
        EnemyAI crawler = Monster("Crawler"), jester = Monster("Jester");
        // The Jester sits 0.9 m to the side at 7 m ahead: outside the cone at width 1, inside it
        // at width 1.6.
        jester.transform.position = jester.destination = new Vector3(0.9f, -100f, 7f);
        Set("Flame Thrower", "Range Multiplier", 1f);
        Set("Flame Thrower", "Width Multiplier", 1f);
        Flamethrower();
        Host.Flame(0.1f);
        Assert.Equal(new[] { 30, 50 }, new[] { crawler.enemyHP, jester.enemyHP });
        Set("Flame Thrower", "Range Multiplier", 1.5f);
        Flamethrower();
        Host.Flame(0.1f);
        // Range 1.5 reaches the Crawler 10 m ahead but not the Jester. Each change is followed by
        // a new Flamethrower() before flaming.
        Assert.Equal(new[] { 29, 50 }, new[] { crawler.enemyHP, jester.enemyHP });
        Set("Flame Thrower", "Width Multiplier", 1.6f);
        Flamethrower();
        Host.Flame(0.1f);
        Assert.Equal(new[] { 28, 49 }, new[] { crawler.enemyHP, jester.enemyHP });
        // 0.3 gives 2.4 m, as long as the orange flame, which falls short of 3 m.
        Set("Flame Thrower", "Range Multiplier", 0.3f);
        crawler.transform.position = crawler.destination = new Vector3(0f, -100f, 3f);
        Flamethrower();
        Host.Flame(0.1f);
        Assert.Equal(28, crawler.enemyHP);
    }

    [Fact]
    public void OrangeFlameIsBuiltFromTheVanillaMaterialToTheDamageRangeAndTheBlueOneStops()
    {
        Flamethrower();
        ParticleSystem body = System("Pelmetix_OrangeFlame/Pelmetix_OrangeFlame_Body"), jet = System("Y4NGZ_FlameJet");
        Material mat = body.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        Assert.Equal("HDRP/Unlit", mat.shader.name);
        Assert.Equal(new Color(1f, 0.42f, 0.07f), mat.GetColor("_UnlitColor"));
        // At the default glow, the emissive color is the unlit color times 4 in every channel.
        Assert.Equal(new Color(4f, 0.42f * 4f, 0.07f * 4f), mat.GetColor("_EmissiveColor"));
        Assert.True(body.collision.enabled);
        // The expected top start speed is 12 × 0.9 / 0.4 = 27.
        Assert.Equal(12f * 0.9f / 0.4f, body.main.startSpeed.constantMax, 3);
        Assert.False(jet.emission.enabled);
        Assert.Equal(10f, jet.main.startSpeed.constant);
    }

    [Fact]
    public void OrangeFlameTakesItsLengthGlowAndWallsFromTheSettings()
    {
        Set("Flame Thrower", "Orange Flame Length", 20f);
        Set("Flame Thrower", "Orange Flame Glow", 2f);
        Set("Flame Thrower", "Orange Flame Stops At Walls", false);
        Flamethrower();
        ParticleSystem body = System("Pelmetix_OrangeFlame/Pelmetix_OrangeFlame_Body");
        // The 20 m length gives 20 × 0.9 / 0.4 = 45.
        Assert.Equal(20f * 0.9f / 0.4f, body.main.startSpeed.constantMax, 3);
        // Glow 2 doubles the emissive red from the default 4 to 8.
        Assert.Equal(8f, body.GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor("_EmissiveColor").r, 3);
        Assert.False(body.collision.enabled);
    }

    [Fact]
    public void WithoutTheOrangeFlameTheBlueOneIsLengthenedOnce()
    {
        Set("Flame Thrower", "Orange Flame", false);
        FlamethrowerStreamDriver driver = Flamethrower();
        // Calls the private CacheStreamParticles again by reflection. The values checked below are
        // those of a single lengthening, so this call must not stretch the jet further.
        typeof(FlamethrowerStreamDriver).GetMethod("CacheStreamParticles", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(driver, null);
        ParticleSystem jet = System("Y4NGZ_FlameJet");
        Assert.Null(Stream.Find("Pelmetix_OrangeFlame"));
        Assert.True(jet.emission.enabled);
        Assert.Equal(15f, jet.main.startSpeed.constant, 3);
        Assert.Equal(3f, jet.velocityOverLifetime.z.constant, 3);
        Assert.Equal(0.75f, jet.shape.length, 3);
    }

    [Fact]
    public void LoopSkipsTheSilentEndsAndAHelperCrossfadesTheLoopPoint()
    {
        FlamethrowerStreamDriver driver = Flamethrower();
        driver.SetLocalUse(true);
        Host.Frames(0.1f);
        // Index 1 of the weapon's audio sources is taken as the flame stream.
        AudioSource stream = Host.Weapon.gameObject.GetComponentsInChildren<AudioSource>(true)[1];
        // 0.1 s after local use starts, the stream's time lies between 0.25 and 0.4, so playback
        // began at the 0.25 s loop start rather than at 0.
        Assert.InRange(stream.time, 0.25f, 0.4f);
        Host.Frames(2f);
        driver.SetLocalUse(false);
        Assert.Contains("Flame loop: clip 2.00s, using 0.25-1.76s with 0.30s crossfade.", Log);
        Assert.Equal(3, Host.Weapon.gameObject.GetComponentsInChildren<AudioSource>(true).Length);
        // Over about 2.1 s the loop clip was played twice, and a third audio source exists for the
        // crossfade helper.
        Assert.Equal(2, AudioSource.Played.Count(c => c == "Y4NGZ_FlameLoop"));

        Set("Flame Thrower", "Smooth Sound Loop", false);
        Flamethrower();
        Host.Flame(2f);
        // With Smooth Sound Loop off, another 2 s of flame adds only one play of the loop clip, 3
        // in all.
        Assert.Equal(3, AudioSource.Played.Count(c => c == "Y4NGZ_FlameLoop"));
    }
}
