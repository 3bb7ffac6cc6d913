// Stand-in for the Unity engine: Object lifetime, Destroy and Instantiate (deep copy with reference remapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    private string objectName;
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }

    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    /// <summary>
    /// Returns only the name, unlike Unity, whose ToString appends the object's type name in
    /// parentheses after it.
    /// </summary>
    public override string ToString() => name;

    public static void Destroy(Object obj)
    {
        if (!Dead(obj)) FrameLoop.doomed.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!Dead(obj)) obj.Kill();
    }

    internal virtual void Kill() => destroyed = true;

    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
    public static Object Instantiate(Object original) => Instantiate(original, null);

    public static Object Instantiate(Object original, Transform parent)
    {
        if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (original is GameObject or Component)
        {
            var root = original as GameObject ?? ((Component)original).gameObject;
            var copy = Shell(root, map);
            copy.name = root.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map, true);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.SetActive(root.activeSelf);
            return (Object)map[original];
        }
        var clone = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
        CopyFields(original, clone, map, false);
        clone.name = original.name + "(Clone)";
        return clone;
    }

    // Builds the copied hierarchy (inactive root, no lifecycle yet) and maps every original object to its copy.
    static GameObject Shell(GameObject src, Dictionary<object, object> map)
    {
        var go = new GameObject(src.name);
        go.activeField = false;
        map[src] = go;
        if (src.transform is RectTransform) go.AddComponent(typeof(RectTransform));
        var t = go.transform;
        t.CopyLocal(src.transform);
        map[src.transform] = t;
        foreach (var c in src.components)
            if (c is not Transform) map[c] = go.AddComponent(c.GetType());
        foreach (var child in src.transform.children)
        {
            var cc = Shell(child.gameObject, map);
            cc.activeField = child.gameObject.activeSelf;
            cc.transform.SetParent(t, false);
        }
        return go;
    }

    // Components skip the engine's own bookkeeping (declared in Object..MonoBehaviour) but keep `enabled`;
    // delegates (C# events subscribed at run time) are not copied.
    static void CopyFields(object src, object dst, Dictionary<object, object> map, bool component)
    {
        for (var type = src.GetType(); type != null && type != typeof(object); type = type.BaseType)
        {
            if (component && (type == typeof(MonoBehaviour) || type == typeof(Behaviour) || type == typeof(Component))) break;
            // Every non-delegate instance field is copied here, private and non-serialized ones
            // included, unlike Unity, whose Instantiate carries over only the fields its
            // serializer handles.
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }
        if (component && src is Behaviour b) ((Behaviour)dst).enabledField = b.enabledField;
    }

    static object CopyValue(object v, Dictionary<object, object> map)
    {
        if (v is null || v is string) return v;
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum) return v;
        if (map.TryGetValue(v, out var mapped)) return mapped;
        if (v is Object) return v;
        if (v is UnityEventBase) return Activator.CreateInstance(type);
        if (v is Array a)
        {
            var na = (Array)a.Clone();
            if (!Plain(type.GetElementType()))
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
            return na;
        }
        if (v is IList list && type.IsGenericType)
        {
            var nl = (IList)Activator.CreateInstance(type);
            foreach (var item in list) nl.Add(CopyValue(item, map));
            return nl;
        }
        if (type.IsValueType)
        {
            if (Plain(type)) return v;
            var boxed = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, boxed, map, false);
            return boxed;
        }
        if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Namespace?.StartsWith("System") == true) return v;
        var copy = RuntimeHelpers.GetUninitializedObject(type);
        map[v] = copy;
        CopyFields(v, copy, map, false);
        return copy;
    }

    static readonly Dictionary<Type, bool> plain = new();

    static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
        if (!t.IsValueType) return false;
        lock (plain)
            if (plain.TryGetValue(t, out var p)) return p;
        bool all = true;
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            all &= f.FieldType != t && Plain(f.FieldType);
        lock (plain) plain[t] = all;
        return all;
    }
}

public sealed class TextAsset : Object
{
    public TextAsset(string text) => this.text = text;
    public string text { get; }
}

public sealed class AssetBundle : Object
{
    static readonly Dictionary<string, (string name, Func<Dictionary<string, Object>> create)> registered = new();
    static readonly List<AssetBundle> open = new();
    Dictionary<string, Object> assets;

    public static void Register(string path, string bundleName, Func<Dictionary<string, Object>> create) =>
        registered[System.IO.Path.GetFullPath(path)] = (bundleName, create);

    /// <summary>
    /// Nothing is read from disk in this stub: only paths given to Register load, and their assets
    /// come from the registered factory, unlike Unity, which reads the bundle file at that path.
    /// </summary>
    public static AssetBundle LoadFromFile(string path)
    {
        if (!registered.TryGetValue(System.IO.Path.GetFullPath(path), out var entry) || open.Exists(b => b.name == entry.name))
            return null;
        var bundle = new AssetBundle { name = entry.name, assets = new(entry.create(), StringComparer.OrdinalIgnoreCase) };
        open.Add(bundle);
        return bundle;
    }

    public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => open.ToArray();

    public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var o) ? o as T : null;

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects)
            foreach (var o in assets.Values) DestroyImmediate(o);
        open.Remove(this);
        destroyed = true;
    }
}
