/*
 * Loads a binary rig, made of a skinned mesh, a bone hierarchy, bind poses and animation clips,
 * and mirrors it across X into Unity space. Pose.Read negates the X position and the quaternion's
 * Y and Z. Vertices and normals negate X, V is flipped, and triangle winding is reversed to match.
 * Instantiate builds bone transforms from the bind poses, attaches a SkinnedMeshRenderer, and
 * hands the bones to SmolderAnimation.
 */
using System.Collections.Generic;
using System.IO;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
namespace Solvavan.Smolder {
internal sealed class SmolderRig {
    internal struct Pose {
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;
        /// <summary>
        /// Field order is position, scale, then quaternion x, y, z, w. The result is normalized, so
        /// slightly denormalized stored rotations are accepted.
        /// </summary>
        internal static Pose Read(BinaryReader reader) {
            Vector3 position = Vector(reader), scale = Vector(reader);
            position.x = -position.x;
            Quaternion rotation = new Quaternion(reader.ReadSingle(), -reader.ReadSingle(),
                -reader.ReadSingle(), reader.ReadSingle());
            return new Pose { Position = position, Scale = scale, Rotation = rotation.normalized };
        }
    }
    internal sealed class Clip {
        internal string Name; internal float Duration; internal Pose[][] Frames;
    }
    internal readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();

    internal Mesh Mesh;
    internal int[] Parents;
    internal string[] BoneNames;
    /// <summary>
    /// Per-bone weight: 1 for Neck1 and every bone under it, .12, .2 and .3 for Spine1 to Spine3,
    /// and 0 elsewhere.
    /// </summary>
    internal float[] AttackMask;
    internal Pose[] Bind;
    internal Bounds IdleBounds;

    static Vector3 Vector(BinaryReader r) {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    internal static SmolderRig Load(string path) {
        using (var r = new BinaryReader(File.OpenRead(path))) {
            if (new string(r.ReadChars(4)) != "SMR2")
                throw new InvalidDataException("SMR2 model required: rerun Tools/convert_rig.py.");
            // Counts are bounds-checked before any arrays are sized from them, so a corrupt header
            // fails fast.
            int bones = r.ReadInt32(), vertices = r.ReadInt32(), indices = r.ReadInt32(), clipCount = r.ReadInt32();
            if (bones < 1 || bones > 512 || vertices < 1 || vertices > 100000 ||
                indices < 3 || indices > 600000 || clipCount < 1 || clipCount > 32)
                throw new InvalidDataException("Invalid Smolder model dimensions.");
            Vector3 boundsMin = Vector(r), boundsMax = Vector(r);
            var rig = new SmolderRig { Parents = new int[bones], Bind = new Pose[bones], BoneNames = new string[bones], AttackMask = new float[bones] };
            // Mirroring X swaps which extreme is the minimum, so each stored X bound is negated
            // and exchanged.
            rig.IdleBounds.SetMinMax(new Vector3(-boundsMax.x, boundsMin.y, boundsMin.z),
                new Vector3(-boundsMin.x, boundsMax.y, boundsMax.z));
            Matrix4x4[] bindposes = new Matrix4x4[bones];
            for (int i = 0; i < bones; i++) {
                rig.Parents[i] = r.ReadInt32();
                // A parent must be -1 or an earlier bone. That lets a single forward pass inherit
                // AttackMask from parents, and lets Instantiate parent each bone to one that
                // already exists.
                if (rig.Parents[i] < -1 || rig.Parents[i] >= i)
                    throw new InvalidDataException("Invalid Smolder bone hierarchy.");
                int nameLength = r.ReadInt32();
                if (nameLength < 1 || nameLength > 96)
                    throw new InvalidDataException("Invalid bone name.");
                string name = rig.BoneNames[i] = new string(r.ReadChars(nameLength));
                int parent = rig.Parents[i];
                rig.AttackMask[i] = name == "Neck1" || (parent >= 0 && rig.AttackMask[parent] >= .99f) ? 1f
                    : name == "Spine1" ? .12f : name == "Spine2" ? .2f : name == "Spine3" ? .3f : 0f;
                rig.Bind[i] = Pose.Read(r);
                Pose bindpose = Pose.Read(r);
                bindposes[i] = Matrix4x4.TRS(bindpose.Position, bindpose.Rotation, bindpose.Scale);
            }

            var positions = new Vector3[vertices]; var normals = new Vector3[vertices];
            var uvs = new Vector2[vertices]; var weights = new BoneWeight[vertices];
            // Data is stored in blocks: all positions, normals and UVs first, then all bone
            // indices, then all weights.
            for (int i = 0; i < vertices; i++) { positions[i] = Vector(r); positions[i].x *= -1f; normals[i] = Vector(r); normals[i].x *= -1f; uvs[i] = new Vector2(r.ReadSingle(), 1f - r.ReadSingle()); }
            for (int i = 0; i < vertices; i++) {
                weights[i].boneIndex0 = r.ReadInt32(); weights[i].boneIndex1 = r.ReadInt32();
                weights[i].boneIndex2 = r.ReadInt32(); weights[i].boneIndex3 = r.ReadInt32();
                if (weights[i].boneIndex0 < 0 || weights[i].boneIndex0 >= bones ||
                    weights[i].boneIndex1 < 0 || weights[i].boneIndex1 >= bones ||
                    weights[i].boneIndex2 < 0 || weights[i].boneIndex2 >= bones ||
                    weights[i].boneIndex3 < 0 || weights[i].boneIndex3 >= bones)
                    throw new InvalidDataException("Invalid Smolder bone weights.");
            }
            for (int i = 0; i < vertices; i++) {
                weights[i].weight0 = r.ReadSingle(); weights[i].weight1 = r.ReadSingle();
                weights[i].weight2 = r.ReadSingle(); weights[i].weight3 = r.ReadSingle();
            }
            var triangles = new int[indices];
            // Reading the second and third indices in swapped order restores front faces after the
            // X mirror.
            for (int i = 0; i < indices; i += 3) { triangles[i] = r.ReadInt32(); triangles[i + 2] = r.ReadInt32(); triangles[i + 1] = r.ReadInt32(); }
            // UInt32 indices are needed because up to 100000 vertices exceeds the 16-bit limit of
            // 65535.
            rig.Mesh = new Mesh { name = "Smolder_Riot_SkinnedMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = positions, normals = normals, uv = uvs, boneWeights = weights, bindposes = bindposes, triangles = triangles };
            rig.Mesh.RecalculateBounds();
            for (int clipIndex = 0; clipIndex < clipCount; clipIndex++) {
                int nameLength = r.ReadInt32();
                if (nameLength < 1 || nameLength > 64)
                    throw new InvalidDataException("Invalid animation name.");
                // Dictionary.Add throws on a duplicate clip name.
                var clip = new Clip { Name = new string(r.ReadChars(nameLength)), Duration = r.ReadSingle() };
                int frameCount = r.ReadInt32();
                if (frameCount < 2 || frameCount > 10000 || clip.Duration <= 0f)
                    throw new InvalidDataException("Invalid animation.");
                clip.Frames = new Pose[frameCount][];
                for (int f = 0; f < frameCount; f++) {
                    clip.Frames[f] = new Pose[bones];
                    for (int b = 0; b < bones; b++) clip.Frames[f][b] = Pose.Read(r);
                }
                rig.Clips.Add(clip.Name, clip);
            }
            foreach (string required in new[] { "idle", "run", "fly", "fly_hover", "glide", "primary",
                "secondary", "special", "death", "stun", "primary_idle", "primary_run",
                "secondary_idle", "secondary_run", "special_idle", "special_run" })
                if (!rig.Clips.ContainsKey(required))
                    throw new InvalidDataException("Missing animation: " + required);
            // The stream must be fully consumed, so trailing bytes are rejected.
            if (r.BaseStream.Position != r.BaseStream.Length)
                throw new InvalidDataException("Unexpected SMR2 data.");
            return rig;
        }
    }

    internal SkinnedMeshRenderer Instantiate(Transform parent, Material material) {
        Transform[] bones = new Transform[Bind.Length];
        for (int i = 0; i < bones.Length; i++) {
            bones[i] = new GameObject("SmolderBone_" + i).transform;
            // Parents always precede their children, so bones[Parents[i]] already exists. Root
            // bones attach to the given parent.
            bones[i].SetParent(Parents[i] < 0 ? parent : bones[Parents[i]], false);
            bones[i].localPosition = Bind[i].Position; bones[i].localRotation = Bind[i].Rotation; bones[i].localScale = Bind[i].Scale;
        }
        var renderer = new GameObject("SmolderOriginalMesh").AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(parent, false);
        renderer.sharedMesh = Mesh; renderer.sharedMaterial = material; renderer.bones = bones; renderer.rootBone = bones[0];
        renderer.quality = SkinQuality.Bone4; renderer.updateWhenOffscreen = true;
        // Bounds are widened by the idle bounds plus 150 units and kept updated offscreen, so
        // animated poses far from the bind pose are not culled.
        Bounds visibilityBounds = Mesh.bounds;
        visibilityBounds.Encapsulate(IdleBounds);
        visibilityBounds.Expand(150f);
        renderer.localBounds = visibilityBounds;
        parent.gameObject.AddComponent<SmolderAnimation>().Initialize(this, bones);
        return renderer;
    }
}
}
