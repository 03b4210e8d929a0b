using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BobaBees;

/// <summary>
/// The faces, in the order of Assets.FaceFiles, which index their materials.
/// </summary>
internal enum Face { Neutral, Angry, Crying }

/// <summary>
/// Started by BepInEx: binds the settings, loads the art beside the DLL and patches every bee swarm.
/// </summary>
[BepInPlugin(Guid, "BobaBees", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "BobaBees";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool>  FacesEnabled, AudioEnabled, DebugLog;
    internal static ConfigEntry<int>   FaceCount;
    internal static ConfigEntry<float> FaceSize, AngryScale, AngryRadius, MusicVolume, IdleVolume;

    private void Awake()
    {
        Log          = Logger;
        FacesEnabled = Config.Bind("Faces", "FacesEnabled", true, "Show face quads instead of the swarm's particle effect.");
        FaceCount    = Config.Bind("Faces", "FaceCount", 20, "Number of faces in a swarm (5-60).");
        FaceSize     = Config.Bind("Faces", "FaceSize", 0.4f, "Width of a face in metres.");
        AngryScale   = Config.Bind("Faces", "AngryScale", 1.5f, "Size of angry faces relative to the others.");
        AngryRadius  = Config.Bind("Faces", "AngryRadius", 10f, "A chasing swarm looks angry while a player is this close, else crying.");
        AudioEnabled = Config.Bind("Audio", "AudioEnabled", true, "Play the custom audio instead of the buzzing.");
        MusicVolume  = Config.Bind("Audio", "MusicVolume", 0.8f, "Volume of the attack music (0-1).");
        IdleVolume   = Config.Bind("Audio", "IdleVolume", 0.6f, "Volume of the idle clips (0-1).");
        DebugLog     = Config.Bind("Debug", "DebugLog", false, "Log the swarm's vanilla audio and each face and audio change.");

        Assets.Init(Path.GetDirectoryName(Info.Location));
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}

/// <summary>
/// Gives every bee swarm its faces once the game has started it.
/// </summary>
[HarmonyPatch(typeof(RedLocustBees), "Start")]
internal static class RedLocustBeesStartPatch
{
    private static void Postfix(RedLocustBees __instance) => __instance.gameObject.AddComponent<BeeFaces>().Init(__instance);
}
