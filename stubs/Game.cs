// Stand-in for the game's classes that the plug-in reads: fields only, no game logic; the host's part sets them.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

public class EnemyAI : NetworkBehaviour { public int currentBehaviourStateIndex; public bool isEnemyDead, daytimeEnemyLeaving; public virtual void Start() { } }
public class GrabbableObject : NetworkBehaviour { public bool isHeld; }
public class OccludeAudio : MonoBehaviour { }
public class StartOfRound : NetworkBehaviour { public static StartOfRound Instance; public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts; public Camera activeCamera; }

public class RedLocustBees : EnemyAI
{
    public VisualEffect beeParticles;
    public Transform beeParticlesTarget;
    public AudioSource beesIdle, beesDefensive, beesAngry;
    public GrabbableObject hive;
    private bool overrideBeeParticleTarget;
    /// <summary>
    /// An empty body in this stub, unlike the game's Start, which sets up the swarm before the
    /// postfix runs.
    /// </summary>
    public override void Start() { }
}

namespace GameNetcodeStuff { public class PlayerControllerB : NetworkBehaviour { public bool isPlayerControlled, isPlayerDead; } }
