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
    /// <summary>
    /// Each test gets its own temporary folder, which holds the .cfg and any art or audio; Dispose
    /// deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The stub ManualLogSource writes to Console, so this writer gathers the plug-in's log for the
    /// tests to search.
    /// </summary>
    private readonly StringWriter log = new();
    private Camera cam;
    private PlayerControllerB player;

    public void Dispose() => Directory.Delete(dir, true);

    // A fresh game: nothing live, no patch and Assets as the game first loads them; art null is the art beside the DLL.
    private void Load(string cfg = "", string art = null)
    {
        // Object.Destroy removes objects from Live at once in the stub, so nothing from the
        // previous test is found later; coroutines whose owner is gone are dropped at the next
        // step.
        foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(o);
        // Removes the patches an earlier Plugin made under this ID, so a new Plugin does not stack
        // a second set on top.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
        // These private static caches on Assets outlive a Plugin, so they are reset by reflection;
        // renaming those fields breaks this lookup at run time.
        typeof(Assets).GetField("materials", Static).SetValue(null, null);
        typeof(Assets).GetField("materialsFailed", Static).SetValue(null, false);
        // The array is cleared in place rather than replaced, so it keeps its length.
        Array.Clear((Array)typeof(Assets).GetField("Textures", Static).GetValue(null));
        Assets.Attack = null;
        Assets.Idle = [];
        // The stub BaseUnityPlugin reads ConfigPath/<GUID>.cfg, so the file must be written under
        // Plugin.Guid before the plug-in is made.
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), cfg);
        (Paths.ConfigPath, Paths.PluginPath) = (dir, art);
        log.GetStringBuilder().Clear();
        Console.SetOut(log);
        // The constructor reads the cfg and AddComponent calls Awake at once; Start waits for the
        // first Engine.Step.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // The game's scene: the HDRP/Lit shader, a camera 20 m from the swarm and a player 40 m off.
    private void Scene(bool lit = true)
    {
        // Shader.Find finds only shaders constructed like this, so leaving it out makes the shader
        // count as missing.
        if (lit) new Shader("HDRP/Lit");
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        cam = StartOfRound.Instance.activeCamera = new GameObject("Camera").AddComponent<Camera>();
        // The swarm target is placed at (0, 1.5, 0), so this camera is 20 m away along z.
        cam.transform.position = new Vector3(0, 1.5f, -20);
        player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        // 40 m from the target, well outside the AngryRadius of 5 used in the mood test.
        player.transform.position = new Vector3(40, 0, 0);
        StartOfRound.Instance.allPlayerScripts = [player];
    }

    /// <summary>
    /// Fills in the RedLocustBees fields the plug-in reads; "Alive" starts true so the swarm counts
    /// as alive, and the Renderer lets Vanilla check the vanilla effect.
    /// </summary>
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

    /// <summary>
    /// Steps at 60 Hz; t grows in float, so Run(0.5f) takes about 30 steps and can take one more.
    /// </summary>
    private static void Run(float seconds) { for (float t = 0; t < seconds; t += 1f / 60) Engine.Step(1f / 60); }
    /// <summary>
    /// Single throws unless exactly one MeshRenderer is live, so it only suits tests with one
    /// swarm.
    /// </summary>
    private static MeshRenderer Quads => Resources.FindObjectsOfTypeAll<MeshRenderer>().Single();
    private static Mesh Mesh(MeshRenderer quads) => quads.GetComponent<MeshFilter>().sharedMesh;
    private static bool Vanilla(RedLocustBees bee) => bee.beeParticles.GetComponent<Renderer>().enabled;
    /// <summary>
    /// The plug-in's sources are told apart by the loop flag: the looping one is the music, the
    /// other plays idle clips.
    /// </summary>
    private static AudioSource Custom(bool loop) => Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "BobaBees.Audio" && s.loop == loop);
    private string AudioFolder() => Directory.CreateDirectory(Path.Combine(dir, "Audio")).FullName;

    /// <summary>
    /// Mono 8-bit PCM at 8000 Hz gives a byte rate of 8000, so the stub reads data size / 8000 back
    /// as the length: Wav(1.5f) writes 12000 data bytes, read as 1.5 s.
    /// </summary>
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
        // The stub cfg reader stores this as the key "Faces.FaceCount" with the value "7".
        Load("[Faces]\nFaceCount = 7\n");
        Scene();
        RedLocustBees a = Spawn(), b = Spawn();
        Run(0.5f);
        Assert.NotNull(a.GetComponent<BeeFaces>());
        Assert.NotNull(b.GetComponent<BeeFaces>());
        var quads = Resources.FindObjectsOfTypeAll<MeshRenderer>();
        Assert.Equal(2, quads.Length);
        // Each face is a quad of 4 vertices, so 7 faces give 28 vertices per swarm mesh.
        Assert.All(quads, q => Assert.Equal(("BeeFace_Neutral", 7 * 4), (q.sharedMaterial.name, Mesh(q).vertices.Length)));
        Assert.False(Vanilla(a));
    }

    [Fact]
    public void FaceImagesAreFoundInFacesElseTheFolderElseASubfolderAndAMissingOneIsLogged()
    {
        Directory.CreateDirectory(Path.Combine(dir, "Faces"));
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        foreach (var (path, size) in new[] { ("Faces/neutral.png", 4), ("neutral.png", 99), ("angry.png", 8), ("sub/crying.png", 12) })
            File.WriteAllBytes(Path.Combine(dir, path), [0x89, .. "PNG\r\n\x1a\n"u8, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, (byte)size, 0, 0, 0, (byte)size]);
        Load(art: dir);
        // Faces/neutral.png (4) wins over the root copy (99), angry comes from the root and crying
        // from a subfolder; the order and the BeeFace_ prefix are asserted too.
        Assert.Equal(["BeeFace_neutral.png 4", "BeeFace_angry.png 8", "BeeFace_crying.png 12"], Resources.FindObjectsOfTypeAll<Texture2D>().Select(t => $"{t.name} {t.height}"));

        File.Delete(Path.Combine(dir, "sub/crying.png"));
        Load(art: dir);
        Assert.Contains("Missing face crying.png", log.ToString());
    }

    [Fact]
    public void AudioLoadsTheAttackAndIdleClipsInNameOrderAndLogsAMissingOrUndecodableOne()
    {
        string audio = AudioFolder();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Audio/attack.mp3"), Path.Combine(audio, "attack.mp3"));
        File.WriteAllBytes(Path.Combine(audio, "idle2.wav"), Wav(1.5f));
        // idle1 is written after idle2, so the expected order shows the clips are sorted by name,
        // not by when they were written.
        File.WriteAllBytes(Path.Combine(audio, "idle1.wav"), Wav(0.5f));
        // Text is not Vorbis, so the stub decoder gives a null clip; the test expects that load to
        // be logged and idle3 to be left out of Idle.
        File.WriteAllText(Path.Combine(audio, "idle3.ogg"), "not audio");
        Load(art: dir);
        Run(0.2f);
        Assert.Equal(4f, Assets.Attack.length, 0.1f);
        Assert.Equal(["idle1 0.5", "idle2 1.5"], Assets.Idle.Select(c => $"{c.name} {c.length}"));
        Assert.Contains("Audio decode failed", log.ToString());

        File.Delete(Path.Combine(audio, "attack.mp3"));
        Load(art: dir);
        Run(0.2f);
        Assert.Contains("Missing attack.mp3", log.ToString());
        Assert.Null(Assets.Attack);
    }

    [Fact]
    public void FaceMaterialsAreClonedFromAPlainAlphaTestedTemplateElseBuiltElseTheVanillaEffectShows()
    {
        Load();
        Scene();
        // Two HDRP/Lit templates: one with an extra _NORMALMAP keyword and one with only alpha
        // testing; the log must name the plain one.
        foreach (var keywords in new[] { new[] { "_ALPHATEST_ON", "_NORMALMAP" }, ["_ALPHATEST_ON"] })
        {
            var template = new Material(Shader.Find("HDRP/Lit")) { name = string.Join(" ", keywords) };
            foreach (string k in keywords) template.EnableKeyword(k);
        }
        Spawn();
        Run(0.1f);
        Assert.Contains("cloned from '_ALPHATEST_ON'", log.ToString());

        // With no template present, the material must be built from the shader with alpha testing
        // on.
        Load();
        Scene();
        Spawn();
        Run(0.1f);
        Assert.Contains("built from HDRP/Lit", log.ToString());
        Assert.True(Quads.sharedMaterial.IsKeywordEnabled("_ALPHATEST_ON"));

        Load();
        Scene(lit: false);
        var bee = Spawn();
        Run(0.1f);
        // The shader appears only after the first frames; the log and the asserts below show the
        // swarm stays on the vanilla effect rather than trying again.
        new Shader("HDRP/Lit");
        Run(0.1f);
        Assert.Contains("HDRP/Lit not found", log.ToString());
        Assert.False(Quads.enabled);
        Assert.True(Vanilla(bee));
    }

    [Fact]
    public void SwarmShowsClampedCameraFacingQuadsThatDriftWhenLeavingAndHidesThem()
    {
        Load("[Faces]\nFaceCount = 100\n");
        Scene();
        // A 90° turn about up moves the camera's forward from (0, 0, 1) to (1, 0, 0), so normals
        // of x = -1 point back at the camera.
        cam.transform.rotation = Quaternion.AngleAxis(90, Vector3.up);
        var bee = Spawn();
        Run(0.5f);
        Mesh mesh = Mesh(Quads);
        // A FaceCount of 100 is clamped to 60 faces, which gives 240 vertices.
        Assert.Equal(60 * 4, mesh.vertices.Length);
        Assert.All(mesh.normals, n => Assert.Equal(-1f, n.x, 0.001f));
        // The camera looks along x, so the quads spread in y and z; the y size stands in for the
        // swarm's width.
        float width = mesh.bounds.size.y;
        bee.daytimeEnemyLeaving = true;
        Run(2);
        Assert.True(mesh.bounds.size.y > width + 8);

        bee.beeParticles.SetBool("Alive", false);
        Run(0.1f);
        Assert.False(Quads.enabled);
        bee.beeParticles.SetBool("Alive", true);
        // The target is at (0, 1.5, 0), so this camera is 89.9 m away and faces still show; at
        // exactly 90 m they hide.
        cam.transform.position = new Vector3(0, 1.5f, 89.9f);
        Run(0.1f);
        Assert.True(Quads.enabled);
        cam.transform.position = new Vector3(0, 1.5f, 90);
        Run(0.1f);
        Assert.False(Quads.enabled);
        cam.transform.position = new Vector3(0, 1.5f, 0);
        // A dead swarm hides the faces and, as asserted, does not bring the vanilla effect back.
        bee.isEnemyDead = true;
        Run(0.1f);
        Assert.False(Quads.enabled);
        Assert.False(Vanilla(bee));

        Load("[Faces]\nFacesEnabled = false\n");
        Scene();
        bee = Spawn();
        Run(0.5f);
        Assert.False(Quads.enabled);
        Assert.True(Vanilla(bee));
    }

    [Fact]
    public void MoodFollowsStateAngryRadiusAndOverrideTargetAfterAHoldAndAngryFacesGrow()
    {
        // With FaceSize 1 and AngryScale 2, an angry quad's edge from v[0] to v[1] should measure
        // 2.
        Load("[Faces]\nAngryScale = 2\nAngryRadius = 5\nFaceSize = 1\n");
        Scene();
        var bee = Spawn();
        Run(0.5f);
        Assert.Equal("BeeFace_Neutral", Quads.sharedMaterial.name);
        // State 1 lasts 0.25 s, is broken for 0.1 s, then lasts 0.25 s again: still Neutral, so
        // the break reset the hold; after another 0.1 s (0.35 s in a row) the face turns Angry.
        bee.currentBehaviourStateIndex = 1;
        Run(0.25f);
        bee.currentBehaviourStateIndex = 0;
        Run(0.1f);
        bee.currentBehaviourStateIndex = 1;
        Run(0.25f);
        Assert.Equal("BeeFace_Neutral", Quads.sharedMaterial.name);
        Run(0.1f);
        Assert.Equal("BeeFace_Angry", Quads.sharedMaterial.name);
        Run(0.5f);
        Vector3[] v = Mesh(Quads).vertices;
        Assert.Equal(2f, MathF.Sqrt((v[1] - v[0]).sqrMagnitude), 0.01f);

        // In state 2 the face is Crying; a living player 4.9 m from the target (inside AngryRadius
        // 5) makes it Angry, and a dead one does not.
        bee.currentBehaviourStateIndex = 2;
        foreach (var (change, face) in new (Action, string)[]
        {
            (() => { }, "Crying"),
            (() => player.transform.position = new Vector3(4.9f, 1.5f, 0), "Angry"),
            (() => player.isPlayerDead = true, "Crying"),
            (() => AccessTools.FieldRefAccess<RedLocustBees, bool>("overrideBeeParticleTarget")(bee) = true, "Angry"),
        })
        {
            change();
            Run(0.5f);
            Assert.Equal("BeeFace_" + face, Quads.sharedMaterial.name);
        }
    }

    [Fact]
    public void IdleClipsNeverRepeatAndAttackMusicFadesPausesAndResumesWithTheBuzzingMuted()
    {
        string audio = AudioFolder();
        File.WriteAllBytes(Path.Combine(audio, "attack.wav"), Wav(60));
        // Idle clips of 0.1 s give many starts within the 5 s loop below, enough to check that no
        // clip follows itself.
        foreach (string idle in new[] { "idle1.wav", "idle2.wav", "idle3.wav" }) File.WriteAllBytes(Path.Combine(audio, idle), Wav(0.1f));
        Load(art: dir);
        Scene();
        var bee = Spawn();
        Run(0.1f);
        AudioSource idleSource = Custom(loop: false), music = Custom(loop: true);
        var starts = new List<string>();
        for (int i = 0; i < 300; i++)
        {
            bool was = idleSource.isPlaying;
            Engine.Step(1f / 60);
            if (idleSource.isPlaying && !was) starts.Add(idleSource.clip.name);
        }
        Assert.True(starts.Count > 20);
        Assert.DoesNotContain(starts.Zip(starts.Skip(1)), pair => pair.First == pair.Second);
        // While the plug-in's audio runs, all three vanilla sources stay muted.
        Assert.True(bee.beesIdle.mute && bee.beesDefensive.mute && bee.beesAngry.mute);
        Assert.False(music.isPlaying);

        // Holding the hive starts the music: between 0.1 and 0.7 volume after 0.55 s, and at its
        // full 0.8 about half a second later.
        bee.hive.isHeld = true;
        Run(0.55f);
        Assert.InRange(music.volume, 0.1f, 0.7f);
        Run(0.5f);
        Assert.Equal(0.8f, music.volume);
        bee.hive.isHeld = false;
        Run(1);
        Assert.False(music.isPlaying);
        float pausedAt = music.time;
        bee.hive.isHeld = true;
        while (!music.isPlaying) Engine.Step(1f / 60);
        // Engine.Step advances audio after LateUpdate, so the first playing frame adds one dt to
        // the paused time; music that restarted would be near 0 instead.
        Assert.Equal(pausedAt + 1f / 60, music.time, 0.001f);

        // With AudioEnabled false the vanilla buzzing is not muted, and the idle source (which
        // must still exist for Custom) never plays.
        Load("[Audio]\nAudioEnabled = false\n", dir);
        Scene();
        bee = Spawn();
        Run(0.5f);
        Assert.False(bee.beesIdle.mute);
        Assert.False(Custom(loop: false).isPlaying);
    }

    [Fact]
    public void DebugLogDumpsTheVanillaAudioAndLogsEachFaceAndAudioChange()
    {
        Load("[Debug]\nDebugLog = true\n");
        Scene();
        var bee = Spawn();
        Run(0.5f);
        bee.currentBehaviourStateIndex = 1;
        Run(0.5f);
        string text = log.ToString();
        // Splitting on the marker gives one part more than it has matches, so 3 means one dump for
        // each of the three vanilla sources.
        Assert.Equal(3, text.Split("[Debug] bee audio 'RedLocustBees'").Length - 1);
        Assert.Contains("[Debug] swarm renderer: Renderer", text);
        Assert.Contains("face Angry (state 1)", text);
        Assert.Contains("audio attack", text);
    }

    [Fact]
    public void DestroyingASwarmDestroysItsQuadsAudioAndMeshButNotTheSharedMaterials()
    {
        Load();
        Scene();
        var bee = Spawn();
        Run(0.2f);
        // The stub destroys a GameObject's components and children at once, so the asserts below
        // see the state right after this call.
        Object.Destroy(bee.gameObject);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name is "BobaBees.Swarm" or "BobaBees.Audio");
        Assert.Empty(Resources.FindObjectsOfTypeAll<Mesh>());
        // The three BeeFace_ materials are shared by every swarm and so must survive one swarm's
        // destruction.
        Assert.Equal(3, Resources.FindObjectsOfTypeAll<Material>().Count(m => m.name.StartsWith("BeeFace_")));
    }
}
