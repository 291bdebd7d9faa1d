/*
 * Checks the plug-in's gun behaviour by driving weapons through the Host helpers and reading enemy
 * HP, held clip names, played sounds, HUD tips and the log. Settings are changed through Set
 * before the gun is held or fired, and each test's changes are undone afterwards. The tests cover
 * rolled rifle damage and crits, the crit tip and log line, jamming and clearing a jam, filling
 * lost audio clips, and the swap sounds on gun and ammo items.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Y4NGZUpgrades.Weapons;
using Object = UnityEngine.Object;

public class GunTests : PluginTest
{
    // The damage of each shot at the Crawler, 10 m ahead, with a new gun.
    static List<int> Hits(string gun, int shots)
    {
        // The same Crawler is looked up on every call, so its HP is reset here; 1000 keeps it
        // alive across all the shots a test takes.
        Host.Hold(gun);
        EnemyAI crawler = Monster("Crawler");
        crawler.enemyHP = 1000;
        var hits = new List<int>();
        for (int i = 0; i < shots; i++)
        {
            // Damage is read as the HP drop over one shot, so each list entry is exactly one hit.
            int hp = crawler.enemyHP;
            // Refilling before every shot means no test runs the gun dry, whatever its magazine
            // size.
            Host.Weapon.Magazine = 5;
            Host.Fire(1);
            hits.Add(hp - crawler.enemyHP);
        }
        return hits;
    }

    [Fact]
    public void RifleHitRollsAroundTheAverageDamageAndCritsForTheMultiplierRoundedUp()
    {
        Set("Bolt-Action Rifle", "Crit Chance", 0f);
        // Sixteen shots with no crit should show both rolls around the 3.5 average and nothing
        // else.
        Assert.Equal(new[] { 3, 4 }, Hits("kar98k", 16).Distinct().OrderBy(h => h));
        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        // 8 and 10 are the crits of rolls 3 and 4, as the crit-log test pairs them; a multiplier
        // of 2.5 gives 7.5 rounded up to 8, and exactly 10.
        Assert.All(Hits("kar98k", 4), h => Assert.Contains(h, new[] { 8, 10 }));
    }

    [Fact]
    public void RifleWithAverageDamageZeroKeepsBetterArmorysDamage()
    {
        Set("Bolt-Action Rifle", "Average Damage", 0f);
        Set("Bolt-Action Rifle", "Crit Chance", 0f);
        // An average of 0 keeps the gun's own 5 damage. A crit then gives 13, which is 12.5
        // rounded up at a multiplier of 2.5.
        Assert.Equal(new[] { 5, 5 }, Hits("kar98k", 2));
        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        Assert.Equal(new[] { 13 }, Hits("kar98k", 1));
    }

    [Fact]
    public void RevolverKeepsBetterArmorysDamageAndCritsAtItsOwnChance()
    {
        // The revolver is in the default jam list, so jamming is turned off here so that every
        // pull lands a hit.
        Set("Jamming", "Jam Chance", 0f);
        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        Set("Revolver", "Crit Chance", 0f);
        // The rifle's crit chance of 1 must not reach the revolver, which keeps its own 2 damage.
        Assert.Equal(new[] { 2, 2 }, Hits("revolver", 2));
        Set("Bolt-Action Rifle", "Crit Chance", 0f);
        Set("Revolver", "Crit Chance", 1f);
        Set("Revolver", "Crit Multiplier", 2.5f);
        // 2 × 2.5 gives exactly 5, so no rounding is involved.
        Assert.Equal(new[] { 5, 5 }, Hits("revolver", 2));
    }

    [Fact]
    public void OtherGunsAreLeftAsTheyAre()
    {
        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        Set("Revolver", "Crit Chance", 1f);
        // Even with both crit chances at 1, this gun keeps its plain 2 damage.
        Assert.Equal(new[] { 2, 2, 2 }, Hits("mx16a4", 3));
    }

    [Fact]
    public void OnlyTheLocalPlayersCritShowsTheCritTipAtMostOnceEvery1_2Seconds()
    {
        // Time is advanced first so that the 1.2 s tip cooldown cannot already be running when the
        // test begins.
        Host.Frames(1.25f);
        Set("Bolt-Action Rifle", "Crit Chance", 0f);
        Hits("kar98k", 2);
        var other = new GameObject("Other").AddComponent<PlayerControllerB>();
        other.currentlyHeldObjectServer = Host.Weapon;
        // A crit hit credited to a player other than the local one must show no tip.
        Monster("Crawler").HitEnemy(10, other, true, -1);
        Assert.Empty(Tips);

        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        List<int> hits = Hits("kar98k", 2);
        // Two crits inside the cooldown show only one tip, and its text carries the first hit's
        // damage.
        Assert.Equal(new[] { "CRIT! Bolt-Action hit for " + hits[0] + " damage" }, Tips);
        Host.Frames(1.25f);
        Hits("kar98k", 1);
        // After 1.25 s, past the 1.2 s cooldown, the next crit shows a second tip.
        Assert.Equal(2, Tips.Count);
    }

    [Fact]
    public void LogCritsWritesALineForEachCrit()
    {
        Set("General", "Log Crits", true);
        Set("Bolt-Action Rifle", "Crit Chance", 1f);
        List<int> hits = Hits("kar98k", 2);
        Assert.Equal(2, Log.Split('\n').Count(l => l.Contains("CRIT! Bolt-Action ")));
        // The second crit's line gives the base roll and the result, for example "3 -> 8" or "4 ->
        // 10".
        Assert.Contains("CRIT! Bolt-Action " + (hits[1] == 8 ? 3 : 4) + " -> " + hits[1], Log);
    }

    [Fact]
    public void JammedGunClicksWithATipEvery2_5SecondsUntilReloaded()
    {
        Set("Jamming", "Jam Chance", 1f);
        Host.Hold("x18");
        // x18 is in the default jam list, so a jam chance of 1 makes it jam at once.
        Host.Fire(1);
        Assert.Contains("JAM! x18", Log);
        Host.Fire(1);
        // Two pulls take only one round from the full magazine of 12, so the pull on a jammed gun
        // spends nothing.
        Assert.Equal(11, Host.Weapon.Magazine);
        Assert.Equal("Y4NGZ_x18_DryFire", AudioSource.Played.Last());
        Assert.Equal(new[] { "(!) JAMMED! Reload to clear the jam." }, Tips);
        // After 2.55 s, just past the 2.5 s tip interval, a further click shows a second tip.
        Host.Frames(2.55f);
        Host.Fire(1);
        Assert.Equal(2, Tips.Count);

        Set("Jamming", "Jam Chance", 0f);
        // The jam chance is set to 0 first, so the shot after the reload cannot jam again.
        Host.Weapon.BeginReload();
        Assert.Contains("Jam cleared: x18", Log);
        Assert.Equal(12, Host.Weapon.Magazine);
        Host.Fire(1);
        Assert.Equal(11, Host.Weapon.Magazine);
    }

    [Fact]
    public void OnlyListedGunsJamAndOnlyAfterARoundLeft()
    {
        Set("Jamming", "Jam Chance", 1f);
        // Spaces and letter case in the list are ignored, so " X18 " still matches x18.
        Set("Jamming", "Weapon Ids", " kar98k, X18 ");
        Host.Hold("revolver");
        Host.Fire(2);
        // The revolver is left out of this list, so both of its shots fire and take two rounds.
        Assert.Equal(4, Host.Weapon.Magazine);
        Host.Hold("x18");
        Host.Weapon.Magazine = 0;
        // With an empty magazine there is no round to jam on, so no jam is logged.
        Host.Fire(1);
        Assert.DoesNotContain("JAM!", Log);
        Host.Weapon.Magazine = 1;
        Host.Fire(1);
        Assert.Contains("JAM! x18", Log);
    }

    [Fact]
    public void ReloadWithAFullMagazineOnlyClearsTheJamAndHoldsFire()
    {
        Set("Jamming", "Jam Chance", 1f);
        Host.Hold("x18");
        Host.Fire(1);
        Set("Jamming", "Jam Chance", 0f);
        // The magazine is already full, so the reload only clears the jam and plays the finishing
        // sound.
        Host.Weapon.Magazine = 12;
        Host.Weapon.BeginReload();
        Assert.Equal("Y4NGZ_x18_ReloadFinish", AudioSource.Played.Last());
        Host.Fire(1);
        Assert.Equal(12, Host.Weapon.Magazine);
        // The gun holds fire until about 0.84 s pass after such a reload, so the earlier pull
        // takes no round.
        Host.Frames(0.84f);
        Host.Fire(1);
        Assert.Equal(11, Host.Weapon.Magazine);
    }

    [Fact]
    public void ShotSoundPlaysOnlyWithTheGunAudioFix()
    {
        // The fire clips are unloaded first, so any shot sound can only come from the preload
        // setting loading them again.
        foreach (AudioClip clip in NativeWeaponRegistry.PrefabFor("kar98k").GetComponent<Y4NGZWeaponBase>().FireClips) clip.UnloadAudioData();
        Set("Audio Fix", "Preload Gun Sounds", false);
        Host.Hold("kar98k");
        Host.Fire(1);
        Assert.DoesNotContain(AudioSource.Played, s => s.StartsWith("Y4NGZ_kar98k"));
        Set("Audio Fix", "Preload Gun Sounds", true);
        Host.Fire(1);
        Assert.StartsWith("Y4NGZ_kar98k_Fire", AudioSource.Played.Last());
    }

    [Fact]
    public void LostClipSlotsAreFilledOnceFromThePrefabAndFilledOnesKept()
    {
        Set("Jamming", "Jam Chance", 0f);
        var prefab = NativeWeaponRegistry.PrefabFor("revolver").GetComponent<Y4NGZWeaponBase>();
        Host.Hold("revolver");
        AudioClip own = AudioClip.Create("OwnReload", 100, 1, 22050, false);
        Host.Weapon.ReloadTacClip = own;
        // Firing is what fills the empty clip slots from the prefab, while a slot that is already
        // set keeps its own clip.
        Host.Fire(1);
        Assert.Same(prefab.DryFireClip, Host.Weapon.DryFireClip);
        Assert.Same(own, Host.Weapon.ReloadTacClip);
        // A slot emptied after that first fill is not filled again on later shots.
        Host.Weapon.SafetyOnClip = null;
        Host.Fire(1);
        Assert.Null(Host.Weapon.SafetyOnClip);
    }

    [Fact]
    public void AudioDiagnosticsLogEachNewClipAndEachGunsShotSourceOnce()
    {
        Set("Audio Fix", "Log Audio Diagnostics", true);
        Host.Hold("mx16a4");
        Host.Fire(2);
        Host.Weapon.PlayLocalClip(AudioClip.Create("Fresh", 100, 1, 22050, false), 1f);
        // The counts in this line cover the clips before the fill, the prefab's clips, the slots
        // filled and the clips after.
        Assert.Contains("[Audio] mx16a4 (id=mx16a4) had 3 sound clips; master prefab has 9; copied 11 empty slots; now 9.", Log);
        // The shot source is logged once per gun, even though the gun fires twice.
        Assert.Single(Log.Split('\n'), l => l.Contains("[Audio] mx16a4 shot source: enabled=True"));
        Assert.Contains("[Audio] mx16a4.local clip 'Fresh' state=Loaded", Log);
    }

    [Fact]
    public void GunGrabAndPocketSoundsBecomeTheShotgunsAndTheDropSoundStays()
    {
        Host.Hold("kar98k");
        Item item = Host.Weapon.itemProperties;
        Assert.Equal(new[] { "ShotgunGrab", "ShotgunPocket", "Y4NGZ_GunDrop" }, new[] { item.grabSFX.name, item.pocketSFX.name, item.dropSFX.name });
        Assert.Equal("ShotgunGrab", AudioSource.Played.Last());
    }

    [Fact]
    public void QuietStyleOrNoShotgunClipGivesAQuieterCopyOfTheDropClip()
    {
        Set("Audio Fix", "Swap Sound Style", "Quiet");
        Host.Hold("kar98k");
        Item item = Host.Weapon.itemProperties;
        var drop = new float[item.dropSFX.samples];
        var grab = new float[item.grabSFX.samples];
        item.dropSFX.GetData(drop, 0);
        item.grabSFX.GetData(grab, 0);
        // In Quiet style the grab clip is the drop clip's samples at 0.3 of their peak, to five
        // decimal places.
        Assert.Equal(drop.Max() * 0.3f, grab.Max(), 5);
        Assert.Same(item.grabSFX, item.pocketSFX);

        Set("Audio Fix", "Swap Sound Style", "Vanilla");
        Item shotgun = Resources.FindObjectsOfTypeAll<Item>().First(i => i.itemName == "Shotgun");
        Object.Destroy(shotgun.grabSFX);
        // With the shotgun item gone there is no shotgun clip to copy, so even Vanilla style falls
        // back to the renamed quieter copy.
        Object.Destroy(shotgun);
        Host.Hold("kar98k");
        Assert.Equal("Y4NGZ_GunDrop_swap", Host.Weapon.itemProperties.grabSFX.name);
    }

    [Fact]
    public void AmmoGetsOnlyItsPocketSoundReplaced()
    {
        Host.Run("ammo");
        Item ammo = AmmoPickupRegistry.Items.Values.First();
        Assert.Equal("ShotgunPocket", ammo.pocketSFX.name);
        Assert.Equal("Y4NGZ_GunDrop", ammo.dropSFX.name);
        Assert.Equal("ShotgunPocket", AudioSource.Played.Last());
    }

    [Fact]
    public void SwapSoundFixOffLeavesBetterArmorysSounds()
    {
        Set("Audio Fix", "Fix Weapon Swap Sound", false);
        Host.Hold("kar98k");
        Assert.Equal("Y4NGZ_GunDrop", Host.Weapon.itemProperties.grabSFX.name);
        Assert.Equal("Y4NGZ_GunDrop", Host.Weapon.itemProperties.pocketSFX.name);
    }
}
