// Stand-in for the game's character models (RoR2): model locator, character model with renderer infos and
// item display rules, child locator, skins applied to a model, and the character-select slot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(pair => pair.name == childName).transform;
        public void AddChild(string childName, Transform child) =>
            transformPairs = transformPairs.Append(new NameTransformPair { name = childName, transform = child }).ToArray();
    }

    public class AnimationEvents : MonoBehaviour { }
    public class PlaySoundOnEvent : MonoBehaviour { }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];

        // The game builds its item lookup here; nothing reads it in this host.
        public IEnumerator GenerateRuntimeValuesAsync() { yield break; }
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;

        /// <summary>
        /// Applies the skin to a model: each reference is found again under the given model by its path
        /// below rootObject, so a skin made on the prefab applies to every instance.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins) baseSkin.Apply(modelObject);
            if (skinDefParams == null) return;
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos)
            {
                Renderer renderer = Resolve(info.renderer, modelObject)?.GetComponent<Renderer>();
                if (renderer == null) continue;
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
            foreach (SkinDefParams.MeshReplacement replacement in skinDefParams.meshReplacements)
            {
                Transform target = Resolve(replacement.renderer, modelObject);
                if (target == null) continue;
                if (target.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (target.GetComponent<MeshFilter>() is MeshFilter filter) filter.sharedMesh = replacement.mesh;
            }
            foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations)
                Resolve(activation.gameObject ? activation.gameObject.transform : null, modelObject)?.gameObject.SetActive(activation.shouldActivate);
        }

        Transform Resolve(Component component, GameObject modelObject)
        {
            if (!component || !rootObject) return null;
            var path = new List<string>();
            for (Transform node = component.transform; node != rootObject.transform; node = node.parent)
            {
                if (node == null) return null;
                path.Insert(0, node.name);
            }
            return path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        void Start()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && model.body) ApplySkin((int)model.body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }
}

namespace RoR2.SurvivorMannequins
{
    /// <summary>A character-select slot: it shows a survivor's display for its network user.</summary>
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        GameObject display;

        public GameObject ShowSurvivor(SurvivorDef survivor)
        {
            if (display) Destroy(display);
            display = survivor != null && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, transform) : null;
            return display;
        }
    }
}
