// Stand-in for Unity's UI Graphic, MaskableGraphic, Image and VertexHelper: a graphic marked dirty
// rebuilds its mesh on the next frame by calling OnPopulateMesh, and keeps what it drew.
using System.Collections.Generic;

namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    private bool _dirty = true;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
    /// <summary>The vertices and triangles of the last rebuild.</summary>
    public VertexHelper drawn { get; private set; } = new();
    public virtual void SetVerticesDirty() => _dirty = true;
    protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

    internal void Rebuild()
    {
        if (!_dirty) return;
        _dirty = false;
        VertexHelper mesh = new();
        OnPopulateMesh(mesh);
        drawn = mesh;
    }
}

public class MaskableGraphic : Graphic;

public sealed class Image : MaskableGraphic;

public sealed class VertexHelper
{
    public readonly List<Vector3> positions = [];
    public readonly List<Color32> colors = [];
    public readonly List<int> indices = [];
    public int currentVertCount => positions.Count;

    public void Clear()
    {
        positions.Clear();
        colors.Clear();
        indices.Clear();
    }

    public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
    {
        positions.Add(position);
        colors.Add(color);
    }

    public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange([idx0, idx1, idx2]);
}
