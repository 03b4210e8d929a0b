/*
 * Swaps a bee swarm's particle look for a cloud of camera-facing face quads and its vanilla sounds
 * for looping attack music and random idle clips. Init builds the mesh, renderer and audio sources
 * and sets ready; LateUpdate then runs UpdateState, moves the audio object and calls UpdateAudio
 * and UpdateFaces each frame. UpdateState debounces the wanted face and audio mode, and the other
 * two read the results from the face and idleMode fields. Materials and clips come from Assets and
 * may appear later than Init, so both update methods check for them every frame. OnDestroy removes
 * the objects Init created.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BobaBees;

/// <summary>
/// Replaces a bee swarm's look with a mesh of camera-facing face quads, and its
/// buzzing with custom attack music and idle clips played from sources of its own.
/// </summary>
public class BeeFaces : MonoBehaviour
{
    /// <summary>
    /// The swarm this component mirrors; every per-frame method reads its state index and flags.
    /// </summary>
    private RedLocustBees bee;
    private Renderer      vfxRenderer;        // vanilla swarm, used as fallback
    private GameObject    drawGo;
    private Mesh          mesh;
    private MeshRenderer  mr;

    /// <summary>
    /// Face count; each face owns four entries in verts and normals and one in each per-face array.
    /// </summary>
    private int      n;
    private Vector3[] pos, verts, normals;
    /// <summary>
    /// dir is a unit offset from the swarm centre that rotates about axis at spin degrees per
    /// second; seed offsets each face's noise.
    /// </summary>
    private Vector3[] dir, axis;
    private float[]   seed, spin;
    /// <summary>
    /// Grows while the swarm is leaving, pushing faces outward.
    /// </summary>
    private float     leaveRadius;
    private float     scale = 1f;

    /// <summary>
    /// Delegate that reads the bee's overrideBeeParticleTarget field by reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<RedLocustBees, bool> OverrideTarget =
        AccessTools.FieldRefAccess<RedLocustBees, bool>("overrideBeeParticleTarget");

    /// <summary>
    /// face is what is shown; pendingFace is the latest wanted value and pendingFaceSince is when
    /// it first appeared.
    /// </summary>
    private Face  face, pendingFace;
    private float pendingFaceSince;
    private bool  idleMode = true, pendingIdle = true;     // false = attack music
    private float pendingIdleSince;
    private int   lastIdle = -1;

    private GameObject  audioGo;
    private AudioSource attackSrc, idleSrc;
    /// <summary>
    /// attackStarted picks between a first start at a random offset and a resume; vanillaMuted
    /// holds the mute state last written to the vanilla sources.
    /// </summary>
    private bool        attackStarted, vanillaMuted, ready;

    public void Init(RedLocustBees b)
    {
        bee         = b;
        vfxRenderer = b.beeParticles != null ? b.beeParticles.GetComponent<Renderer>() : null;
        Vector3 c   = Centre();

        // Clamped so a config value outside 5 to 60 cannot give an empty or oversized mesh.
        n     = Mathf.Clamp(Plugin.FaceCount.Value, 5, 60);
        pos   = new Vector3[n]; dir = new Vector3[n]; axis = new Vector3[n];
        seed  = new float[n];   spin = new float[n];
        verts = new Vector3[n * 4]; normals = new Vector3[n * 4];
        var uvs = new Vector2[n * 4]; var tris = new int[n * 6];

        for (int i = 0; i < n; i++)
        {
            pos[i]  = c + Random.insideUnitSphere * 0.5f;
            dir[i]  = Random.onUnitSphere;
            axis[i] = Random.onUnitSphere;
            seed[i] = Random.Range(0f, 100f);
            // 40 to 140 degrees per second, clockwise or counter-clockwise at random.
            spin[i] = Random.Range(40f, 140f) * (Random.value < 0.5f ? -1f : 1f);

            int v = i * 4, t = i * 6;
            uvs[v] = new Vector2(0, 0); uvs[v + 1] = new Vector2(1, 0);
            uvs[v + 2] = new Vector2(0, 1); uvs[v + 3] = new Vector2(1, 1);
            // With the corner layout set in UpdateFaces, both triangles wind clockwise as seen
            // from the camera, which Unity treats as front faces.
            tris[t] = v; tris[t + 1] = v + 2; tris[t + 2] = v + 3;
            tris[t + 3] = v; tris[t + 4] = v + 3; tris[t + 5] = v + 1;
        }

        mesh = new Mesh { name = "BeeFacesMesh" };
        // Vertices and normals are rewritten every frame, so the mesh is flagged for frequent
        // updates.
        mesh.MarkDynamic();
        mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris; mesh.normals = normals;

        drawGo = new GameObject("BobaBees.Swarm");
        drawGo.AddComponent<MeshFilter>().sharedMesh = mesh;
        mr = drawGo.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Stays hidden until UpdateFaces first finds a material and a camera in range.
        mr.enabled = false;

        audioGo = new GameObject("BobaBees.Audio");
        audioGo.transform.position = c;
        // Each custom source copies mixer and rolloff from the vanilla source it replaces, so it
        // mixes and fades with distance the same way.
        attackSrc = MakeSource(b.beesAngry); attackSrc.loop = true;  // keep music looping
        idleSrc   = MakeSource(b.beesIdle);  idleSrc.loop = false;   // bzzzz then stop
        audioGo.AddComponent<AudioLowPassFilter>().cutoffFrequency = 10000f;
        audioGo.AddComponent<OccludeAudio>();

        if (Plugin.DebugLog.Value) DumpVanillaAudio();
        ready = true;
    }

    private AudioSource MakeSource(AudioSource like)
    {
        var s = audioGo.AddComponent<AudioSource>();
        // Volume starts at zero, so the first play fades in through the envelope in UpdateAudio.
        s.playOnAwake = false; s.volume = 0f; s.spatialBlend = 1f;
        s.spread = 0f; s.dopplerLevel = 0f;
        if (like != null)
        {
            s.outputAudioMixerGroup = like.outputAudioMixerGroup;
            s.rolloffMode = like.rolloffMode;
            s.minDistance = like.minDistance; s.maxDistance = like.maxDistance;
            s.priority = like.priority; s.reverbZoneMix = like.reverbZoneMix;
            // Only a Custom rolloff has a curve worth copying.
            if (like.rolloffMode == AudioRolloffMode.Custom)
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, like.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
        else { s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 3; s.maxDistance = 40; }
        return s;
    }

    // Mid-body rather than the ground origin; tracks the same target the vanilla VFX use.
    private Vector3 Centre() =>
        bee != null && bee.beeParticlesTarget != null
            ? bee.beeParticlesTarget.position
            : transform.position + Vector3.up * 1.5f;

    private Face DesiredFace()
    {
        int state = bee.currentBehaviourStateIndex;

        // State indices are the bee's own behaviour states; 1 always gives the angry face.
        if (state == 1) return Face.Angry;

        // In state 2 the face is angry when the particle target is overridden or a live player is
        // within AngryRadius, otherwise crying.
        if (state == 2)
            return OverrideTarget(bee) || PlayerNear(Centre(), Plugin.AngryRadius.Value) ? Face.Angry : Face.Crying;

        return Face.Neutral;
    }

    /// <summary>
    /// Idle audio plays only in state 0 while the hive is not held; any other case selects attack
    /// music.
    /// </summary>
    private bool DesiredIdle() =>
        (bee.currentBehaviourStateIndex == 0
         && (bee.hive == null || !bee.hive.isHeld));

    private static bool PlayerNear(Vector3 c, float r)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return false;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            // Compares squared distances: with r = 5, a player counts as near while the squared
            // distance is below 25.
            if (p != null && p.isPlayerControlled && !p.isPlayerDead
                && (p.transform.position - c).sqrMagnitude < r * r)
                return true;
        }
        return false;
    }

    private void UpdateState(float now)
    {
        Face f = DesiredFace();
        if (f != pendingFace) { pendingFace = f; pendingFaceSince = now; }
        // A new wanted face must last more than 0.3 s before it is shown; if it changes back
        // sooner the timer restarts.
        if (pendingFace != face && now - pendingFaceSince > 0.3f)
        {
            face = pendingFace;
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"Bee {bee.NetworkObjectId}: face {face} (state {bee.currentBehaviourStateIndex})");
        }

        bool idle = DesiredIdle();
        if (idle != pendingIdle) { pendingIdle = idle; pendingIdleSince = now; }
        // The same 0.3 s debounce keeps the audio from flipping between idle and attack on brief
        // state changes.
        if (pendingIdle != idleMode && now - pendingIdleSince > 0.3f)
        {
            idleMode = pendingIdle;
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"Bee {bee.NetworkObjectId}: audio {(idleMode ? "idle" : "attack")}");
        }
    }

    // ---- per-frame ----------------------------------------------------------

    private void LateUpdate()
    {
        if (!ready || bee == null) return;
        float now = Time.time, dt = Time.deltaTime;
        UpdateState(now);

        Vector3 c = Centre();
        // Frame-rate independent smoothing: at 60 fps each frame closes about 12.5% of the gap,
        // halving it roughly every 0.09 s.
        audioGo.transform.position = Vector3.Lerp(audioGo.transform.position, c, 1f - Mathf.Exp(-8f * dt));

        UpdateAudio(dt);
        UpdateFaces(c, now, dt);
    }

    private void UpdateAudio(float dt)
    {
        // The vanilla sources stay muted while any custom clip is loaded.
        bool active = Plugin.AudioEnabled.Value && !bee.isEnemyDead;
        // Muting ignores death, so after the bee dies the vanilla sounds stay silent while the
        // custom ones fade out.
        bool mute   = Plugin.AudioEnabled.Value && (Assets.Attack != null || Assets.Idle.Length > 0);
        if (mute != vanillaMuted)
        {
            vanillaMuted = mute;
            if (bee.beesIdle      != null) bee.beesIdle.mute      = mute;
            if (bee.beesDefensive != null) bee.beesDefensive.mute = mute;
            if (bee.beesAngry     != null) bee.beesAngry.mute     = mute;
        }

        // Every on/off goes through the volume envelope.
        float rate    = dt * (1f / 0.5f); // full fade in half a second
        // The target volume is zero unless audio is on, the bee is alive and the matching mode is
        // active.
        float attackT = active && !idleMode ? Mathf.Clamp01(Plugin.MusicVolume.Value) : 0f;
        float idleT   = active &&  idleMode ? Mathf.Clamp01(Plugin.IdleVolume.Value)  : 0f;

        if (attackT > 0f && Assets.Attack != null && !attackSrc.isPlaying)
        {
            // Only the first start jumps to a random point within the first 90% of the clip; later
            // starts resume where it was paused.
            if (!attackStarted) { attackSrc.clip = Assets.Attack; attackSrc.time = Random.Range(0f, Assets.Attack.length * 0.9f); attackStarted = true; attackSrc.Play(); }
            else                  attackSrc.UnPause();
            if (!attackSrc.isPlaying) attackSrc.Play(); // UnPause cannot start a stopped source
        }
        // With a rate of two per second, at dt = 0.02 the volume moves by 0.04 per frame.
        attackSrc.volume = Mathf.MoveTowards(attackSrc.volume, attackT, rate);
        // Pauses rather than stops once silent, so the music resumes from the same point.
        if (attackT == 0f && attackSrc.isPlaying && attackSrc.volume <= 0f) attackSrc.Pause();

        // Idle clips do not loop, so when one ends a new one is picked on the next frame while
        // idle continues.
        if (idleT > 0f && Assets.Idle.Length > 0 && !idleSrc.isPlaying)
        {
            int pick = Random.Range(0, Assets.Idle.Length);
            // Re-roll that avoids a repeat: with 3 clips and lastIdle = 1, a pick of 1 becomes (2
            // + 0 or 1) % 3, so 2 or 0.
            if (Assets.Idle.Length > 1 && pick == lastIdle) pick = (pick + 1 + Random.Range(0, Assets.Idle.Length - 1)) % Assets.Idle.Length;
            lastIdle      = pick;
            idleSrc.clip  = Assets.Idle[pick];
            idleSrc.time  = 0f;
            idleSrc.Play();
        }
        idleSrc.volume = Mathf.MoveTowards(idleSrc.volume, idleT, rate);
        // Stopped once faded, so the next idle start picks a fresh clip from the beginning.
        if (idleT == 0f && idleSrc.isPlaying && idleSrc.volume <= 0f) idleSrc.Stop();
    }

    private void UpdateFaces(Vector3 c, float now, float dt)
    {
        // Null when faces are off in config or the materials could not be built.
        Material m = Plugin.FacesEnabled.Value ? Assets.Get(face) : null;
        bool alive = bee.beeParticles == null || bee.beeParticles.GetBool("Alive");
        Camera cam = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
                        ? StartOfRound.Instance.activeCamera : Camera.main;
        // Faces are drawn only within 90 m of the active camera, compared squared against 8100.
        bool show  = m != null && alive && !bee.isEnemyDead && cam != null
                     && (cam.transform.position - c).sqrMagnitude < 90f * 90f;

        // The vanilla swarm is hidden whenever a material exists, even while the faces are out of
        // range.
        if (vfxRenderer != null) vfxRenderer.enabled = m == null;
        else if (bee.beeParticles != null) bee.beeParticles.enabled = m == null; // stops VFX update AND Render

        mr.enabled = show;
        if (!show) return;
        if (mr.sharedMaterial != m) mr.sharedMaterial = m;

        int   state    = bee.currentBehaviourStateIndex;
        bool  neutral  = face == Face.Neutral;
        // Neutral faces cluster tightly at 0.35 from the centre; other faces spread to 1.
        float radius   = neutral ? 0.35f : 1f;
        float jitter   = state switch
        {
            1 => 0.7f,
            0 => 0.25f,
            _ => 1f,
        };
        float speed  = neutral ? 6f : state == 1 ? 3f : 4.5f;
        // While leaving, the cloud widens by 4 units per second and follows more slowly.
        if (bee.daytimeEnemyLeaving) { leaveRadius += dt * 4f; speed = 1.5f; }
        radius += leaveRadius;
        float wantScale = face == Face.Angry ? Mathf.Max(0.1f, Plugin.AngryScale.Value) : 1f;
        // Size eases toward its target at 3 units per second instead of jumping when the face
        // changes.
        scale = Mathf.MoveTowards(scale, wantScale, dt * 3f);
        float half = Mathf.Max(0.02f, Plugin.FaceSize.Value) * scale * .5f;
        // Corners are built from the camera's right and up vectors, so every quad faces the
        // camera.
        Vector3 right = cam.transform.right * half, up = cam.transform.up * half;
        Vector3 faceN = -cam.transform.forward;
        // Share of the gap each face closes this frame: speed 6 at 60 fps gives about 0.095.
        float ease = 1f - Mathf.Exp(-speed * dt);

        for (int i = 0; i < n; i++)
        {
            // Rotating keeps dir at unit length, so the radius alone sets the distance from the
            // centre.
            dir[i] = Quaternion.AngleAxis(spin[i] * dt, axis[i]) * dir[i];
            float t = now * 0.8f + seed[i];
            // PerlinNoise returns 0–1. Shifting by 0.5 and scaling by 2·jitter gives ±jitter
            // on each axis.
            Vector3 wobble = new Vector3(Mathf.PerlinNoise(t, seed[i]) - .5f, Mathf.PerlinNoise(seed[i], t) - .5f, Mathf.PerlinNoise(t + 17.3f, t) - .5f) * (2f * jitter);
            Vector3 target = c + dir[i] * radius + wobble;
            pos[i] = Vector3.Lerp(pos[i], target, ease);

            Vector3 p = pos[i];
            int   v = i * 4;
            // Bottom-left, bottom-right, top-left, top-right, matching the UVs and triangle order
            // from Init.
            verts[v]     = p - right - up;
            verts[v + 1] = p + right - up;
            verts[v + 2] = p - right + up;
            verts[v + 3] = p + right + up;
            normals[v] = normals[v + 1] = normals[v + 2] = normals[v + 3] = faceN;
        }
        mesh.vertices = verts;
        mesh.normals  = normals;
        // Bounds are recalculated so culling follows the moved faces.
        mesh.RecalculateBounds();
    }

    // ---- debugging ----------------------------------------------------------

    private void DumpVanillaAudio()
    {
        // Includes inactive children so every vanilla source is listed.
        foreach (var s in bee.GetComponentsInChildren<AudioSource>(true))
        {
            string comps = string.Join(",", System.Array.ConvertAll(s.GetComponents<Component>(), x => x.GetType().Name));
            Plugin.Log.LogInfo($"[Debug] bee audio '{s.name}': clip={s.clip?.name} loop={s.loop} vol={s.volume} spatial={s.spatialBlend} " +
                               $"rolloff={s.rolloffMode} {s.minDistance}-{s.maxDistance} mixer={s.outputAudioMixerGroup?.name} comps=[{comps}]");
        }
        Plugin.Log.LogInfo($"[Debug] swarm renderer: {vfxRenderer?.GetType().Name ?? "none"}");
    }

    /// <summary>
    /// Materials are shared by every swarm through Assets, so only this swarm's own objects and
    /// mesh are destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (drawGo   != null) Destroy(drawGo);
        if (audioGo  != null) Destroy(audioGo);
        if (mesh     != null) Destroy(mesh);
    }
}
