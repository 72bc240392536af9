/*
 * The stages of a can's use, in order: sealed as spawned, open, being drunk, then empty.
 */
namespace Energos;

internal enum CanStage
{
    Sealed,
    Open,
    Drinking,
    Empty
}
