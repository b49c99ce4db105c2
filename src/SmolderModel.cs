/*
 * Builds Smolder's visible model at runtime from files beside the plugin assembly. Install hides
 * the model's existing renderers and calls Prepare. Prepare loads the base and Heavenscale rigs,
 * their textures and HGStandard-based materials into static fields that later calls reuse. Install
 * then parents a scaled, centred instance of the rig under the CharacterModel. That instance
 * becomes the model's only base renderer, item displays are attached to it, and two SkinDefs that
 * swap mesh and material on the same renderer are assigned to a ModelSkinController. Asset or
 * skeleton problems throw exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;

namespace Solvavan.Smolder {
/// <summary>Runtime installation for Smolder's original animation/mesh split.</summary>
internal static class SmolderModel
{
    /// <summary>
    /// These fields are shared by every Install call. Prepare reloads them while either rig or
    /// either material is still null.
    /// </summary>
    private static SmolderRig rig = null;
    private static Material material = null;
    private static SmolderRig heavenscale = null;
    private static Material heavenscaleMaterial = null;
    private static Sprite heavenscaleIcon = null;
    internal static SmolderRig RigData { get { return rig; } }

    internal static void Install(GameObject modelRoot)
    {
    if (modelRoot == null) throw new ArgumentNullException("modelRoot");
    // The component may sit on the root or on any child, including inactive ones.
    CharacterModel model = modelRoot.GetComponent<CharacterModel>() ?? modelRoot.GetComponentInChildren<CharacterModel>(true);
    if (model == null) throw new InvalidOperationException("Smolder CharacterModel missing.");
    Prepare();
    // The cloned ClayMan renderer is kept dormant so it never overlaps the
    // generated RoR2 mesh hierarchy.
    foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
        renderer.enabled = false;
        renderer.forceRenderingOff = true;
    }

    GameObject visual = new GameObject("Smolder_Official_Animated");
    visual.transform.SetParent(model.transform, false);
    // ClayMan spans -1..1 in Y but its torso is centered near Y=0.24. Centre
    // the whole imported bind/mesh bounds over the RoR2 transform instead.
    float scale = 2.15f / rig.IdleBounds.size.y;
    visual.transform.localScale = Vector3.one * scale;
    visual.transform.localPosition = new Vector3(-rig.IdleBounds.center.x,
        -rig.IdleBounds.min.y, 0f) * scale;

    // An optional orientation file supplies a yaw correction in degrees.
    string orientation = Path.Combine(AssetRoot, "orientation.txt");
    float yaw;
    // The file is parsed with the invariant culture so a decimal point reads the same under every
    // system locale. A missing or unparsable file leaves the rotation unchanged.
    if (File.Exists(orientation) && float.TryParse(File.ReadAllText(orientation),
            NumberStyles.Float, CultureInfo.InvariantCulture, out yaw)) {
        visual.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
    }
    // This one renderer is later handed to both skins, which replace its mesh and material.
    SkinnedMeshRenderer animated = rig.Instantiate(visual.transform, material);
    SmolderItemDisplays.Install(model, animated, rig);
    // Replacing the array makes the new renderer the only entry in the CharacterModel's base
    // renderer list, so the disabled renderers are no longer listed.
    model.baseRendererInfos = new CharacterModel.RendererInfo[] {new CharacterModel.RendererInfo {
        renderer = animated,
        defaultMaterial = material,
        defaultShadowCastingMode = ShadowCastingMode.On,
        ignoreOverlays = false
    }};
    InstallSkin(model, visual, animated);
    SmolderPlugin.Log.LogInfo("Animated Smolder installed: " +
        rig.Bind.Length + " bones, " + rig.Clips.Count + " animations.");
    }

    private static string AssetRoot { get {
        return Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location),
            "Assets", "Smolder");
    }}

    private static void Prepare()
    {
    if (rig != null && material != null && heavenscale != null &&
            heavenscaleMaterial != null) return;
    rig = SmolderRig.Load(Path.Combine(AssetRoot, "smolder.smr"));
    // An ordinary texture becomes the opaque material atlas.
    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
    texture.name = "SmolderOfficialAtlas";
    texture.wrapMode = TextureWrapMode.Clamp;
    texture.filterMode = FilterMode.Bilinear;
    if (!ImageConversion.LoadImage(texture,
            File.ReadAllBytes(Path.Combine(AssetRoot, "smolder_base_tx_cm.smolder.png")),
            false)) throw new InvalidDataException("Invalid Smolder texture.");
    // Fully opaque HGStandard material.
    Shader standard = Addressables.LoadAssetAsync<Shader>(
        "RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
    if (standard == null) throw new InvalidOperationException("HGStandard shader missing.");
    material = new Material(standard);
    material.name = "Smolder_Official_Opaque";
    // The material belongs to the opaque geometry queue.
    material.renderQueue = 2000;
    material.SetTexture("_MainTex", texture);
    material.SetColor("_Color", Color.white);
    // A _Cull value of 0 turns off back-face culling, so both sides of the mesh draw. One/Zero
    // blending with depth writes keeps the surface fully opaque.
    material.SetFloat("_Cull", 0f);
    material.SetFloat("_SrcBlend", (float)BlendMode.One);
    material.SetFloat("_DstBlend", (float)BlendMode.Zero);
    material.SetFloat("_ZWrite", 1f);
    material.SetFloat("_NormalStrength", 0f);
    material.SetFloat("_SpecularStrength", 0f);
    material.SetFloat("_Smoothness", 0f);
    material.SetFloat("_EnableCutout", 0f);
    material.SetFloat("_Fade", 1f);
    // The atlas doubles as the emission texture at low power, so the surface colours glow slightly
    // on their own.
    material.SetTexture("_EmTex", texture);
    material.SetColor("_EmColor", Color.white);
    material.SetFloat("_EmPower", .15f);

    heavenscale = SmolderRig.Load(Path.Combine(AssetRoot, "heavenscale.smr"));
    // Heavenscale reuses the base skeleton on the same renderer. Its bone count, names and parent
    // indices must therefore match slot by slot, and any difference throws.
    if (heavenscale.Bind.Length != rig.Bind.Length) {
        throw new InvalidDataException("Incompatible Heavenscale skeleton.");
    }
    for (int i = 0; i < rig.Bind.Length; i++) {
        if (rig.BoneNames[i] != heavenscale.BoneNames[i] ||
                rig.Parents[i] != heavenscale.Parents[i]) {
            throw new InvalidDataException("Incompatible Heavenscale bone order.");
        }
    }
    Texture2D heavenscaleTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
    heavenscaleTexture.name = "SmolderHeavenscaleAtlas";
    heavenscaleTexture.wrapMode = TextureWrapMode.Clamp;
    heavenscaleTexture.filterMode = FilterMode.Bilinear;
    if (!ImageConversion.LoadImage(heavenscaleTexture,
            File.ReadAllBytes(Path.Combine(AssetRoot, "heavenscale.png")), false)) {
        throw new InvalidDataException("Invalid Heavenscale texture.");
    }
    // Copying the base material keeps every shader setting, and only the two texture slots change.
    heavenscaleMaterial = new Material(material);
    heavenscaleMaterial.name = "Smolder_Heavenscale_Opaque";
    heavenscaleMaterial.SetTexture("_MainTex", heavenscaleTexture);
    heavenscaleMaterial.SetTexture("_EmTex", heavenscaleTexture);
    heavenscaleIcon = CreateHeavenscaleIcon();
    SmolderPlugin.Log.LogInfo("Opaque Smolder material: shader=" + standard.name +
        ", atlas=" + texture.width + "x" + texture.height);
    }

    private static void InstallSkin(CharacterModel model, GameObject visual,
        SkinnedMeshRenderer renderer)
    {
    // Both skins target the one animated renderer and the visual root. They differ only in mesh,
    // material, name token and icon.
    SkinDef original = CreateSkin(model, visual, renderer, rig.Mesh, material,
            "skinSmolderOriginal", "SOLVAVAN_SMOLDER_NAME", SmolderIcons.Passive);
    SkinDef heaven = CreateSkin(model, visual, renderer, heavenscale.Mesh,
            heavenscaleMaterial, "skinSmolderHeavenscale",
            "SOLVAVAN_SMOLDER_SKIN_HEAVENSCALE", heavenscaleIcon);
    ModelSkinController controller = model.GetComponent<ModelSkinController>();
    // An existing controller is reused, but its skin list is replaced with exactly these two
    // skins, with the original first.
    if (controller == null) controller = model.gameObject.AddComponent<ModelSkinController>();
    controller.skins = new SkinDef[] { original, heaven };
    }

    private static SkinDef CreateSkin(CharacterModel model, GameObject visual,
        SkinnedMeshRenderer renderer, Mesh mesh, Material skinMaterial,
        string name, string token, Sprite icon)
    {
    SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
    parameters.name = name + "Params";
    parameters.rendererInfos = new CharacterModel.RendererInfo[] {new CharacterModel.RendererInfo {
        renderer = renderer,
        defaultMaterial = skinMaterial,
        defaultShadowCastingMode = ShadowCastingMode.On,
        ignoreOverlays = false
    }};
    parameters.meshReplacements = new SkinDefParams.MeshReplacement[] {new SkinDefParams.MeshReplacement {
        renderer = renderer,
        mesh = mesh
    }};
    parameters.gameObjectActivations = new SkinDefParams.GameObjectActivation[] {new SkinDefParams.GameObjectActivation {
        gameObject = visual,
        shouldActivate = true
    }};
    SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
    skin.name = name;
    skin.nameToken = token;
    skin.icon = icon;
    skin.rootObject = model.gameObject;
    // There are no base skins, so each skin's own params alone define what it changes.
    skin.baseSkins = Array.Empty<SkinDef>();
    skin.skinDefParams = parameters;
    return skin;
    }

    private static Sprite CreateHeavenscaleIcon()
    {
    Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
    texture.name = "HeavenscaleSkinSwatch";
    Color[] colors = {
        new Color(0.90f, 0.70f, 0.25f),
        new Color(0.20f, 0.65f, 0.58f),
        new Color(0.92f, 0.86f, 0.68f),
        new Color(0.65f, 0.08f, 0.19f)
    };
    // The 32x32 swatch has a white one-pixel frame and four triangles split by both diagonals. For
    // pixel (20, 5), x > y picks index 0 and x + y = 25 is not over 31, so it gets colour 0. Pixel
    // (20, 15) has x + y = 35 and gets index 1, and pixel (5, 20) gets index 2.
    for (int y = 0; y < 32; y++) {
        for (int x = 0; x < 32; x++) {
            bool border = x == 0 || y == 0 || x == 31 || y == 31;
            texture.SetPixel(x, y, border ? Color.white :
                colors[(x > y ? 0 : 2) + (x + y > 31 ? 1 : 0)]);
        }
    }
    // Apply uploads the SetPixel changes to the GPU before the sprite uses the texture.
    texture.Apply();
    return Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
    }
}

}
