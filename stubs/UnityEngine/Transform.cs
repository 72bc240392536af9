// Stand-in for Unity's Transform and RectTransform: a parent/child hierarchy with local and world
// position and rotation (no scale), and a rect worked out from the parent's rect, anchors and
// offsets with the pivot at the centre.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Each transform works out its world pose from the parent chain on every read, so moving a parent
/// moves its children. SetParent keeps the world pose unless worldPositionStays is false.
/// </summary>
public class Transform : Component
{
    internal readonly List<Transform> children = [];
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value.x, value.y, value.z);
    }

    public Vector3 localEulerAngles => localRotation.eulerAngles;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 offsetMin { get; set; } = new(-50, -50);
    public Vector2 offsetMax { get; set; } = new(50, 50);

    public Vector2 sizeDelta
    {
        get => offsetMax - offsetMin;
        set => (offsetMin, offsetMax) = (value * -0.5f, value * 0.5f);
    }

    public Rect rect
    {
        get
        {
            Rect outer = parent is RectTransform area ? area.rect : new Rect(0, 0, 0, 0);
            Vector2 min = Vector2.Scale(outer.size, anchorMin) + offsetMin, max = Vector2.Scale(outer.size, anchorMax) + offsetMax;
            float width = max.x - min.x, height = max.y - min.y;
            return new Rect(-width / 2, -height / 2, width, height);
        }
    }
}
