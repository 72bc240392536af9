// Stand-in for the Input System's InputAction: the host sets what the device gives, and the
// game reads it back with ReadValue.
namespace UnityEngine.InputSystem;

public sealed class InputAction(string name)
{
    public string name { get; } = name;
    /// <summary>The control's current value, as the host's device sets it.</summary>
    public object value { get; set; }
    public TValue ReadValue<TValue>() where TValue : struct => value is TValue read ? read : default;
}
