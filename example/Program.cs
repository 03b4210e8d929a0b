// The host's part, which BepInEx and the game do here: load the plug-in, spawn a bee swarm, run frames through its phases.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

// The game's scene: the HDRP/Lit shader with one alpha-tested material, a camera and two players far off.
new Material(new Shader("HDRP/Lit")) { name = "AlphaTestedLit" }.EnableKeyword("_ALPHATEST_ON");
StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
StartOfRound.Instance.activeCamera = new GameObject("Camera").AddComponent<Camera>();
StartOfRound.Instance.activeCamera.transform.position = new Vector3(0, 1.5f, -20);
PlayerControllerB[] players = [Player(), Player()];
StartOfRound.Instance.allPlayerScripts = players;

// As BepInEx does: the plug-in reads BepInEx/config/BobaBees.cfg and the art beside its DLL, and patches the swarms.
Console.WriteLine($"config: {Path.GetFullPath(Paths.ConfigPath)}");
new GameObject("BepInEx_Manager").AddComponent<BobaBees.Plugin>();

// As the game does: a swarm with its effect, the effect's target, its three buzzing sources and its hive.
var beeGo = new GameObject("RedLocustBees");
var bee = beeGo.AddComponent<RedLocustBees>();
bee.beeParticles = Child("BeeParticles").AddComponent<VisualEffect>();
bee.beeParticles.SetBool("Alive", true);
var vfxRenderer = bee.beeParticles.gameObject.AddComponent<Renderer>();
bee.beeParticlesTarget = Child("BeeParticlesTarget").transform;
bee.beeParticlesTarget.position = new Vector3(0, 1.5f, 0);
bee.beesIdle = Child("BeesIdle").AddComponent<AudioSource>();
bee.beesDefensive = Child("BeesDefensive").AddComponent<AudioSource>();
bee.beesAngry = Child("BeesAngry").AddComponent<AudioSource>();
bee.hive = new GameObject("Hive").AddComponent<GrabbableObject>();

Phase("idle by its hive", () => { });
Phase("hive picked up", () => bee.hive.isHeld = true);
Phase("state 1, a player close by", () => { bee.currentBehaviourStateIndex = 1; players[0].transform.position = new Vector3(2, 0, 0); });
Phase("state 2, nobody near", () => { bee.currentBehaviourStateIndex = 2; players[0].transform.position = new Vector3(40, 0, 0); });
Phase("state 2, a player within AngryRadius", () => players[0].transform.position = new Vector3(3, 0, 0));
Phase("leaving", () => bee.daytimeEnemyLeaving = true);
Phase("killed", () => bee.isEnemyDead = true);
Phase("destroyed", () => Object.Destroy(beeGo));

// Runs 1.5 s at 60 frames a second, then prints what the engine holds.
void Phase(string name, Action change)
{
    change();
    for (int i = 0; i < 90; i++) Engine.Step(1f / 60);
    var quads = Resources.FindObjectsOfTypeAll<MeshRenderer>().FirstOrDefault();
    var mesh = quads ? quads.GetComponent<MeshFilter>().sharedMesh : null;
    string look = !quads ? "quads gone" : quads.enabled ? $"{quads.sharedMaterial.name}: {mesh.vertices.Length / 4} quads in {mesh.bounds.size}" : "quads hidden";
    string vanilla = !vfxRenderer ? "gone" : vfxRenderer.enabled ? "shows" : "hidden";
    string audio = string.Join(", ", Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.name == "BobaBees.Audio")
        .Select(s => $"{(s.loop ? "music" : "idle")} {(s.isPlaying ? s.clip.name : "-")} @{s.volume:0.00}"));
    Console.WriteLine($"{name,-38} {look}; vanilla effect {vanilla}; {(audio == "" ? "audio gone" : audio)}; buzzing {(!bee ? "gone" : bee.beesIdle.mute ? "muted" : "on")}");
}

GameObject Child(string name)
{
    var go = new GameObject(name);
    go.transform.parent = beeGo.transform;
    return go;
}

PlayerControllerB Player()
{
    var p = new GameObject("Player").AddComponent<PlayerControllerB>();
    p.isPlayerControlled = true;
    p.transform.position = new Vector3(40, 0, 0);
    return p;
}
