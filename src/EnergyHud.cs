/*
 * Shows the effect as an arc child of the stamina image, hidden when no effect runs or a terminal
 * is open. The fill is the remaining fraction of the current phase, so a boost with 5 s left draws
 * 0.25.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Energos;

internal static class EnergyHud
{
    private static Image _stamina;
    private static EnergyArc _arc;

    internal static void Draw(Image stamina, EnergyPhase phase, double remaining, bool inTerminal)
    {
        if (phase == EnergyPhase.None || inTerminal || stamina == null)
        {
            if (_arc != null && _arc.gameObject.activeSelf) _arc.gameObject.SetActive(false);
            return;
        }
        // The arc is rebuilt when the stamina image changes, so it never stays attached to a
        // replaced image.
        if (_arc == null || _stamina != stamina) Create(stamina);
        if (!_arc.gameObject.activeSelf) _arc.gameObject.SetActive(true);
        bool boost = phase == EnergyPhase.Boost;
        Color32 fill = boost ? new Color32(131, 221, 65, 255) : new Color32(233, 136, 47, 255);
        double total = boost ? EnergyEffect.BoostSeconds : EnergyEffect.FatigueSeconds;
        _arc.SetTime((float)(remaining / total), fill);
    }

    private static void Create(Image stamina)
    {
        if (_arc != null) UnityEngine.Object.Destroy(_arc.gameObject);
        _stamina = stamina;
        GameObject surface = new("Energos timer", typeof(RectTransform));
        RectTransform rect = (RectTransform)surface.transform;
        rect.SetParent(stamina.rectTransform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        _arc = surface.AddComponent<EnergyArc>();
        // Ignores raycasts so the overlay never blocks UI input.
        _arc.raycastTarget = false;
    }
}
