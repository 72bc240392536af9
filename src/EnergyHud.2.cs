/*
 * Shows an EnergyArc stretched over the stamina bar while an energy phase runs and hides it
 * otherwise. The arc is created lazily and rebuilt if a different stamina image is passed. Its
 * fill is the remaining time as a share of the current phase's length, green for boost and orange
 * for fatigue.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Energos
{
    internal static class EnergyHud
    {
        private static Image _stamina;
        private static EnergyArc _arc;

        internal static void Draw(Image stamina, EnergyPhase phase, double remaining, bool inTerminal)
        {
            // The arc is hidden rather than destroyed, so it can be reused when the next phase
            // starts.
            if (phase == EnergyPhase.None || inTerminal || stamina == null)
            {
                if (_arc != null && _arc.gameObject.activeSelf)
                {
                    _arc.gameObject.SetActive(false);
                }
                return;
            }
            if (_arc == null || _stamina != stamina)
            {
                Create(stamina);
            }
            EnergyArc arc = _arc;
            if (!arc.gameObject.activeSelf)
            {
                arc.gameObject.SetActive(true);
            }
            bool boost = phase == EnergyPhase.Boost;
            Color32 fill = boost ? new Color32(0x83, 0xdd, 0x41, 0xff) : new Color32(0xe9, 0x88, 0x2f, 0xff);
            double total = boost ? EnergyEffect.BoostSeconds : EnergyEffect.FatigueSeconds;
            // For example, boost with 5 s left fills 0.25, and fatigue with 30 s left fills 0.75.
            arc.SetTime((float)(remaining / total), fill);
        }

        private static void Create(Image stamina)
        {
            if (_arc != null)
            {
                // Only one arc is kept; the one tied to the old image is destroyed.
                Object.Destroy(_arc.gameObject);
            }
            _stamina = stamina;
            GameObject timer = new GameObject("Energos timer", typeof(RectTransform));
            RectTransform rect = (RectTransform)timer.transform;
            rect.SetParent(stamina.rectTransform, false);
            // Zero offsets with full anchors make the arc cover the stamina image exactly.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            _arc = timer.AddComponent<EnergyArc>();
            // The arc does not catch pointer input meant for other UI.
            _arc.raycastTarget = false;
        }
    }
}
