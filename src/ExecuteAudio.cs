/*
 * Builds two networked effect prefabs that each play one execute sound cue, one per skin index,
 * and spawns the matching one at a position. Register must run before Play, because Play looks the
 * prefab up by skin index.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder;

internal static class SmolderExecuteAudio
{
    static readonly GameObject[] effects = new GameObject[2];

    internal static void Register()
    {
        for (int skin = 0; skin < effects.Length; skin++)
        {
            // Skin index 1 takes the heavenscale cue and index 0 takes the original, so Play
            // accepts only 0 or 1.
            string cue = skin == 1 ? "Q_execute_heavenscale" : "Q_execute_original";
            GameObject source = new GameObject("Smolder_" + cue);
            source.AddComponent<EffectComponent>();
            // Not pooled, so each spawn is a new instance whose Start plays the cue, and the timer
            // removes it after one second.
            source.AddComponent<VFXAttributes>().DoNotPool = true;
            source.AddComponent<DestroyOnTimer>().duration = 1f;
            source.AddComponent<SmolderExecutionSound>().Cue = cue;
            effects[skin] = PrefabAPI.InstantiateClone(
                source, source.name + "Prefab", false);
            Object.DestroyImmediate(source);
            ContentAddition.AddEffect(effects[skin]);
        }
    }

    internal static void Play(uint skinIndex, Vector3 position)
    {
        EffectManager.SpawnEffect(effects[skinIndex], new EffectData { origin = position }, true);
    }
}

public sealed class SmolderExecutionSound : MonoBehaviour
{
    public string Cue;

    private void Start()
    {
        SmolderAudio.Play(Cue, transform.position);
    }
}
