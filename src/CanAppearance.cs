/*
 * The can's look. A model child carries the can mesh, a blank placeholder since no art ships
 * with the plug-in, and the lid parts built once from PullTabMesh: the pull tab, turned by its
 * angle, and the dark opening, shown only once the can is open. While held, the model moves from
 * the hand toward a drinking pose before the camera; at rest it returns to its place on the can.
 * The sounds are blank, silent placeholder clips for the same reason.
 */
using UnityEngine;

namespace Energos;

internal sealed class CanAppearance : MonoBehaviour
{
    private const float LidHeight = 0.122f;
    /// <summary>
    /// The drinking pose sits just below and before the camera, tipped toward it by 60° at the
    /// start of the sip and a further 8° each second as the can empties.
    /// </summary>
    private static readonly Vector3 MouthOffset = new(0f, -0.06f, 0.12f);
    private const float DrinkTilt = 60f;
    private const float TiltPerSecond = 8f;
    private Transform _model;
    private Transform _tab;
    private GameObject _opening;
    private Transform Model => _model ??= Build();

    internal static class Assets
    {
        internal static readonly AudioClip SipSound = Silent("Energos sip");
        internal static readonly AudioClip OpenSound = Silent("Energos open");
        internal static readonly AudioClip BurpSound = Silent("Energos burp");

        private static AudioClip Silent(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
    }

    internal void MoveLid(bool opened, float tabAngle)
    {
        _ = Model;
        _tab.localRotation = Quaternion.Euler(-tabAngle, 0f, 0f);
        if (_opening.activeSelf != opened) _opening.SetActive(opened);
    }

    internal void HoldAt(Vector3 position, Transform camera, float blend, float age)
    {
        Vector3 mouth = camera.position + camera.rotation * MouthOffset;
        Quaternion tipped = camera.rotation * Quaternion.Euler(-(DrinkTilt + TiltPerSecond * age), 0f, 0f);
        Model.position = Vector3.Lerp(position, mouth, blend);
        Model.rotation = Quaternion.Slerp(transform.rotation, tipped, blend);
    }

    internal void RestoreWorldPose()
    {
        Model.localPosition = Vector3.zero;
        Model.localRotation = Quaternion.identity;
    }

    private Transform Build()
    {
        Transform model = Part("Energos can", transform, new Mesh { name = "Energos can (placeholder)" });
        _tab = Part("Energos pull tab", model, PullTabMesh.Create());
        _opening = Part("Energos dark opening", model, PullTabMesh.CreateOpening()).gameObject;
        _tab.localPosition = _opening.transform.localPosition = Vector3.up * LidHeight;
        return model;
    }

    private static Transform Part(string name, Transform parent, Mesh mesh)
    {
        GameObject part = new(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.GetComponent<MeshFilter>().mesh = mesh;
        part.transform.SetParent(parent, false);
        return part.transform;
    }
}
