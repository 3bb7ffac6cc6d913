// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour lifecycle, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool activeField = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Attach(new Transform());
        foreach (var t in components) AddComponent(t);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf => activeField;
    public bool activeInHierarchy => !destroyed && activeField && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeField == value) return;
        activeField = value;
        RefreshTree();
    }

    internal void RefreshTree()
    {
        foreach (var c in components.ToArray())
            if (c is MonoBehaviour m) m.Refresh();
        foreach (var child in transform.children.ToArray()) child.gameObject.RefreshTree();
    }

    void Attach(Component c)
    {
        c.go = this;
        if (c is Transform) components.Insert(0, c);
        else components.Add(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) return transform;
        if (type == typeof(RectTransform))
        {
            if (transform is RectTransform rt) return rt;
            var old = transform;
            var t = new RectTransform();
            t.CopyLocal(old);
            components.RemoveAt(0);
            Attach(t);
            t.SetParent(old.parentT, false);
            old.SetParent(null, false);
            foreach (var child in old.children.ToArray()) child.SetParent(t, false);
            old.destroyed = true;
            return t;
        }
        if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) AddComponent(typeof(RectTransform));
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c is MonoBehaviour m)
        {
            FrameLoop.behaviours.Add(m);
            m.Refresh();
        }
        return c;
    }

    public T GetComponent<T>() => components.Find(c => c is T) is T found ? found : default;
    public T[] GetComponents<T>() => components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (var c in components)
            if (c is T t) found.Add(t);
        foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
    }

    internal override void Kill()
    {
        foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
        foreach (var c in components.ToArray()) c.Kill();
        transform.SetParent(null, false);
        transform.destroyed = destroyed = true;
    }
}

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }

    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

    internal override void Kill()
    {
        // Destroying a Transform on its own is silently ignored here, while Unity refuses it with
        // an error. In both, the Transform only goes away with its GameObject.
        if (this is Transform && !go.destroyed) return;
        go.components.Remove(this);
        destroyed = true;
    }
}

public class Behaviour : Component
{
    internal bool enabledField = true;

    public bool enabled
    {
        get => enabledField;
        set
        {
            enabledField = value;
            (this as MonoBehaviour)?.Refresh();
        }
    }

    public bool isActiveAndEnabled => enabledField && go.activeInHierarchy;
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal int frame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    // Runs to the next plain yield (a frame's wait); a yielded IEnumerator runs nested to its end first.
    internal bool Advance()
    {
        frame = Time.frameCount;
        try
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else return true;
            }
        }
        catch (Exception e)
        {
            // Writes the exception to standard error, where Unity would report it through
            // Debug.LogException. In both, the coroutine stops.
            Console.Error.WriteLine($"Exception in a coroutine of {owner.GetType().Name}: {e}");
        }
        owner.running.Remove(this);
        return false;
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started, enabledCalled;
    internal readonly List<Coroutine> running = new();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    internal void Call(string method)
    {
        var key = (GetType(), method);
        if (!methods.TryGetValue(key, out var m))
        {
            for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            methods[key] = m;
        }
        if (m == null) return;
        try
        {
            var result = m.Invoke(this, null);
            if (result is IEnumerator routine) StartCoroutine(routine);
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine($"Exception in {GetType().Name}.{method}: {e.InnerException}");
        }
    }

    // Brings Awake / OnEnable / OnDisable up to date with the object's activation and `enabled`.
    internal void Refresh()
    {
        if (destroyed) return;
        bool active = go.activeInHierarchy;
        if (active && !awoken)
        {
            awoken = true;
            Call("Awake");
            if (destroyed) return;
        }
        bool on = active && enabledField;
        if (on != enabledCalled)
        {
            enabledCalled = on;
            Call(on ? "OnEnable" : "OnDisable");
        }
        if (!active) StopAllCoroutines();
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // On an inactive object this returns null silently. Unity also returns null, but logs an
        // error that the coroutine could not be started.
        if (!go.activeInHierarchy) return null;
        var c = new Coroutine(this, routine);
        running.Add(c);
        c.Advance();
        return c;
    }

    public void StopCoroutine(Coroutine routine) => running.Remove(routine);
    public void StopAllCoroutines() => running.Clear();

    internal override void Kill()
    {
        if (enabledCalled)
        {
            enabledCalled = false;
            Call("OnDisable");
        }
        if (awoken) Call("OnDestroy");
        running.Clear();
        FrameLoop.behaviours.Remove(this);
        base.Kill();
    }
}

public static class FrameLoop
{
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Object> doomed = new();

    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        var live = behaviours.ToArray();
        foreach (var b in live)
            if (!b.started && !b.destroyed && b.enabledCalled)
            {
                b.started = true;
                b.Call("Start");
            }
        foreach (var b in live)
            if (b.started && !b.destroyed && b.enabledCalled) b.Call("Update");
        foreach (var b in live)
            foreach (var c in b.running.ToArray())
                if (c.frame < Time.frameCount && b.running.Contains(c)) c.Advance();
        var dying = doomed.ToArray();
        doomed.Clear();
        foreach (var o in dying) Object.DestroyImmediate(o);
    }

    public static void Run(int frames, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Step(deltaTime);
    }

    public static bool RunUntil(Func<bool> done, int maxFrames = 10000, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            Step(deltaTime);
        }
        return done();
    }
}

public static class Time
{
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    /// <summary>
    /// Time.time and Time.deltaTime always equal their unscaled values here, because the stub has
    /// no Time.timeScale. In Unity they are scaled by it.
    /// </summary>
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = deltaTime = dt;
        unscaledTime += dt;
        time += dt;
    }
}

public static class Application
{
    public static bool QuitRequested { get; private set; }
    /// <summary>
    /// Only records the request. In Unity, Application.Quit closes a built player.
    /// </summary>
    public static void Quit() => QuitRequested = true;
}
