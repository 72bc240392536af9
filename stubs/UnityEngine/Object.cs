// Stand-in for Unity's Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject: a scene of live objects with components, Awake on AddComponent, and
// Instantiate copying a prefab's public fields before the copies wake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Tracks live objects in a static list that every find reads. Destroy here drops the object's
/// whole tree from that list at once, whereas Unity destroys objects at the end of the current
/// frame.
/// </summary>
public class Object
{
    public virtual string name { get; set; } = "";

    public static void Destroy(Object target)
    {
        GameObject gone = target as GameObject ?? (target as Component)?.gameObject;
        if (gone == null) return;
        gone.transform.SetParent(null);
        foreach (Transform part in gone.GetComponentsInChildren<Transform>(true)) GameObject.Live.Remove(part.gameObject);
    }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Copy(original, null);
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        // Awake runs here on every copied component, inactive ones included, whereas Unity runs
        // Awake only on objects active in the hierarchy.
        foreach (Component part in copy.GetComponentsInChildren<Component>(true)) part.Wake();
        return copy;
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.Live.Where(item => item.activeInHierarchy).SelectMany(item => item.Components).OfType<T>().ToArray();

    private static GameObject Copy(GameObject original, Transform parent)
    {
        GameObject copy = new(parent == null ? original.name + "(Clone)" : original.name) { source = original };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        foreach (Component part in original.Components.Where(part => part is not Transform))
        {
            Component clone = copy.Attach(part.GetType());
            // Only public, writable fields are copied, and references to parts of the prefab are
            // not redirected to the clone. Unity also copies serialized private fields and remaps
            // references inside the instantiated tree.
            for (Type type = part.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(field => !field.IsInitOnly))
                    field.SetValue(clone, field.GetValue(part));
        }
        foreach (Transform child in original.transform.children) Copy(child.gameObject, copy.transform);
        copy.SetActive(original.activeSelf);
        return copy;
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> Live = [];
    internal readonly List<Component> Components = [];
    /// <summary>The prefab this object was instantiated from, if any.</summary>
    internal GameObject source;
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        Live.Add(this);
        foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
    }

    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component part = Attach(type);
        part.Wake();
        return part;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        !includeInactive && !activeInHierarchy ? []
            : Components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    internal Component Attach(Type type)
    {
        Component part = (Component)Activator.CreateInstance(type, true);
        part.owner = this;
        Components.Add(part);
        return part;
    }
}

public class Component : Object
{
    internal GameObject owner;
    public GameObject gameObject => owner;
    public override string name { get => owner.name; set => owner.name = value; }
    public Transform transform => owner.transform;
    public T GetComponent<T>() => owner.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

    internal void Wake() => Invoke("Awake");

    /// <summary>Calls a Unity message such as Awake or Update when this type declares one.</summary>
    internal void Invoke(string message)
    {
        for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            method.Invoke(this, null);
            return;
        }
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}
