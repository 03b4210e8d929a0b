/*
 * Loads the three bee face textures synchronously and the override audio clips asynchronously from
 * a plugin folder, and builds one HDRP face material per texture on first request. Init must run
 * first: it fills Textures and starts a coroutine on a hidden persistent object that fills Attack
 * and Idle over later frames. Get builds the materials lazily from Textures and caches them, or
 * remembers a failure and returns null from then on.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;

namespace BobaBees;

/// <summary>
/// Face materials and override audio loaded from disk. Face materials are cloned from
/// a live HDRP/Lit alpha-tested material where one exists, else built from the shader.
/// </summary>
internal static class Assets
{
    /// <summary>
    /// Order matters: the texture at index i becomes the material that Get returns for the Face
    /// whose integer value is i.
    /// </summary>
    private static readonly string[] FaceFiles = ["neutral.png", "angry.png", "crying.png"];
    /// <summary>
    /// A template material with any of these keywords enabled is passed over, so the clone starts
    /// from a plain alpha-tested surface.
    /// </summary>
    private static readonly string[] ExtraKeywords =
    [
        "_SURFACE_TYPE_TRANSPARENT", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP",
        "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP", "_HEIGHTMAP", "_BENTNORMALMAP", "_SPECULARCOLORMAP",
        "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING", "_MATERIAL_FEATURE_TRANSMISSION",
        "_MATERIAL_FEATURE_IRIDESCENCE", "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT",
    ];

    /// <summary>
    /// Null until Build succeeds; materialsFailed stops Build from being retried after a failure.
    /// </summary>
    private static Material[] materials;
    private static bool materialsFailed;
    private static readonly Texture2D[] Textures = new Texture2D[FaceFiles.Length];

    /// <summary>
    /// Null until the coroutine has loaded the clip, or for good if the file is missing or fails to
    /// load.
    /// </summary>
    public static AudioClip   Attack;
    /// <summary>
    /// Starts as an empty array rather than null, so callers can test Length before loading
    /// finishes.
    /// </summary>
    public static AudioClip[] Idle    = new AudioClip[0];

    public static void Init(string dir)
    {
        for (int i = 0; i < FaceFiles.Length; i++)
        {
            string path = Find(dir, "Faces", FaceFiles[i]).FirstOrDefault();
            // A missing face leaves its Textures slot null and the loop moves on to the next one.
            if (path == null) { Plugin.Log.LogError($"Missing face {FaceFiles[i]} under {dir}"); continue; }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path), markNonReadable: false);
            tex.name = "BeeFace_" + FaceFiles[i];
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            // Block compression works on 4×4 pixel blocks, so only images whose sides are
            // multiples of four are compressed; others stay RGBA32.
            if (tex.width % 4 == 0 && tex.height % 4 == 0) tex.Compress(highQuality: true);
            // Drops the CPU-side copy of the pixels, which cannot be read back afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            Textures[i] = tex;
        }

        // The audio is loaded by a coroutine on a hidden object that survives scene loads.
        var host = new GameObject("BobaBees.Loader");
        UnityEngine.Object.DontDestroyOnLoad(host); // must be a root object
        host.hideFlags = HideFlags.HideAndDontSave;
        // The returned coroutine keeps running across scene loads, since its host is never
        // destroyed.
        host.AddComponent<Loader>().StartCoroutine(LoadAudio(dir));
    }

    /// <summary>
    /// Looks in the named subfolder first, then in the folder itself, then in all of its
    /// subfolders; only the first file of each name is kept.
    /// </summary>
    private static string[] Find(string dir, string sub, string pattern)
    {
        // Any IO exception gives an empty array, which callers handle the same way as a file that
        // was not found.
        try
        {
            string root = Path.Combine(dir, sub);
            string[] files = Directory.Exists(root) ? Directory.GetFiles(root, pattern) : [];
            // Each fallback runs only when the previous search found nothing; the recursive search
            // can return the same file name from several subfolders.
            if (files.Length == 0) files = Directory.GetFiles(dir, pattern);
            if (files.Length == 0) files = Directory.GetFiles(dir, pattern, SearchOption.AllDirectories);
            return files.GroupBy(Path.GetFileName).Select(g => g.First()).ToArray();
        }
        catch { return []; }
    }

    private static IEnumerator LoadAudio(string dir)
    {
        // One attack clip; every idle* file joins the idle pool, in file name order.
        string attack = Find(dir, "Audio", "attack.*").FirstOrDefault();
        // Yielding the nested enumerator makes Unity wait for it, so clips load one after another.
        if (attack != null) yield return Load(attack, c => Attack = c);
        else                Plugin.Log.LogError($"Missing attack.mp3 under {dir}");

        var idle = new System.Collections.Generic.List<AudioClip>();
        foreach (string f in Find(dir, "Audio", "idle*.*").OrderBy(x => Path.GetFileName(x)))
            yield return Load(f, c => idle.Add(c));
        // Idle is replaced only once every idle clip has been tried, so readers see an empty pool
        // until then.
        Idle = idle.ToArray();

        Plugin.Log.LogInfo($"Audio loaded: attack={(Attack ? $"{Attack.length:0}s" : "MISSING")}, idle clips={Idle.Length}");
    }

    private static IEnumerator Load(string path, Action<AudioClip> done)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Any other extension is requested as WAV.
        AudioType type = ext switch { ".mp3" => AudioType.MPEG, ".ogg" => AudioType.OGGVORBIS, _ => AudioType.WAV };

        // AbsoluteUri turns a local path into a file URI that UnityWebRequest accepts; the request
        // is disposed when the coroutine ends.
        using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
        var dh = (DownloadHandlerAudioClip)req.downloadHandler;
        dh.compressed = type == AudioType.MPEG; // MP3 stays compressed in memory
        yield return req.SendWebRequest();

        // On failure done is never called, so Attack stays null or the clip is simply left out of
        // the idle pool.
        if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogError($"Audio {path}: {req.error}"); yield break; }
        AudioClip clip = dh.audioClip;
        if (clip == null) { Plugin.Log.LogError($"Audio decode failed: {path}"); yield break; }
        clip.name = Path.GetFileNameWithoutExtension(path);
        clip.hideFlags = HideFlags.HideAndDontSave;
        done(clip);
    }

    public static Material Get(Face face)
    {
        // Built on the first call rather than in Init, so the template search sees whatever
        // materials are loaded at that moment.
        if (materials == null && !materialsFailed) Build();
        return materials?[(int)face];
    }

    private static void Build()
    {
        try
        {
            // Look for a live alpha-tested HDRP/Lit material without extra features.
            Material template = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit"
                                  && m.IsKeywordEnabled("_ALPHATEST_ON")
                                  && !ExtraKeywords.Any(m.IsKeywordEnabled));
            // With no template found, falls back to the bare HDRP/Lit shader; if even that is
            // missing, faces stay off for the rest of the session.
            Shader shader = template != null ? template.shader : Shader.Find("HDRP/Lit");
            if (shader == null) { materialsFailed = true; Plugin.Log.LogError("HDRP/Lit not found; faces disabled."); return; }

            var built = new Material[Textures.Length];
            for (int i = 0; i < Textures.Length; i++)
            {
                // A clone keeps the template's keywords and render settings; only the properties
                // set below are overridden.
                Material m = template != null ? new Material(template) : new Material(shader);
                m.name = "BeeFace_" + (Face)i;
                m.SetTexture("_BaseColorMap", Textures[i]);
                m.SetTextureScale("_BaseColorMap", Vector2.one);
                m.SetTextureOffset("_BaseColorMap", Vector2.zero);
                m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.2f);
                if (m.HasProperty("_AlphaCutoff")) m.SetFloat("_AlphaCutoff", 0.5f);
                // A material made from the bare shader must have alpha clipping turned on
                // explicitly; ValidateMaterial then sets keywords and passes from those
                // properties.
                if (template == null) { HDMaterial.SetAlphaClipping(m, true); HDMaterial.SetAlphaCutoff(m, 0.5f); HDMaterial.ValidateMaterial(m); }

                m.hideFlags = HideFlags.HideAndDontSave;
                built[i] = m;
            }
            // Assigned only after every material is built, so an exception partway leaves
            // materials null and materialsFailed set.
            materials = built;
            Plugin.Log.LogInfo(template != null ? $"Face material cloned from '{template.name}'." : "Face material built from HDRP/Lit.");
        }
        catch (Exception e) { materialsFailed = true; Plugin.Log.LogError($"Face materials failed: {e}"); }
    }

    // Hosts the audio loading coroutine.
    private class Loader : MonoBehaviour;
}
