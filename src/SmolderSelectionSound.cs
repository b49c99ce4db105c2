/*
 * Plays the selection voice only for the local player's mannequin slot, and marks that voice done
 * when the component is disabled.
 */
using NAudio.Wave;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
namespace Solvavan.Smolder {
public sealed class SmolderSelectionSound : MonoBehaviour {
    SmolderPcmMixer.Voice voice;
    void Start() {
        var controller = GetComponentInParent<SurvivorMannequinSlotController>();
        if (controller != null && controller.networkUser != null && controller.networkUser.isLocalPlayer)
            voice = SmolderAudio.PlaySelection();
    }
    void OnDisable() { if (voice != null) voice.Done = true; }
}
}
