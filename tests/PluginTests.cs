using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BobaBees.Tests;

// Each test starts the game afresh, has BepInEx load the plug-in, spawns swarms as the game does and steps frames.
public sealed class PluginTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter log = new();
    private Camera cam;
    private PlayerControllerB player;

    public void Dispose() => Directory.Delete(dir, true);

    // A fresh game: nothing live, no patch and Assets as the game first loads them; art null is the art beside the DLL.
    private void Load(string cfg = "", string art = null)
    {
        foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(o);
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
        typeof(Assets).GetField("materials", Static).SetValue(null, null);
        typeof(Assets).GetField("materialsFailed", Static).SetValue(null, false);
        Array.Clear((Array)typeof(Assets).GetField("Textures", Static).GetValue(null));
        Assets.Attack = null;
        Assets.Idle = [];
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), cfg);
        (Paths.ConfigPath, Paths.PluginPath) = (dir, art);
        log.GetStringBuilder().Clear();
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // The game's scene: the HDRP/Lit shader, a camera 20 m from the swarm and a player 40 m off.
    private void Scene(bool lit = true)
    {
        if (lit) new Shader("HDRP/Lit");
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        cam = StartOfRound.Instance.activeCamera = new GameObject("Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0, 1.5f, -20);
        player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        player.transform.position = new Vector3(40, 0, 0);
        StartOfRound.Instance.allPlayerScripts = [player];
    }

    private static RedLocustBees Spawn()
    {
        var bee = new GameObject("RedLocustBees").AddComponent<RedLocustBees>();
        bee.beeParticles = new GameObject("BeeParticles").AddComponent<VisualEffect>();
        bee.beeParticles.SetBool("Alive", true);
        bee.beeParticles.gameObject.AddComponent<Renderer>();
        bee.beeParticlesTarget = bee.beeParticles.transform;
        bee.beeParticlesTarget.position = new Vector3(0, 1.5f, 0);
        (bee.beesIdle, bee.beesDefensive, bee.beesAngry) = (bee.gameObject.AddComponent<AudioSource>(), bee.gameObject.AddComponent<AudioSource>(), bee.gameObject.AddComponent<AudioSource>());
        bee.hive = new GameObject("Hive").AddComponent<GrabbableObject>();
        return bee;
    }

    private static void Run(float seconds) { for (float t = 0; t < seconds; t += 1f / 60) Engine.Step(1f / 60); }
    private static MeshRenderer Quads => Resources.FindObjectsOfTypeAll<MeshRenderer>().Single();
    private static Mesh Mesh(MeshRenderer quads) => quads.GetComponent<MeshFilter>().sharedMesh;
    private static bool Vanilla(RedLocustBees bee) => bee.beeParticles.GetComponent<Renderer>().enabled;
    private static AudioSource Custom(bool loop) => Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "BobaBees.Audio" && s.loop == loop);
    private string AudioFolder() => Directory.CreateDirectory(Path.Combine(dir, "Audio")).FullName;

    private static byte[] Wav(float seconds)
    {
        int size = (int)(8000 * seconds);
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8); w.Write(36 + size); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(size); w.Write(new byte[size]);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    [Fact]
    public void LoadAppliesTheCfgAndGivesEachSwarmItsOwnFaces()
    {
        Load("[Faces]\nFaceCount = 7\n");
        Scene();
        RedLocustBees a = Spawn(), b = Spawn();
        Run(0.5f);
        Assert.NotNull(a.GetComponent<BeeFaces>());
        Assert.NotNull(b.GetComponent<BeeFaces>());
        var quads = Resources.FindObjectsOfTypeAll<MeshRenderer>();
        Assert.Equal(2, quads.Length);
        Assert.All(quads, q => Assert.Equal(("BeeFace_Neutral", 7 * 4), (q.sharedMaterial.name, Mesh(q).vertices.Length)));
        Assert.False(Vanilla(a));
    }
}
