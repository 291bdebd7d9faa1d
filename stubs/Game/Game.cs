// Stand-in for the host game's own classes (Assembly-CSharp): monsters, the round manager, items,
// the player, the network manager and the HUD. Networking is a single local player who owns
// every monster. Written from what BoltActionCrits calls, by name and by reflection.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : MonoBehaviour
{
    public bool IsOwner = true;
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public NavMeshAgent agent;
    public int currentBehaviourStateIndex;
    public bool movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer;
    public bool inSpecialAnimation;
    public GameObject[] allAINodes;
    public Vector3 destination;
    public bool moveTowardsDestination = true;
    public float AIIntervalTime = 0.2f;
    // What DetectNoise heard last, for the host to print.
    public string lastNoiseHeard;
    private Vector3 prevDestination;
    private float updateDestinationInterval;

    // Runs the AI every AIIntervalTime seconds, and walks the agent straight to its destination.
    public virtual void Update()
    {
        if (isEnemyDead) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        if (agent == null || !agent.enabled) return;
        Vector3 to = agent.destination - transform.position;
        float step = agent.speed * Time.deltaTime;
        transform.position += to.magnitude <= step ? to : to.normalized * step;
    }

    public virtual void DoAIInterval()
    {
        if (!moveTowardsDestination || destination == prevDestination) return;
        prevDestination = destination;
        agent.SetDestination(destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        lastNoiseHeard = "noise " + noiseID + " at " + noisePosition;
    }

    // Nothing to send: this process is the only client.
    public void SyncPositionToClients() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake() { Instance = this; }

    // Each living monster within noiseRange hears the noise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI ai in SpawnedEnemies)
            if (ai != null && !ai.isEnemyDead && (ai.transform.position - noisePosition).magnitude <= noiseRange)
                ai.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public AudioClip grabSFX;
    public AudioClip pocketSFX;
    public AudioClip dropSFX;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
}

public class PlayerControllerB : MonoBehaviour
{
    public GrabbableObject currentlyHeldObjectServer;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    // The tips as the screen showed them, for the host to print.
    public readonly List<string> tipsShown = new List<string>();

    void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsShown.Add((isWarning ? "(!) " : "") + headerText + " " + bodyText);
    }
}
