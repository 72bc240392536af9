// Stand-in for Unity's Mesh, MeshFilter, MeshRenderer, BoxCollider, Camera, Animator, AudioSource
// and AudioClip: they keep what they are given, so a host can see what was drawn, enabled, flagged
// and played.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Mesh : Object
{
    public Vector3[] vertices { get; set; } = [];
    public int[] triangles { get; set; } = [];
    public Vector3[] normals { get; private set; } = [];
    public void SetVertices(List<Vector3> points) => vertices = points.ToArray();
    public void SetTriangles(List<int> indices, int submesh) => triangles = indices.ToArray();

    /// <summary>Bounds are not kept: nothing here reads them.</summary>
    public void RecalculateBounds() { }

    public void RecalculateNormals()
    {
        normals = new Vector3[vertices.Length];
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vector3 a = vertices[triangles[i]], face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
            for (int corner = 0; corner < 3; corner++) normals[triangles[i + corner]] += face;
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].magnitude > 0 ? normals[i] * (1 / normals[i].magnitude) : Vector3.up;
    }
}

public sealed class MeshFilter : Component
{
    public Mesh mesh { get; set; }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
}

public sealed class MeshRenderer : Renderer;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public sealed class BoxCollider : Collider;

public sealed class Camera : Behaviour;

public sealed class Animator : Behaviour
{
    private readonly Dictionary<string, bool> _bools = [];
    public void SetBool(string name, bool value) => _bools[name] = value;
    public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
}

public sealed class AudioClip : Object
{
    public int samples { get; private set; }

    /// <summary>Makes a clip of silent samples.</summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples };
}

public sealed class AudioSource : Behaviour
{
    /// <summary>Every clip played, in order.</summary>
    public readonly List<AudioClip> played = [];
    public bool isPlaying { get; private set; }

    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        played.Add(clip);
        isPlaying = true;
    }

    public void Stop() => isPlaying = false;
}
