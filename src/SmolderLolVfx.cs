/*
 * Reads a JSON library of particle effects and flat mesh arrays from the plugin's Vfx asset folder
 * and turns them into Unity effect prefabs and projectile ghost prefabs. Load must run first: it
 * fills the shared dictionaries of definitions, meshes and registered effects that Ghost, Play and
 * Attach read, and Material later adds to its own cache. Build filters each effect's emitters and
 * passes them through per-effect rewrite helpers, which return a JSON deep copy or null to drop
 * the emitter. CreateEmitter turns each prepared emitter into a ParticleSystem, TrailRenderer or
 * mesh renderer child, converting source units through Unit with X mirrored. The R wave ghost is
 * assembled from generated ribbon meshes.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using KinematicCharacterController;

namespace Solvavan.Smolder
{
    /// <summary>
    /// Builds projectile ghosts and effect prefabs from imported particle data.
    /// </summary>
    internal static class SmolderLolVfx
    {
        /// <summary>
        /// Converts source units to Unity units: 100 source units become 0.8. Positions,
        /// velocities, forces, box shapes, trail widths and imported mesh vertices are all
        /// multiplied by it.
        /// </summary>
        private const float Unit = 0.008f;
        /// <summary>
        /// Set by Load; every material in the cache is created from this shader.
        /// </summary>
        private static Shader shader;
        /// <summary>
        /// Inactive holder kept across scene loads. Build parents its working roots here so they
        /// stay inactive until they are cloned into prefabs.
        /// </summary>
        private static Transform templateRoot;
        /// <summary>
        /// Folder that holds the JSON and the textures; Material reads texture files relative to
        /// it, so Load must set it first.
        /// </summary>
        private static string assetRoot;
        /// <summary>
        /// Effect definitions keyed by name. Build and the helpers look up other effects here
        /// (Q_Mis_Lvl3, Q_AoE_Lvl2, R_mis, W_mis), and a duplicate effect name makes Load throw on
        /// Add.
        /// </summary>
        private static readonly Dictionary<string, LolVfxEffect> definitions = new Dictionary<string, LolVfxEffect>();
        /// <summary>
        /// Holds imported meshes by id plus generated ones (SneezeRound_ and UltimateSurface_
        /// keys), so each generated mesh is built only once.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Materials keyed by texture and blend settings, so emitters with the same setup share one
        /// material and each texture file is loaded once per key.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Registered non-ghost prefabs keyed by full effect name; Play and Attach add the
        /// "Smolder_Base_" prefix before looking up.
        /// </summary>
        private static readonly Dictionary<string, GameObject> effects = new Dictionary<string, GameObject>();

        /// <summary>
        /// Runs once before any other member; a second call would throw when adding duplicate keys
        /// to the dictionaries.
        /// </summary>
        internal static void Load()
        {
            // The asset folder is resolved relative to the plugin assembly's location, not the
            // working directory.
            assetRoot = Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location), "Assets", "Smolder", "Vfx");
            var json = File.ReadAllText(Path.Combine(assetRoot, "smolder_vfx.json"));
            var library = JsonUtility.FromJson<LolVfxLibrary>(json);
            shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader").WaitForCompletion();
            // Build iterates library.effects and the mesh loop needs library.meshes, so a missing
            // array or shader stops the import here.
            if (shader == null || library.effects == null || library.meshes == null) { throw new InvalidDataException("Incomplete LoL VFX import."); }
            var holder = new GameObject("Smolder_LoL_Vfx_Templates");
            // Deactivating the holder keeps every child particle system, whose playOnAwake is set,
            // from starting while it sits in the template.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            templateRoot = holder.transform;
            foreach (var lolMesh in library.meshes)
            {
                // Vertices are stored as three floats each and are not shared: every run of three
                // consecutive vertices is one triangle, so the vertex count is also the index
                // count.
                var vertexCount = lolMesh.vertices.Length / 3;
                var vertices = new Vector3[vertexCount];
                var uv = new Vector2[vertexCount];
                var indices = new int[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // Mirror X and reverse each triangle on import.
                    vertices[i] = new Vector3(-lolMesh.vertices[i * 3], lolMesh.vertices[i * 3 + 1], lolMesh.vertices[i * 3 + 2]) * Unit;
                    // V is flipped, so a stored 0.2 becomes 0.8.
                    uv[i] = new Vector2(lolMesh.uv[i * 2], 1f - lolMesh.uv[i * 2 + 1]);
                    // Swaps the second and third index of every triangle, so 0,1,2 becomes 0,2,1
                    // and 3,4,5 becomes 3,5,4. Mirroring X reverses the winding, and the swap puts
                    // it back.
                    indices[i] = i % 3 == 1 ? i + 1 : i % 3 == 2 ? i - 1 : i;
                }
                var mesh = new Mesh { name = "RiotVfx_" + lolMesh.id, vertices = vertices, uv = uv, triangles = indices };
                // Normals are recalculated from the swapped winding, so they point out of the
                // mirrored surface.
                mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(lolMesh.id, mesh);
            }
            var emitterCount = 0;
            // All definitions are registered before any Build call, because building one effect
            // can read another, such as Q_Lvl3_Bounce_Tar pulling from Q_AoE_Lvl2.
            foreach (var effect in library.effects) { definitions.Add(effect.name, effect); }
            foreach (var effect in library.effects)
            {
                // Every effect, projectile ones included, gets a non-ghost prefab here; ghosts are
                // built separately on each Ghost call.
                var prefab = Build(effect, false);
                // emitterCount adds up raw emitters, including ones that Build skips or drops.
                effects.Add(effect.name, prefab); ContentAddition.AddEffect(prefab); emitterCount += effect.emitters.Length;
            }
            // W's ground touch is a short upward burst of its sparks.
            var sneeze = SneezeEmitter(Array.Find(definitions["Smolder_Base_W_mis"].emitters, e => e.name == "Sparks"));
            // With no delay and a rate of 70 per second over 0.06 seconds, the burst emits about
            // four sparks.
            sneeze.rate = 70f; sneeze.duration = .06f; sneeze.lifetime = .25f; sneeze.scale = Vector3.one * 8f;
            // A box 20 by 0 by 20 source units becomes 0.16 by 0 by 0.16 in Unity, and its squared
            // magnitude is well over the 0.01 threshold that enables the shape.
            sneeze.shape = new Vector3(20f, 0f, 20f);
            // 85 source units per second becomes 0.68 units per second upward after VelocityCurve
            // applies Unit.
            for (int i = 0; i < sneeze.velocities.Length; i++) { sneeze.velocities[i] = new Vector3(0f, 85f, 0f); }
            // This synthetic effect is never added to definitions, so only Play (as
            // "W_GroundTouch") can reach it.
            var sneezeBurst = Build(new LolVfxEffect { name = "Smolder_Base_W_GroundTouch", emitters = new[] { sneeze } }, false);
            effects.Add("Smolder_Base_W_GroundTouch", sneezeBurst);
            ContentAddition.AddEffect(sneezeBurst);
            SmolderPlugin.Log.LogInfo("LoL VFX imported: " + library.effects.Length + " effects, " + emitterCount + " emitters, " + meshes.Count + " meshes.");
        }

        /// <summary>
        /// Primary maps variant 0 to Lvl1, 1 to Lvl2 and so on. Any kind not listed falls through
        /// to the R missile. A new ghost prefab is built on every call and is not cached.
        /// </summary>
        internal static GameObject Ghost(SmolderProjectileKind kind, int variant)
        {
            var name = kind == SmolderProjectileKind.FlightBolt ? "Smolder_Base_E_mis"
                : kind == SmolderProjectileKind.Sneeze ? "Smolder_Base_W_mis"
                : kind == SmolderProjectileKind.Fragment ? "Smolder_Base_Q_Mis_Lvl3_Bounce"
                : kind == SmolderProjectileKind.Primary ? "Smolder_Base_Q_Mis_Lvl" + (variant + 1)
                : "Smolder_Base_R_mis";
            var ghost = Build(definitions[name], true);
            // The sneeze ghost starts at the size SmolderBalance gives for 0 and also gets
            // SmolderSneezeVisual.
            if (kind == SmolderProjectileKind.Sneeze) { ghost.transform.localScale = Vector3.one * SmolderBalance.SneezeVisualScale(0f); }
            if (kind == SmolderProjectileKind.Sneeze) { ghost.AddComponent<SmolderSneezeVisual>(); }
            // The flight bolt ghost is shrunk to 65%.
            if (kind == SmolderProjectileKind.FlightBolt) { ghost.transform.localScale = Vector3.one * .65f; }
            return ghost;
        }

        /// <summary>
        /// Walks the effect's emitters, skips or rewrites each, creates a child per surviving
        /// emitter and tracks the latest end time. It then adds either ghost components or effect,
        /// lifetime and audio components, and clones the working root into a prefab before
        /// destroying it.
        /// </summary>
        private static GameObject Build(LolVfxEffect effect, bool ghost)
        {
            var root = new GameObject(effect.name + (ghost ? "_Ghost" : "_Effect"));
            root.transform.SetParent(templateRoot, false);
            // Only used for the DestroyOnTimer of non-ghost prefabs; .1 is the floor when no
            // emitter survives.
            var duration = .1f;
            foreach (var emitter in effect.emitters)
            {
                // Ghosts skip ground, cast, spawn, death and indicator emitters;
                // the R ghost is built separately.
                if (ghost && effect.name == "Smolder_Base_R_mis") { continue; }
                // Cas_Flash2 is dropped from E_Cas in both ghost and effect builds.
                if (effect.name == "Smolder_Base_E_Cas" && emitter.name == "Cas_Flash2") { continue; }
                // Ground emitters are kept only for the R missile and the Q level 3 bounce ghost.
                if (ghost && emitter.ground && !effect.name.EndsWith("R_mis") && !effect.name.EndsWith("Q_Mis_Lvl3_Bounce")) { continue; }
                if (ghost && (emitter.name.StartsWith("Cas_") || emitter.name.StartsWith("Spawn_")
                    || emitter.name.StartsWith("Death") || emitter.name.Contains("_Death") || emitter.name.StartsWith("Indicator_")
                    || emitter.name == "Projected1" || emitter.name == "Bubble_Stencil" || emitter.name == "Bubble_Mid")) { continue; }
                // For the W ghost, SneezeEmitter returns null for any emitter outside its seven
                // names, so only those survive.
                var prepared = ghost && effect.name == "Smolder_Base_W_mis" ? SneezeEmitter(emitter) : emitter;
                if (ghost)
                {
                    // Q level 1 ghost emitters stay as imported; levels 2, 3 and the bounce are
                    // rewritten, and the bounce is passed the fragment flag.
                    if (effect.name == "Smolder_Base_Q_Mis_Lvl2" || effect.name == "Smolder_Base_Q_Mis_Lvl3" || effect.name == "Smolder_Base_Q_Mis_Lvl3_Bounce")
                    {
                        prepared = PrimaryEmitter(emitter, effect.name.EndsWith("_Bounce"));
                    }
                }
                if (!ghost)
                {
                    if (effect.name == "Smolder_Base_Q_AoE_Lvl2" || effect.name == "Smolder_Base_Q_Burn")
                    {
                        prepared = PrimaryImpactEmitter(emitter, effect.name.EndsWith("_Burn"));
                    }
                }
                // For the ally tell, both ghost and effect builds keep only GroundLines1.
                if (effect.name == "Smolder_Base_R_Tell_Ally") { prepared = UltimateTell(emitter); }
                // A null from any rewrite helper means the emitter is dropped.
                if (prepared == null) { continue; }
                CreateEmitter(root.transform, prepared, ghost);
                // End time is taken from the unrewritten emitter. For example, delay .2, duration
                // 1 and lifetime 2 give 3.2. Single emitters skip duration, duration is capped at
                // 5 and lifetime at 10.
                duration = Mathf.Max(duration, emitter.delay + (emitter.single ? 0f : Mathf.Min(5f, emitter.duration)) + Mathf.Min(10f, emitter.lifetime));
            }
            if (ghost && effect.name == "Smolder_Base_R_mis") { BuildUltimateWave(root.transform); }
            // The bounce ghost adds Lvl3's CoreMesh layers on top of its own, scaled to 80% in X
            // and Z and 65% in Y.
            if (ghost && effect.name == "Smolder_Base_Q_Mis_Lvl3_Bounce")
            {
                foreach (var emitter in definitions["Smolder_Base_Q_Mis_Lvl3"].emitters)
                {
                    if (!emitter.name.StartsWith("CoreMesh")) { continue; }
                    var bounce = PrimaryEmitter(emitter, false);
                    bounce.scale = Vector3.Scale(bounce.scale, new Vector3(.8f,.65f,.8f));
                    CreateEmitter(root.transform, bounce, true);
                }
            }
            if (!ghost && effect.name == "Smolder_Base_R_tar") { BuildUltimateImpact(root.transform); }
            // Both targets get the centred burst from Q_AoE_Lvl2's emitters; the bounce target
            // gets the smaller fragment version.
            if (!ghost && (effect.name == "Smolder_Base_Q_AoE_Lvl2" || effect.name == "Smolder_Base_Q_Lvl3_Bounce_Tar"))
            {
                BuildPrimaryBurst(root.transform, effect.name.EndsWith("_Bounce_Tar"));
            }
            if (ghost)
            {
                root.AddComponent<VFXAttributes>().DoNotPool = true;
                var controller = root.AddComponent<ProjectileGhostController>();
                // The ghost keeps its own scale instead of the projectile's, and the destroyed
                // event is given an empty instance.
                controller.inheritScaleFromProjectile = false; controller.ParentProjectileDestroyedEvent = new UnityEngine.Events.UnityEvent();
                root.AddComponent<SmolderLolGhost>();
                var fragment = effect.name.EndsWith("_Bounce");
                // The fragment check runs first. Any ghost name that matches no other test, such
                // as Q_Mis_Lvl1 to Lvl3, gets Q_launch. The last argument is .18 for fragments and
                // .6 otherwise.
                SmolderAudio.Add(root, fragment ? "Q_fragment" : effect.name.Contains("W_mis") ? "W_launch" : effect.name.Contains("E_mis") ? "E_launch" : effect.name.Contains("R_mis") ? "R_wave" : "Q_launch", fragment ? .18f : .6f);
            }
            else
            {
                // applyScale lets EffectData.scale resize the effect. The burn also moves to and
                // parents under the referenced transform, which is the HurtBox that Play is given.
                var component = root.AddComponent<EffectComponent>(); component.applyScale = true;
                if (effect.name.EndsWith("_Burn")) { component.positionAtReferencedTransform = true; component.parentToReferencedTransform = true; }
                root.AddComponent<VFXAttributes>().DoNotPool = true;
                // Lifetime is end time plus .2, clamped to .5 through 12: 3.2 gives 3.4, and the
                // .1 floor gives .3, which is raised to .5.
                root.AddComponent<DestroyOnTimer>().duration = Mathf.Clamp(duration + .2f, .5f, 12f);
                // Picked by name suffix; effects matching no suffix get no sound.
                var cue = effect.name.EndsWith("Q_tar") ? "Q_hit" : effect.name.EndsWith("Q_Lvl3_Bounce_Tar") ? "Q_fragment_hit" : effect.name.EndsWith("W_AoE") ? "W_hit" : effect.name.EndsWith("E_tar") ? "E_hit" : effect.name.EndsWith("R_tar") ? "R_hit" : effect.name.EndsWith("R_Heal") ? "R_heal" : null;
                if (cue != null) { SmolderAudio.Add(root, cue, cue == "Q_fragment_hit" ? .25f : .75f); }
            }
            // The clone is made without network registration, and the working root is then
            // destroyed so only the prefab remains.
            var prefab = PrefabAPI.InstantiateClone(root, root.name + "Prefab", false);
            UnityEngine.Object.DestroyImmediate(root);
            return prefab;
        }

        /// <summary>
        /// Brightness or opacity of zero or less counts as 1, so those values share a cache key
        /// with an explicit 1.
        /// </summary>
        private static Material Material(LolVfxEmitter data)
        {
            var baseBrightness = data.brightness > 0f ? data.brightness : 1f;
            var baseOpacity = data.opacity > 0f ? data.opacity : 1f;
            var key = data.texture + "/" + data.additive + "/" + data.passIndex + "/" + baseBrightness + "/" + baseOpacity + "/" + data.preserveVertexAlpha;
            if (materials.TryGetValue(key, out var existing)) { return existing; }
            // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the file's
            // dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Riot_" + data.texture, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // A missing file throws from File.ReadAllBytes; a file that cannot be decoded throws
            // here with the texture name. Passing false leaves the texture readable, which
            // VisibleFrames needs.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(assetRoot, data.texture)), false)) { throw new InvalidDataException("Unreadable VFX texture: " + data.texture); }
            // The queue offset is passIndex divided by 20 with integer division and clamped to -20
            // through 30: passIndex 100 gives 3005, 1000 gives 3030 after clamping, and -19
            // through 19 give 3000.
            var material = new Material(shader) { name = "SmolderLoL_" + key, renderQueue = 3000 + Mathf.Clamp(data.passIndex / 20, -20, 30) };
            material.SetTexture("_MainTex", texture);
            material.SetColor("_TintColor", Color.white);
            // Remap is turned off so texture colours are used directly, modulated by vertex
            // colour.
            material.SetFloat("_DisableRemapOn", 1f); material.EnableKeyword("DISABLEREMAP");
            material.SetFloat("_VertexColorOn", 1f); material.EnableKeyword("VERTEXCOLOR");
            material.SetFloat("_VertexAlphaOn", data.preserveVertexAlpha ? 0f : 1f);
            if (data.preserveVertexAlpha) { material.DisableKeyword("VERTEXALPHA"); } else { material.EnableKeyword("VERTEXALPHA"); }
            material.SetFloat("_CloudsOn", 0f); material.DisableKeyword("USE_CLOUDS"); material.SetFloat("_DistortionStrength", 0f);
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Additive emitters blend SrcAlpha plus One; all others use standard alpha blending.
            material.SetFloat("_DstBlend", data.additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Culling is off, so mirrored or flipped meshes stay visible from both sides.
            material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off); material.SetFloat("_InvFade", 1f);
            material.SetFloat("_Boost", baseBrightness); material.SetFloat("_AlphaBoost", baseOpacity); material.SetFloat("_AlphaBias", 0f); material.SetFloat("_ExternalAlpha", 1f); material.SetFloat("_Fade", 1f);
            materials.Add(key, material); return material;
        }

        /// <summary>
        /// Mirrors X and scales, so (100, 50, 0) becomes (-0.8, 0.4, 0).
        /// </summary>
        private static Vector3 Position(Vector3 p) { return new Vector3(-p.x, p.y, p.z) * Unit; }

        /// <summary>
        /// Keeps seven named emitters and returns null for the rest. Each kept emitter is
        /// deep-copied through a JSON round trip so the shared definition is untouched, stripped of
        /// delay, placement and motion, then tuned by name.
        /// </summary>
        private static LolVfxEmitter SneezeEmitter(LolVfxEmitter source)
        {
            switch (source.name)
            {
                case "Bubble_Interior1":
                case "Bubble_Interior":
                case "Bubble_SpawnNoisePan":
                case "Glow_CameraFacing":
                case "Fire_Alpha_Travel":
                case "Trail_OilNoise":
                case "Sparks":
                    var emitter = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(source));
                    emitter.delay = 0f;
                    emitter.rotation = emitter.position = emitter.offset = emitter.velocity = emitter.acceleration = Vector3.zero;
                    emitter.velocities = new Vector3[source.velocities.Length];
                    emitter.shape = Vector3.zero;
                    emitter.preserveVertexAlpha = true;
                    if (emitter.name.StartsWith("Bubble_"))
                    {
                        // The rounded copy is cached under a prefixed id, so each source mesh is
                        // rounded only once however many ghosts are built.
                        var meshId = "SmolderSneezeRound_" + source.mesh;
                        if (!meshes.ContainsKey(meshId))
                        {
                            var roundMesh = UnityEngine.Object.Instantiate(meshes[source.mesh]);
                            var bounds = roundMesh.bounds; var center = bounds.center;
                            var vertices = roundMesh.vertices;
                            for (int i = 0; i < vertices.Length; i++)
                            {
                                // Project each vertex onto a sphere of radius .5 around the centre.
                                vertices[i] = (vertices[i] - center).normalized * .5f;
                            }
                            roundMesh.name = meshId;
                            roundMesh.vertices = vertices;
                            roundMesh.RecalculateNormals(); roundMesh.RecalculateBounds(); meshes.Add(meshId, roundMesh);
                        }
                        emitter.mesh = meshId;
                        // Mesh particles use scale directly, so a radius-.5 sphere scaled by 2 is
                        // 2 units across. SpawnNoisePan at 2.06 is slightly larger than the other
                        // two.
                        emitter.scale = Vector3.one * (emitter.name == "Bubble_SpawnNoisePan" ? 2.06f : 2f);
                        // As a single particle in a looping ghost, CreateEmitter raises this .6
                        // lifetime to at least 5 seconds.
                        emitter.local = true; emitter.single = true; emitter.lifetime = .6f; for (int i = 0; i < emitter.sizes.Length; i++) { emitter.sizes[i] = Vector3.one; }
                        emitter.color = new Color(1f, .85f, .55f, emitter.name == "Bubble_Interior1" ? .95f : emitter.name == "Bubble_SpawnNoisePan" ? .55f : .6f);
                        // Only Bubble_Interior is additive, at brightness 2.8; the other bubbles
                        // are alpha-blended at 1.5.
                        emitter.additive = emitter.name == "Bubble_Interior"; emitter.brightness = emitter.additive ? 2.8f : 1.5f;
                        emitter.opacity = 1.4f;
                        for (int i = 0; i < emitter.colors.Length; i++) { emitter.colors[i] = Color.white; }
                    }
                    else if (emitter.name == "Glow_CameraFacing")
                    {
                        // As a billboard, 175 source units times the .016 size factor gives 2.8
                        // units.
                        emitter.scale = Vector3.one * 175f;
                        emitter.color = new Color(1f, .38f, .06f, .22f);
                        for (int i = 0; i < emitter.sizes.Length; i++) { emitter.sizes[i] = Vector3.one; }
                        for (int i = 0; i < emitter.colors.Length; i++) { emitter.colors[i] = Color.white; }
                    }
                    else if (emitter.name == "Fire_Alpha_Travel")
                    {
                        // An offset of -45 on Z puts the emitter 0.36 units behind the centre. Its
                        // velocity of -500 becomes -4 units per second on local Z. In the W ghost,
                        // CreateEmitter replaces this box shape with a sphere shell.
                        emitter.local = true; emitter.lifetime = .22f; emitter.rate = 55f; emitter.brightness = 1.6f; emitter.offset = new Vector3(0f, 0f, -45f);
                        emitter.shape = new Vector3(55f, 55f, 15f); emitter.scale = new Vector3(95f, 95f, 1f);
                        for (int i = 0; i < emitter.velocities.Length; i++) { emitter.velocities[i] = new Vector3(0f, 0f, -500f); }
                        // Sizes run linearly from .8 to .15 across the keys; with three keys they
                        // are .8, .475 and .15.
                        for (int i = 0; i < emitter.sizes.Length; i++) { var scale = Mathf.Lerp(.8f, .15f, i / (float)(emitter.sizes.Length - 1)); emitter.sizes[i] = new Vector3(scale, scale, 1f); }
                    }
                    else if (emitter.name == "Trail_OilNoise")
                    {
                        // The trail keeps .12 seconds, which is above CreateEmitter's .08 floor,
                        // and is 65 times Unit times 2, or 1.04 units, wide.
                        emitter.lifetime = .12f; emitter.scale = Vector3.one * 65f; emitter.color.a = .3f;
                    }
                    else if (emitter.name == "Sparks")
                    {
                        // World space leaves sparks behind as the ghost moves. The 70-unit box
                        // becomes .56 units, and size 12 becomes .192 units.
                        emitter.local = false; emitter.rate = 20f; emitter.lifetime = .3f; emitter.scale = Vector3.one * 12f;
                        emitter.shape = Vector3.one * 70f; emitter.color = new Color(1f, .55f, .12f, .8f);
                        // Each spark shrinks from full size to nothing over its life.
                        for (int i = 0; i < emitter.sizes.Length; i++) { emitter.sizes[i] = Vector3.one * Mathf.Lerp(1f, 0f, i / (float)(emitter.sizes.Length - 1)); }
                    }
                    return emitter;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Places keys evenly from 0 to 1 using the absolute value of one axis, so three values
        /// land at times 0, .5 and 1, and negative sizes become positive.
        /// </summary>
        private static AnimationCurve Curve(Vector3[] values, int axis)
        {
            var keys = new Keyframe[values.Length];
            for (int i = 0; i < values.Length; i++) { keys[i] = new Keyframe(i / (float)(values.Length - 1), Mathf.Abs(values[i][axis])); }
            return new AnimationCurve(keys);
        }

        /// <summary>
        /// Colour and alpha keys share the same evenly spaced times, with alpha taken from each
        /// colour's own alpha.
        /// </summary>
        private static Gradient Gradient(Color[] colors)
        {
            var colorKeys = new GradientColorKey[colors.Length]; var alphaKeys = new GradientAlphaKey[colors.Length];
            for (int i = 0; i < colors.Length; i++) { var t = i / (float)(colors.Length - 1); colorKeys[i] = new GradientColorKey(colors[i], t); alphaKeys[i] = new GradientAlphaKey(colors[i].a, t); }
            var gradient = new Gradient(); gradient.SetKeys(colorKeys, alphaKeys); return gradient;
        }

        /// <summary>
        /// Turns per-key velocities into Unity units per second with X mirrored: (100, 0, 0)
        /// becomes -0.8 on X.
        /// </summary>
        private static AnimationCurve VelocityCurve(Vector3[] values, int axis)
        {
            var keys = new Keyframe[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // X is mirrored to match the imported meshes.
                keys[i] = new Keyframe(i / (float)(values.Length - 1), values[i][axis] * Unit * (axis == 0 ? -1f : 1f));
            }
            return new AnimationCurve(keys);
        }

        /// <summary>
        /// loop is true only for ghost children. Generated R surfaces get a mesh renderer, trail
        /// primitives a TrailRenderer, and everything else a ParticleSystem.
        /// </summary>
        private static void CreateEmitter(Transform root, LolVfxEmitter data, bool loop)
        {
            var child = new GameObject(data.name); child.transform.SetParent(root, false);
            var childPosition = data.position + data.offset;
            // Mis_Head children of the E ghost have their height zeroed.
            if (loop && root.name.StartsWith("Smolder_Base_E_mis") && data.name.StartsWith("Mis_Head")) { childPosition.y = 0f; }
            child.transform.localPosition = Position(childPosition); child.transform.localRotation = Quaternion.identity;
            // The material is fetched before branching, so every branch uses the shared cache.
            var material = Material(data);
            // Generated R wave surfaces use a plain mesh renderer instead of particles.
            if (loop && data.mesh != null && data.mesh.StartsWith("UltimateSurface_"))
            {
                CreateUltimateSurfaceRenderer(child, data, material); return;
            }
            if (data.primitive.Contains("Trail"))
            {
                var trail = child.AddComponent<TrailRenderer>(); trail.sharedMaterial = material;
                // Atlases with several tiles are flipped through over the trail's life.
                if (data.gridX * data.gridY > 1)
                {
                    var animation = child.AddComponent<SmolderTrailFlipbook>();
                    animation.Columns = data.gridX; animation.Rows = data.gridY;
                    animation.Period = Mathf.Clamp(data.lifetime, .1f, 2f);
                }
                // A trail's time is its lifetime clamped to .08 through 2 seconds. Its width is
                // scale X times Unit times 2, so 55 gives .88 units.
                trail.time = Mathf.Clamp(data.lifetime, .08f, 2f); trail.minVertexDistance = .04f;
                trail.widthMultiplier = Mathf.Abs(data.scale.x) * Unit * 2f; trail.widthCurve = Curve(data.sizes, 0);
                var trailColors = new Color[data.colors.Length];
                // Each key colour is multiplied by the emitter's base colour.
                for (int i = 0; i < trailColors.Length; i++) { trailColors[i] = data.colors[i] * data.color; }
                trail.colorGradient = Gradient(trailColors);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows = false;
                return;
            }
            var system = child.AddComponent<ParticleSystem>();
            // Stopping and clearing first lets main.duration be set, which Unity refuses while a
            // system is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // Only ghost children loop, and single-particle ones never do; duration is clamped to
            // .05 through 5 seconds.
            main.playOnAwake = true; main.loop = loop && !data.single; main.duration = Mathf.Clamp(data.duration, .05f, 5f);
            // Looping children start at once; one-shot effects keep their delay up to three seconds.
            main.startDelay = loop ? 0f : Mathf.Clamp(data.delay, 0f, 3f);
            // Negative lifetimes become ten seconds; looping single particles live at least five.
            main.startLifetime = data.lifetime < 0f ? 10f : loop && data.single ? Mathf.Max(5f, data.lifetime) : Mathf.Clamp(data.lifetime, .05f, 30f); main.startSpeed = 0f;
            main.startColor = data.color; main.startRotation3D = true;
            // Mirroring X keeps rotation about X but reverses rotation about Y and Z, so those two
            // are negated.
            main.startRotationX = data.rotation.x * Mathf.Deg2Rad;
            main.startRotationY = -data.rotation.y * Mathf.Deg2Rad;
            main.startRotationZ = -data.rotation.z * Mathf.Deg2Rad;
            // Single particles always simulate locally, so they stay with the emitter.
            main.simulationSpace = data.local || data.single ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy; main.maxParticles = 512; main.startSize3D = true;
            // Mesh particles take scale as is because their meshes are already in Unity units.
            // Billboards use .016, so 100 source units become 1.6.
            var surface = !string.IsNullOrEmpty(data.mesh); var sizeFactor = surface ? 1f : .016f;
            // Flat billboards with a wide X and no real Y get a square size.
            var visualScale = data.scale; if (!surface && Mathf.Abs(visualScale.y) <= 1f && Mathf.Abs(visualScale.x) > 5f) { visualScale.y = visualScale.x; }
            main.startSizeX = Mathf.Max(.001f, Mathf.Abs(visualScale.x) * sizeFactor);
            main.startSizeY = Mathf.Max(.001f, Mathf.Abs(visualScale.y) * sizeFactor);
            main.startSizeZ = Mathf.Max(.001f, Mathf.Abs(visualScale.z) * sizeFactor);
            // Rate is clamped to 0 through 600; single emitters emit no stream, only one particle
            // at time 0.
            var emission = system.emission; emission.enabled = true; emission.rateOverTime = data.single ? 0f : Mathf.Clamp(data.rate, 0f, 600f);
            if (data.single) { emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) }); }
            // Below a squared extent of .01 the shape module is off and particles start at the
            // emitter point.
            var shape = system.shape; shape.enabled = data.shape.sqrMagnitude > .01f;
            if (shape.enabled) { shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(Mathf.Abs(data.shape.x), Mathf.Abs(data.shape.y), Mathf.Abs(data.shape.z)) * Unit; }
            if (loop && root.name == "Smolder_Base_W_mis_Ghost" && data.name == "Fire_Alpha_Travel")
            {
                // W's travelling fire is emitted from a thin sphere shell.
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
                // With radiusThickness .15, particles spawn only in the outer 15% of a .65 radius.
                shape.scale = Vector3.one; shape.radius = .65f; shape.radiusThickness = .15f;
            }
            // Velocity curves are in local space with a multiplier of 1, so the curve values are
            // the speeds.
            var velocity = system.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(1f, VelocityCurve(data.velocities, 0));
            velocity.y = new ParticleSystem.MinMaxCurve(1f, VelocityCurve(data.velocities, 1));
            velocity.z = new ParticleSystem.MinMaxCurve(1f, VelocityCurve(data.velocities, 2));
            var force = system.forceOverLifetime;
            // X is mirrored like the imported meshes.
            if (data.acceleration.sqrMagnitude > .01f) { force.enabled = true; force.x = -data.acceleration.x * Unit; force.y = data.acceleration.y * Unit; force.z = data.acceleration.z * Unit; }
            var colorModule = system.colorOverLifetime; colorModule.enabled = true; colorModule.color = Gradient(data.colors);
            var size = system.sizeOverLifetime; size.enabled = true; size.separateAxes = true;
            size.x = new ParticleSystem.MinMaxCurve(1f, Curve(data.sizes, 0));
            size.y = new ParticleSystem.MinMaxCurve(1f, Curve(data.sizes, 1));
            size.z = new ParticleSystem.MinMaxCurve(1f, Curve(data.sizes, 2));
            // Continuous looping layers are animated by a flipbook component instead of the sheet module.
            var continuousSheet = loop && data.single && (root.name == "Smolder_Base_W_mis_Ghost" || data.continuousFrames);
            // The sheet module plays the whole grid once over each particle's life unless the
            // flipbook component takes over.
            if (data.gridX * data.gridY > 1 && !continuousSheet)
            {
                var sheet = system.textureSheetAnimation;
                sheet.enabled = true; sheet.numTilesX = data.gridX; sheet.numTilesY = data.gridY;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                if (loop && data.single)
                {
                    sheet.timeMode = ParticleSystemAnimationTimeMode.FPS;
                    // A looping single plays at tiles divided by lifetime clamped to .2 through
                    // .6: a 4 by 4 grid with lifetime .3 gives about 53 frames per second.
                    sheet.fps = data.gridX * data.gridY / Mathf.Clamp(data.lifetime, .2f, .6f);
                }
                // Each particle starts on a random frame when randomFrame is set.
                if (data.randomFrame) { sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f); }
            }
            var renderer = system.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (continuousSheet && data.gridX * data.gridY > 1)
            {
                var flipbook = child.AddComponent<SmolderTrailFlipbook>();
                flipbook.Columns = data.gridX; flipbook.Rows = data.gridY;
                // Most atlases are only partly filled. Use their drawn frames,
                // not the full grid, as the timeline.
                flipbook.Frames = VisibleFrames((Texture2D)material.mainTexture, data.gridX, data.gridY);
                // Falls back to .32 seconds when no period is given.
                flipbook.Period = data.animationPeriod > 0f ? data.animationPeriod : .32f;
            }
            // Higher passIndex sorts nearer: passIndex 100 gives a fudge of -0.1. Particles are
            // capped at 3 on screen.
            renderer.receiveShadows = false; renderer.maxParticleSize = 3f; renderer.sortingFudge = data.passIndex * -.001f;
            if (surface)
            {
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                var particleMesh = meshes[data.mesh];
                // Start sizes use absolute values, so a negative scale is baked into a mirrored
                // copy of the mesh instead; this copy is made per emitter and is not cached.
                if (data.scale.x < 0f || data.scale.y < 0f || data.scale.z < 0f)
                {
                    particleMesh = UnityEngine.Object.Instantiate(particleMesh);
                    var vertices = particleMesh.vertices; var sign = new Vector3(Mathf.Sign(data.scale.x), Mathf.Sign(data.scale.y), Mathf.Sign(data.scale.z));
                    // Mirror a copy of the mesh on each axis with a negative scale.
                    for (int i = 0; i < vertices.Length; i++) { vertices[i] = Vector3.Scale(vertices[i], sign); }
                    particleMesh.vertices = vertices; particleMesh.RecalculateBounds();
                }
                renderer.mesh = particleMesh;
            }
            else { renderer.renderMode = data.ground ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard; }
            // Ground emitters also get SmolderVfxGround.
            if (data.ground) { child.AddComponent<SmolderVfxGround>(); }
        }

        /// <summary>
        /// Counts filled frames in reading order from the top-left cell and stops at the first cell
        /// where no pixel has alpha above 8 and some colour channel above 8. The result is never
        /// below 1.
        /// </summary>
        private static int VisibleFrames(Texture2D texture, int columns, int rows)
        {
            var pixels = texture.GetPixels32();
            var cellWidth = texture.width / columns; var cellHeight = texture.height / rows;
            int frames = 0;
            for (int frame = 0; frame < columns * rows; frame++)
            {
                // GetPixels32 rows run bottom-up, so rows are counted from the top: in a 4 by 4
                // grid of 64-pixel cells, frame 5 starts at left 64 and top 128.
                int left = (frame % columns) * cellWidth; int top = (rows - 1 - frame / columns) * cellHeight;
                bool visible = false;
                for (int y = 0; y < cellHeight && !visible; y++)
                    for (int x = 0; x < cellWidth && !visible; x++)
                    {
                        var pixel = pixels[(top + y) * texture.width + left + x];
                        visible = pixel.a > 8 && (pixel.r > 8 || pixel.g > 8 || pixel.b > 8);
                    }
                // Frames after the first empty cell are never counted, even if later cells are
                // drawn.
                if (!visible) { break; }
                frames++;
            }
            return Mathf.Max(1, frames);
        }

        /// <summary>
        /// Names lacking a registered prefab are ignored without error. The effect is spawned
        /// through EffectManager with transmit set. A HurtBox reference lets the burn prefab
        /// position at and parent to that target.
        /// </summary>
        internal static void Play(string name, Vector3 position, Quaternion rotation, float scale = 1f, HurtBox follow = null)
        {
            if (!effects.TryGetValue("Smolder_Base_" + name, out var prefab)) { return; }
            var data = new EffectData { origin = position, rotation = rotation, scale = scale };
            if (follow != null) { data.SetHurtBoxReference(follow); }
            EffectManager.SpawnEffect(prefab, data, true);
        }

        /// <summary>
        /// Instantiates locally, without EffectManager, at the body's feet and parents it there
        /// while keeping its world pose; returns null for an unknown name. effectData is filled in
        /// by hand because no EffectManager call supplies it.
        /// </summary>
        internal static GameObject Attach(string name, CharacterBody body)
        {
            if (!effects.TryGetValue("Smolder_Base_" + name, out var prefab)) { return null; }
            var effect = UnityEngine.Object.Instantiate(prefab, body.footPosition, body.transform.rotation);
            var component = effect.GetComponent<EffectComponent>();
            component.effectData = new EffectData { origin = body.footPosition, rotation = body.transform.rotation, scale = 1f };
            effect.transform.SetParent(body.transform, true);
            return effect;
        }

        /// <summary>
        /// Drops DarkBG and Leading Edge emitters, deep-copies the rest and removes ground,
        /// placement and delay. CoreMesh becomes a standing, continuously animated mesh; trails are
        /// shortened; other emitters become short-lived and stationary.
        /// </summary>
        private static LolVfxEmitter PrimaryEmitter(LolVfxEmitter source, bool fragment)
        {
            if (source.name.StartsWith("DarkBG") || source.name.StartsWith("Leading Edge")) { return null; }
            var emitter = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(source));
            emitter.ground = false;
            emitter.preserveVertexAlpha = true;
            emitter.position = emitter.offset = Vector3.zero; emitter.delay = 0f;
            if (emitter.name.StartsWith("CoreMesh"))
            {
                emitter.rotation = new Vector3(90f, 0f, 0f);
                // Z is capped at 2.8 and X set to 85% of it, so a Z of 4 becomes 2.8 with an X of
                // 2.38.
                emitter.scale.z = UnityEngine.Mathf.Min(2.8f, emitter.scale.z); emitter.scale.x = emitter.scale.z * .85f;
                emitter.continuousFrames = true; emitter.animationPeriod = .3f;
                emitter.velocities = new Vector3[emitter.velocities.Length]; emitter.acceleration = Vector3.zero;
                emitter.brightness = emitter.additive ? 1.6f : 1.15f;
            }
            else if (emitter.primitive.Contains("Trail"))
            {
                // Smoke trails last .18 seconds and other trails .12; fragments take 90% of that,
                // giving .162 and .108.
                emitter.lifetime = emitter.name.Contains("Smoke") ? .18f : .12f;
                if (fragment) { emitter.lifetime *= .9f; }
                if (emitter.name.Contains("Smoke")) { emitter.color.a *= .35f; }
                // The width is capped at 55, or .88 units, and at 22, or .352 units, for
                // fragments.
                emitter.scale.x = Mathf.Min(emitter.scale.x, fragment ? 22f : 55f);
            }
            else
            {
                emitter.lifetime = Mathf.Min(.2f, emitter.lifetime);
                emitter.rotation = Vector3.zero;
                emitter.velocities = new Vector3[emitter.velocities.Length];
                emitter.acceleration = Vector3.zero;
                if (emitter.name.StartsWith("Fire_") || emitter.name.StartsWith("Glow"))
                {
                    // Fire and glow shrink to 70%, or 80% on fragments, and stay with the
                    // projectile in local space.
                    emitter.scale *= fragment ? .8f : .7f;
                    emitter.local = true;
                }
            }
            return emitter;
        }

        /// <summary>
        /// Drops Distort emitters and Dome1 and deep-copies the rest with vertex alpha preserved.
        /// The burn version lingers; the AoE version becomes a short, tighter burst.
        /// </summary>
        private static LolVfxEmitter PrimaryImpactEmitter(LolVfxEmitter source, bool burn)
        {
            if (source.name.StartsWith("Distort") || source.name == "Dome1") { return null; }
            var emitter = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(source));
            emitter.preserveVertexAlpha = true;
            if (burn)
            {
                // The burn lingers for three seconds.
                emitter.lifetime = emitter.single ? 3f : Mathf.Min(.4f, emitter.lifetime); emitter.duration = 3f;
                return emitter;
            }
            // Shorten the burst and shrink its spatial extent; colours and fade remain intact.
            emitter.duration = Mathf.Min(emitter.duration, .08f);
            // Billboard sizes with a zero Y become uniform.
            if (string.IsNullOrEmpty(emitter.mesh)) { for (int i = 0; i < emitter.sizes.Length; i++) { if (Mathf.Abs(emitter.sizes[i].y) < .0001f) { emitter.sizes[i] = Vector3.one * emitter.sizes[i].x; } } }
            if (emitter.name.StartsWith("Dark")) { emitter.color.a *= .35f; }
            if (emitter.name == "Smoke") { emitter.color.a *= .45f; emitter.lifetime = .65f; }
            // Ground emitters shrink to 72%, and the one mesh id matched here shrinks further to
            // 54% overall. Other emitters are pulled to 30% of their offset, and flashes and Glow
            // shrink to 65%.
            if (emitter.ground) { emitter.scale *= .72f; if (emitter.mesh == "5b4ecc1bcb034181") { emitter.scale *= .75f; } }
            else { emitter.position *= .3f; if (emitter.name.Contains("Flash") || emitter.name == "Glow") { emitter.scale *= .65f; } }
            return emitter;
        }

        /// <summary>
        /// Always reads Q_AoE_Lvl2's emitters, whichever effect is being built, and makes three
        /// one-shot centred billboards from the ring, the centre flash and the glow.
        /// </summary>
        private static void BuildPrimaryBurst(Transform root, bool fragment)
        {
            var area = definitions["Smolder_Base_Q_AoE_Lvl2"];
            foreach (var emitter in area.emitters)
            {
                // Only the edge ring, the centre flash and the glow become a single centred burst.
                bool ring = emitter.name == "AoE_Edge_Hardline";
                if (!ring && emitter.name != "CoreFlash_Center" && emitter.name != "Glow") { continue; }
                var single = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(emitter));
                single.name = "ImpactVolume_" + emitter.name; single.ground = false; single.single = true; single.local = true;
                single.position = single.offset = single.rotation = single.shape = Vector3.zero;
                single.velocities = new Vector3[single.velocities.Length]; single.acceleration = Vector3.zero;
                single.delay = 0f; single.duration = .1f; single.lifetime = ring ? .45f : .3f;
                // The ring is 450 times .016, or 7.2 units, and the others are 3.68 units;
                // fragments take 55%, giving 3.96 and 2.02.
                single.scale = Vector3.one * (ring ? 450f : 230f) * (fragment ? .55f : 1f);
                single.preserveVertexAlpha = true; single.brightness = ring ? 1.7f : 1.4f;
                // Ring sizes grow on a square root, so they reach .625 a quarter of the way
                // through; the others grow linearly from .65 to 1.1.
                for (int i = 0; i < single.sizes.Length; i++) { var t = i / (float)(single.sizes.Length - 1); single.sizes[i] = Vector3.one * (ring ? Mathf.Lerp(.25f, 1f, Mathf.Sqrt(t)) : Mathf.Lerp(.65f, 1.1f, t)); }
                // Alpha stays at 1 until a third of the way through, then fades to 0 at the end.
                for (int i = 0; i < single.colors.Length; i++) { var t = i / (float)(single.colors.Length - 1); single.colors[i] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - t) * 1.5f)); }
                CreateEmitter(root, single, false);
            }
        }

        /// <summary>
        /// Copies the cached material so each surface can carry its own tint without changing the
        /// shared one. data.scale becomes the child's local scale, and the flipbook uses only the
        /// texture's drawn frames with data's period unchanged.
        /// </summary>
        private static void CreateUltimateSurfaceRenderer(GameObject child, LolVfxEmitter data, Material source)
        {
            child.transform.localScale = data.scale;
            child.AddComponent<MeshFilter>().sharedMesh = meshes[data.mesh];
            var renderer = child.AddComponent<MeshRenderer>();
            var material = new Material(source);
            material.SetColor("_TintColor", data.color);
            material.SetFloat("_VertexAlphaOn", 0f); material.DisableKeyword("VERTEXALPHA");
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            var flipbook = child.AddComponent<SmolderTrailFlipbook>();
            flipbook.Columns = data.gridX; flipbook.Rows = data.gridY;
            flipbook.Frames = VisibleFrames((Texture2D)material.mainTexture, data.gridX, data.gridY);
            flipbook.Period = data.animationPeriod;
            child.AddComponent<SmolderBreathSurfaceMotion>();
        }

        /// <summary>
        /// Deep-copies a named R missile emitter and strips its delay, placement, shape and motion,
        /// leaving callers to set only what they need.
        /// </summary>
        private static LolVfxEmitter UltimateLayer(string name)
        {
            var emitter = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(Array.Find(definitions["Smolder_Base_R_mis"].emitters, e => e.name == name)));
            emitter.delay = 0f; emitter.position = emitter.offset = emitter.rotation = Vector3.zero;
            emitter.shape = emitter.velocity = emitter.acceleration = Vector3.zero;
            emitter.velocities = new Vector3[emitter.velocities.Length];
            return emitter;
        }

        /// <summary>
        /// Makes a layer one persistent local particle whose frames animate continuously, with
        /// neutral sizes and colours. The .45 period is a default that callers overwrite.
        /// </summary>
        private static void ConstantWaveLayer(LolVfxEmitter data)
        {
            data.single = true; data.local = true; data.lifetime = 5f;
            data.continuousFrames = true; data.animationPeriod = .45f;
            for (int i = 0; i < data.sizes.Length; i++) { data.sizes[i] = Vector3.one; }
            for (int i = 0; i < data.colors.Length; i++) { data.colors[i] = Color.white; }
        }

        /// <summary>
        /// The mesh is cached by beam, side and width. Each of the three layers is a 21 by 9 vertex
        /// grid, which gives 567 vertices and 960 triangles in total.
        /// </summary>
        private static void UltimateSurface(LolVfxEmitter data, bool beam, int side = 0, float width = 1f)
        {
            // Builds three ribbon layers: either a central beam or a sweeping side wing.
            var key = "UltimateSurface_" + beam + "_" + side + "_" + width;
            if (!meshes.ContainsKey(key))
            {
                var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var colors = new List<Color>(); var indices = new List<int>();
                for (int layer = 0; layer < 3; layer++)
                {
                    int first = vertices.Count;
                    for (int v = 0; v <= 20; v++)
                    {
                        // Twenty segments along the ribbon, eight across.
                        float along = v / 20f;
                        for (int u = 0; u <= 8; u++)
                        {
                            // w runs from -1 on one edge to 1 on the other.
                            float ribbonU = u / 8f, w = ribbonU * 2f - 1f;
                            Vector3 center, normal; float radius;
                            if (beam)
                            {
                                // Each layer is rotated a further sixty degrees around the beam.
                                center = new Vector3(0f, along * 9f, -along * 6.5f);
                                float rotation = layer * Mathf.PI / 3f;
                                // The Y and Z weights have unit length together, so the normal
                                // stays normalized: layer 0 gives (1, 0, 0), layer 1 about (.5,
                                // .51, .70), and layer 2 about (-.5, .51, .70).
                                normal = new Vector3(Mathf.Cos(rotation), Mathf.Sin(rotation) * .585f, Mathf.Sin(rotation) * .811f);
                                // Half-width tapers from 1.6 at the base to .12 at the tip, times
                                // width.
                                radius = width * Mathf.Lerp(1.6f, .12f, along);
                            }
                            else
                            {
                                // Each wing layer reaches slightly less far sideways and arcs higher.
                                float cross = 9f - layer * 1.25f;
                                // Sideways reach is 9, 7.75 and 6.5 for layers 0 to 2. Height is a
                                // sine arch peaking halfway, and the wing curves back with the
                                // square of along.
                                center = new Vector3(side * cross * along, .12f + Mathf.Sin(along * Mathf.PI) * (1.25f + layer * .5f), -along * along * (2.5f + layer * 1.1f));
                                // The half-width shrinks toward the tip, and the .03 keeps it
                                // above zero there.
                                normal = new Vector3(0f, .35f + layer * .25f, 1f).normalized; radius = (1f - along) * (1.5f - layer * .25f) + .03f;
                            }
                            vertices.Add(center + normal * (w * radius));
                            // UVs are inset to .012 through .988, so samples stay off the
                            // texture's outer edge.
                            uv.Add(new Vector2(Mathf.Lerp(.012f, .988f, ribbonU), Mathf.Lerp(.012f, .988f, along)));
                            // Fade the ribbon's edges and its tip.
                            var alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.6f, 1f, Mathf.Abs(w)));
                            var tip = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.82f, 1f, along));
                            colors.Add(new Color(1f, 1f, 1f, alpha * tip));
                            if (v < 20 && u < 8)
                            {
                                // Rows are 9 vertices apart, so each quad splits into (a, a+9,
                                // a+1) and (a+1, a+9, a+10).
                                int a = first + v * 9 + u; indices.Add(a); indices.Add(a + 9); indices.Add(a + 1); indices.Add(a + 1); indices.Add(a + 9); indices.Add(a + 10);
                            }
                        }
                    }
                }
                var mesh = new Mesh { name = key }; mesh.vertices = vertices.ToArray(); mesh.uv = uv.ToArray(); mesh.colors = colors.ToArray();
                mesh.triangles = indices.ToArray(); mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(key, mesh);
            }
            // A height of -150 source units places the surface 1.2 units below the ghost's root.
            data.mesh = key; data.scale = Vector3.one; data.position = new Vector3(0f, -150f, 0f);
        }

        /// <summary>
        /// The root is widened on X by the balance value. It then gets two beam cores, a squashed
        /// burned core, two side wings with edge fires, and world-space fire, sparks and smoke
        /// spread along the wave.
        /// </summary>
        private static void BuildUltimateWave(Transform root)
        {
            root.localScale = new Vector3(SmolderBalance.WaveWidthScale,1f,1f);
            var coreNames = new[] { "FlamePillar_Core", "FlamePillar_Core1" };
            for (int i = 0; i < coreNames.Length; i++)
            {
                var core = UltimateLayer(coreNames[i]);
                // The order matters: UltimateSurface resets mesh, scale and position, and
                // ConstantWaveLayer resets the period, so the overrides must come after both.
                UltimateSurface(core, true, 0, i == 0 ? 1f : .6f);
                ConstantWaveLayer(core);
                core.position.y = -150f; core.additive = true;
                core.color = i == 0 ? new Color(.8f,.8f,1f,.85f) : Color.white; core.brightness = i == 0 ? 2f : 4f; core.opacity = i == 0 ? 1.6f : 2.4f;
                // Stagger the two cores' animation periods.
                core.animationPeriod = .55f + i * .11f;
                CreateEmitter(root, core, true);
            }
            var burned = UltimateLayer("FlameP_Right");
            UltimateSurface(burned, true, 0, .65f);
            // The scale is set after UltimateSurface resets it to one, and becomes the child's
            // local scale in CreateUltimateSurfaceRenderer.
            ConstantWaveLayer(burned); burned.scale = new Vector3(1.25f,.48f,.66f); burned.position.y = -150f;
            burned.additive = true; burned.color = new Color(1f,1f,.9f,.95f); burned.brightness = 4f; burned.opacity = 3f;
            burned.animationPeriod = .32f;
            CreateEmitter(root, burned, true);
            for (int side = -1; side <= 1; side += 2)
            {
                var layer = UltimateLayer(side < 0 ? "FlameP_Left" : "FlameP_Right");
                UltimateSurface(layer, false, side, 1f); ConstantWaveLayer(layer);
                layer.color = new Color(1f,.95f,.8f,1f); layer.additive = true; layer.brightness = 2.6f; layer.opacity = 2.2f;
                // Stagger the left and right wings.
                layer.animationPeriod = side < 0 ? .47f : .53f;
                CreateEmitter(root, layer, true);
                var fire = UltimateLayer(side < 0 ? "EdgeTrail_Burn_L" : "EdgeTrail_Burn_R");
                // Dividing by Unit undoes Position's scaling, and its X mirror flips -side back,
                // so the left fire sits at (-5, -1.25, -1.4) and the right at (5, -1.25, -1.4).
                fire.position = new Vector3(-side * 5f, -1.25f, -1.4f) / Unit;
                fire.ground = false; fire.lifetime = .3f; fire.scale = Vector3.one * 120f;
                fire.color.a = .35f; CreateEmitter(root, fire, true);
            }
            var waveFire = UltimateLayer("Wave_Fire_Horiz_L"); waveFire.local = false; waveFire.rate = 55f; waveFire.lifetime = .3f;
            // The 1400-unit-wide box becomes 11.2 units, spreading the fire across the wave.
            waveFire.shape = new Vector3(1400f, 35f, 100f); waveFire.position.y = -100f; waveFire.scale = new Vector3(120f, 120f, 1f);
            waveFire.color = new Color(1f,.65f,.4f,.6f);
            // (0, 120, -180) becomes .96 up and 1.44 back per second.
            for (int i = 0; i < waveFire.velocities.Length; i++) { waveFire.velocities[i] = new Vector3(0f, 120f, -180f); }
            CreateEmitter(root, waveFire, true);
            var sparks = UltimateLayer("Sparks"); sparks.local = false; sparks.rate = 40f; sparks.lifetime = .45f; sparks.shape = new Vector3(1200f, 50f, 90f);
            sparks.position.y = -75f; sparks.scale = Vector3.one * 10f; sparks.color = new Color(1f,.55f,.15f,.8f);
            // Sparks rise at 1.6 and drift back at 1.2 units per second.
            for (int i = 0; i < sparks.velocities.Length; i++) { sparks.velocities[i] = new Vector3(0f, 200f, -150f); }
            for (int i = 0; i < sparks.sizes.Length; i++) { sparks.sizes[i] = Vector3.one * Mathf.Lerp(1f, 0f, i / (float)(sparks.sizes.Length - 1)); }
            CreateEmitter(root, sparks, true);
            // Dark, translucent smoke.
            var smoke = UltimateLayer("SlowSmoke"); smoke.local = false; smoke.rate = 12f; smoke.lifetime = .5f;
            smoke.shape = new Vector3(1300f, 60f, 80f); smoke.scale = Vector3.one * 130f;
            smoke.color = new Color(.2f,.16f,.22f,.32f);
            // Smoke rises at 1.12 and drifts back at .8 units per second.
            for (int i = 0; i < smoke.velocities.Length; i++) { smoke.velocities[i] = new Vector3(0f, 140f, -100f); }
            CreateEmitter(root, smoke, true);
        }

        /// <summary>
        /// Keeps only GroundLines1 and recentres it 650 source units, or 5.2 units, forward, at a
        /// fixed size of 1350 by 1500 for 1.1 seconds.
        /// </summary>
        private static LolVfxEmitter UltimateTell(LolVfxEmitter source)
        {
            // Only the ground lines are kept for the ally tell.
            if (source.name != "GroundLines1") { return null; }
            var emitter = JsonUtility.FromJson<LolVfxEmitter>(JsonUtility.ToJson(source));
            emitter.position = Vector3.zero; emitter.offset = new Vector3(0f, 0f, 650f); emitter.rotation = Vector3.zero;
            emitter.scale = new Vector3(1350f, 1500f, 1f); emitter.delay = 0f; emitter.lifetime = 1.1f;
            emitter.color = new Color(.25f, .65f, 1f, .5f);
            for (int i = 0; i < emitter.sizes.Length; i++) { emitter.sizes[i] = Vector3.one; }
            return emitter;
        }

        /// <summary>
        /// At 85 per second over .08 seconds the burst emits about seven particles, rising at 1.04
        /// units per second from a .4-unit box.
        /// </summary>
        private static void BuildUltimateImpact(Transform root)
        {
            // A short upward fire burst at the impact point.
            var burst = UltimateLayer("Wave_Fire_Horiz_L"); burst.local = false; burst.rate = 85f; burst.duration = .08f; burst.lifetime = .25f;
            burst.scale = Vector3.one * 90f; burst.shape = new Vector3(50f,50f,50f); burst.color = new Color(1f,.85f,.5f,.85f);
            for (int i = 0; i < burst.velocities.Length; i++) { burst.velocities[i] = new Vector3(0f, 130f, 0f); }
            CreateEmitter(root, burst, false);
        }
    }
}
