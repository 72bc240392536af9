/*
 * The phases of the energy effect: none running, the sprint boost, then the fatigue after it.
 */
namespace Energos;

internal enum EnergyPhase
{
    None,
    Boost,
    Fatigue
}
