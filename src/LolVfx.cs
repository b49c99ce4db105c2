/*
 * Plain serializable data types for a library of named particle effects and the meshes they use. A
 * library holds effects and meshes, each effect holds its emitters, and each emitter carries its
 * texture, mesh or primitive name, timing, motion, size and color settings.
 */
using System;
using UnityEngine;

namespace Solvavan.Smolder;

[Serializable]
sealed class LolVfxLibrary
{
    public LolVfxEffect[] effects;
    public LolVfxMesh[] meshes;
}

[Serializable]
sealed class LolVfxEffect
{
    public string name;
    public LolVfxEmitter[] emitters;
}

[Serializable]
sealed class LolVfxMesh
{
    public string id;
    /// <summary>
    /// Vertex positions and texture coordinates are stored as flat float arrays, not as vectors.
    /// </summary>
    public float[] vertices;
    public float[] uv;
}

[Serializable]
sealed class LolVfxEmitter
{
    public string name;
    public string texture;
    public string mesh;
    public string primitive;
    public bool additive;
    public bool single;
    public bool local;
    public bool ground;
    public bool randomFrame;
    public bool continuousFrames;
    public float animationPeriod;
    public float brightness;
    public float opacity;
    public bool preserveVertexAlpha;
    public float rate;
    public float lifetime;
    public float duration;
    public float delay;
    public int gridX;
    public int gridY;
    public int passIndex;
    public Vector3 position;
    public Vector3 offset;
    public Vector3 shape;
    public Vector3 velocity;
    public Vector3 acceleration;
    public Vector3 rotation;
    public Vector3 scale;
    public Vector3[] sizes;
    public Vector3[] velocities;
    public Color color;
    public Color[] colors;
}
