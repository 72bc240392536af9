// Stand-in for Unity Netcode for GameObjects in one process: the local peer is the host unless a
// test says otherwise, spawning wakes network behaviours and links their variables, and a network
// variable checks its write permission and fires OnValueChanged(previous, current) on a change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkVariableReadPermission { Everyone, Owner }

public enum NetworkVariableWritePermission { Everyone, Server, Owner }

public readonly struct NetworkTime(double time)
{
    public double Time { get; } = time;
}

public sealed class NetworkManager : MonoBehaviour
{
    internal readonly List<GameObject> prefabs = [];
    public static NetworkManager Singleton { get; private set; }
    /// <summary>
    /// Both IsServer and LocalClientId can be set here, so a test can act as a client; in Netcode
    /// for GameObjects they are read-only and follow how the manager was started.
    /// </summary>
    public bool IsServer { get; set; } = true;
    public ulong LocalClientId { get; set; }
    /// <summary>The server's clock, which in one process is the host's frame time.</summary>
    public NetworkTime ServerTime => new(UnityEngine.Time.timeAsDouble);
    public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);
    private void Awake() => Singleton = this;
}

public sealed class NetworkObject : MonoBehaviour
{
    public bool IsSpawned { get; private set; }
    public ulong OwnerClientId { get; set; }
    public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;

    public void Spawn()
    {
        if (!NetworkManager.Singleton.prefabs.Contains(gameObject.source)) throw new InvalidOperationException($"{gameObject.name} is not made from a registered network prefab.");
        IsSpawned = true;
        foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
        {
            foreach (FieldInfo field in Fields(behaviour.GetType())) ((NetworkVariableBase)field.GetValue(behaviour)).behaviour = behaviour;
            behaviour.OnNetworkSpawn();
        }
    }

    public void Despawn(bool destroy = true)
    {
        foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkDespawn();
        IsSpawned = false;
        if (destroy) Destroy(gameObject);
    }

    private static IEnumerable<FieldInfo> Fields(Type type) => type == typeof(NetworkBehaviour) ? []
        : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(field => typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType)).Concat(Fields(type.BaseType));
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
}

public abstract class NetworkVariableBase
{
    internal NetworkBehaviour behaviour;
}

public sealed class NetworkVariable<T> : NetworkVariableBase
{
    private readonly NetworkVariableWritePermission writePerm;
    private T _value;

    public NetworkVariable(T value = default,
        NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
    {
        _value = value;
        this.writePerm = writePerm;
    }

    public delegate void OnValueChangedDelegate(T previousValue, T newValue);
    public OnValueChangedDelegate OnValueChanged;

    public T Value
    {
        get => _value;
        set
        {
            if (behaviour != null && behaviour.IsSpawned && !CanWrite) throw new InvalidOperationException($"Client {NetworkManager.Singleton.LocalClientId} may not write a {writePerm}-written variable.");
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            T previous = _value;
            _value = value;
            OnValueChanged?.Invoke(previous, value);
        }
    }

    private bool CanWrite => writePerm switch
    {
        NetworkVariableWritePermission.Server => NetworkManager.Singleton.IsServer,
        NetworkVariableWritePermission.Owner => behaviour.IsOwner,
        _ => true
    };
}
