// Stand-in for the Unity engine: Transform hierarchy, RectTransform layout maths, RectTransformUtility.
using System.Collections;
using System.Collections.Generic;
using N = System.Numerics;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform parentT;
    internal readonly List<Transform> children = new();
    internal Vector3 localPos;
    internal N.Quaternion localRot = N.Quaternion.Identity;

    public Transform parent => parentT;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    public Vector3 localScale { get; set; } = Vector3.one;
    public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
    public Vector3 position => ToWorld(Vector3.zero, null);

    internal virtual void CopyLocal(Transform from)
    {
        localPos = from.localPos;
        localRot = from.localRot;
        localScale = from.localScale;
    }

    public Transform Find(string n)
    {
        var at = this;
        foreach (var part in n.Split('/'))
        {
            at = at.children.Find(c => c.name == part);
            if (at is null) return null;
        }
        return at;
    }

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        var world = position;
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        // Only the position is preserved when worldPositionStays is true; Unity also keeps the
        // world rotation and scale by adjusting the local ones.
        if (worldPositionStays) localPosition = p is null ? world : Point(N.Matrix4x4.Invert(p.Matrix(null), out var inv) ? inv : N.Matrix4x4.Identity, world);
        go.RefreshTree();
    }

    public void Rotate(float xAngle, float yAngle, float zAngle) =>
        localRot *= N.Quaternion.CreateFromYawPitchRoll(yAngle * Mathf.Deg2Rad, xAngle * Mathf.Deg2Rad, zAngle * Mathf.Deg2Rad);

    // Local-to-ancestor matrix (row vectors) up to, not including, `top` (null: world space).
    internal N.Matrix4x4 Matrix(Transform top)
    {
        var m = N.Matrix4x4.Identity;
        for (var t = this; t != null && t != top; t = t.parentT)
        {
            var p = t.localPosition;
            m *= N.Matrix4x4.CreateScale(t.localScale.x, t.localScale.y, t.localScale.z) * N.Matrix4x4.CreateFromQuaternion(t.localRot)
                * N.Matrix4x4.CreateTranslation(p.x, p.y, p.z);
        }
        return m;
    }

    internal Vector3 ToWorld(Vector3 local, Transform top) => Point(Matrix(top), local);

    internal static Vector3 Point(N.Matrix4x4 m, Vector3 v)
    {
        var r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), m);
        return new Vector3(r.X, r.Y, r.Z);
    }

    internal Transform Root()
    {
        var t = this;
        while (t.parentT != null) t = t.parentT;
        return t;
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    internal override void CopyLocal(Transform from)
    {
        base.CopyLocal(from);
        if (from is not RectTransform r) return;
        anchorMin = r.anchorMin;
        anchorMax = r.anchorMax;
        pivot = r.pivot;
        sizeDelta = r.sizeDelta;
        anchoredPosition = r.anchoredPosition;
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var offset = value - offsetMin;
            sizeDelta -= offset;
            anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var offset = value - offsetMax;
            sizeDelta += offset;
            anchoredPosition += Vector2.Scale(offset, pivot);
        }
    }

    public Rect rect
    {
        get
        {
            var size = parentT is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta : sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // Pivot relative to the parent's pivot: the anchor reference point (anchors lerped by pivot) plus anchoredPosition.
    Vector2 Anchor()
    {
        if (parentT is not RectTransform p) return Vector2.zero;
        var pr = p.rect;
        var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
        return pr.min + Vector2.Scale(pr.size, a);
    }

    public override Vector3 localPosition
    {
        get
        {
            var a = Anchor() + anchoredPosition;
            return new Vector3(a.x, a.y, localPos.z);
        }
        set
        {
            anchoredPosition = new Vector2(value.x, value.y) - Anchor();
            localPos = new Vector3(0f, 0f, value.z);
        }
    }
}

public static class RectTransformUtility
{
    // The screen point is taken as a point in the root's own space; no camera projection.
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        N.Matrix4x4.Invert(rect.Matrix(rect.Root()), out var inv);
        var p = Transform.Point(inv, new Vector3(screenPoint.x, screenPoint.y, 0f));
        localPoint = new Vector2(p.x, p.y);
        // Always reports success in this stub, unlike Unity, which returns false when the screen
        // point's ray does not hit the rectangle's plane.
        return true;
    }
}
