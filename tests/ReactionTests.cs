/*
 * Checks how monsters react to the rifle and the flamethrower: how far the gunshot noise carries,
 * which monsters get lured to the shot and when the lure ends, and running away from flame. Each
 * test fires from the scene Host builds and reads each monster's last heard noise, its agent
 * destination, its position and the reaction log.
 */
using UnityEngine;
using Xunit;

public class ReactionTests : PluginTest
{
    /// <summary>
    /// The point where the rifle shot is heard, which lured monsters walk to.
    /// </summary>
    static readonly Vector3 Shot = new Vector3(0f, -100f, 0f);

    static void FireRifle()
    {
        Host.Hold("kar98k");
        Host.Fire(1);
    }

    [Fact]
    public void GunshotIsHeardFartherByTheNoiseMultiplier()
    {
        Set("Monster Reactions", "Gunshots Lure Monsters", false);
        FireRifle();
        // With the default multiplier the hoarding bug at 27 m hears the shot, while the Flowerman
        // is too far away to hear it.
        Assert.Equal("noise 1840 at " + Shot, Monster("Hoarding bug").lastNoiseHeard);
        Assert.Null(Monster("Flowerman").lastNoiseHeard);
        // A new scene clears the noise heard before, so the second shot is judged on its own.
        Host.BuildScene();
        Set("Monster Reactions", "Gunshot Noise Multiplier", 1f);
        FireRifle();
        Assert.Null(Monster("Hoarding bug").lastNoiseHeard);
    }

    [Fact]
    public void NoiseMultiplierIsHeldTo0_25To5AndOtherNoisesKeepTheirRange()
    {
        Set("Monster Reactions", "Gunshots Lure Monsters", false);
        // 10 is held down to 5, so the Flowerman at 150 m still hears nothing.
        Set("Monster Reactions", "Gunshot Noise Multiplier", 10f);
        Monster("Flowerman").transform.position = new Vector3(0f, -100f, 150f);
        FireRifle();
        Assert.Null(Monster("Flowerman").lastNoiseHeard);
        // 0.1 is held up to 0.25, so the Crawler 4 m away still hears the shot.
        Set("Monster Reactions", "Gunshot Noise Multiplier", 0.1f);
        Monster("Crawler").transform.position = new Vector3(0f, -100f, 4f);
        Monster("Crawler").lastNoiseHeard = null;
        Host.Fire(1);
        Assert.NotNull(Monster("Crawler").lastNoiseHeard);
        Monster("Hoarding bug").lastNoiseHeard = null;
        // A noise that is not a gunshot keeps its given 20 m range, so the hoarding bug at 27 m
        // does not hear it.
        RoundManager.Instance.PlayAudibleNoise(Shot, 20f, 1f, 0, false, 5);
        Assert.Null(Monster("Hoarding bug").lastNoiseHeard);
    }

    [Fact]
    public void IdleMonstersInTheLureRadiusWalkToTheShotUntilTheyArrive()
    {
        Set("Monster Reactions", "Gunshot Lure Chance", 1f);
        FireRifle();
        Assert.Contains("[Reaction] Crawler heard a gunshot 10 m away and is coming to look.", Log);
        Assert.Contains("[Reaction] Hoarding bug heard a gunshot 27 m away", Log);
        Assert.DoesNotContain("Jester heard", Log);
        Assert.DoesNotContain("Flowerman heard", Log);
        // After 0.3 s the Crawler is walking to the shot.
        Host.Frames(0.3f);
        Assert.Equal(Shot, Monster("Crawler").agent.destination);
        Host.Frames(2.5f);
        Assert.Contains("[Reaction] Crawler back to normal.", Log);
        // On arriving, the Crawler's destination returns to the point it held before the lure, and
        // its z stays between 3 and 4.
        Assert.Equal(new Vector3(0f, -100f, 10f), Monster("Crawler").agent.destination);
        Assert.InRange(Monster("Crawler").transform.position.z, 3f, 4f);
        // The hoarding bug, farther away, is still on its way.
        Assert.Equal(Shot, Monster("Hoarding bug").agent.destination);
    }

    [Fact]
    public void OnlyIdleUntargetedOwnedMonstersOnTheShotsSideAreLured()
    {
        Set("Monster Reactions", "Gunshot Lure Chance", 1f);
        // The blank entry is skipped, and "jester" matches the Jester without regard to case.
        Set("Monster Reactions", "Ignored Monsters", "Spring, ,jester");
        // Each change below rules out one monster: the Crawler is not idle, the hoarding bug is on
        // the other side from the shot, and the Flowerman is not owned.
        Monster("Crawler").currentBehaviourStateIndex = 1;
        Monster("Hoarding bug").isOutside = true;
        Monster("Flowerman").transform.position = new Vector3(0f, -100f, 30f);
        Monster("Flowerman").IsOwner = false;
        FireRifle();
        Assert.DoesNotContain("heard a gunshot", Log);
        Host.BuildScene();
        Set("Monster Reactions", "Ignored Monsters", "");
        // A monster that is targeting a player is not lured, while the Crawler, no longer ruled
        // out, is.
        Monster("Jester").targetPlayer = Host.Player;
        FireRifle();
        Assert.DoesNotContain("Jester heard", Log);
        Assert.Contains("Crawler heard", Log);
    }

    [Fact]
    public void LureEndsWhenTheMonsterChasesOrLureSecondsPass()
    {
        Set("Monster Reactions", "Gunshot Lure Chance", 1f);
        Set("Monster Reactions", "Gunshot Lure Seconds", 0.8f);
        FireRifle();
        // A chasing monster leaves the lure at once.
        Monster("Crawler").movingTowardsTargetPlayer = true;
        Host.Frames(0.3f);
        Assert.Contains("Crawler back to normal.", Log);
        Assert.DoesNotContain("Hoarding bug back to normal.", Log);
        // At about 1 s in total, past the 0.8 s limit, the hoarding bug is released back to its
        // earlier destination.
        Host.Frames(0.7f);
        Assert.Contains("Hoarding bug back to normal.", Log);
        Assert.Equal(new Vector3(10f, -100f, 25f), Monster("Hoarding bug").agent.destination);
    }

    [Fact]
    public void BurnedMonsterRunsToTheFarthestNodeForTheLeastWalkingThenCoolsDown()
    {
        Set("Monster Reactions", "Flame Scare Seconds", 1f);
        Host.Hold("flamethrower");
        Host.Flame(0.3f);
        Assert.Contains("[Reaction] Crawler got burned and is running away.", Log);
        // (0, -100, 35) is the node the scene sets up as the best escape.
        Assert.Equal(new Vector3(0f, -100f, 35f), Monster("Crawler").agent.destination);
        Host.Frames(1f);
        Assert.Contains("Crawler back to normal.", Log);
        // Flame right after the scare ends gives no second "got burned" line.
        Host.Flame(0.3f);
        Assert.Single(Log.Split('\n'), l => l.Contains("got burned"));
    }

    [Fact]
    public void ScareReplacesALureAndWithoutNodesRuns12MetresStraightAway()
    {
        Set("Monster Reactions", "Gunshot Lure Chance", 1f);
        EnemyAI crawler = Monster("Crawler");
        // With no nodes, the monster runs straight away from the flame instead of to a node.
        crawler.allAINodes = new GameObject[0];
        FireRifle();
        Host.Hold("flamethrower");
        Host.Flame(0.3f);
        Assert.Contains("Crawler got burned", Log);
        // The Crawler starts about 10 m away and runs about 12 m farther away, so its target z
        // lands between 20 and 23.
        Assert.InRange(crawler.agent.destination.z, 20f, 23f);
    }
}
