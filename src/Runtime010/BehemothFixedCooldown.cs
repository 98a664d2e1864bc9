/*
 * Holds a cooldown length in seconds, fixed at construction.
 */
namespace NormeRix.Behemoth.Runtime010 {
internal sealed class BehemothFixedCooldown {internal float Value{get;}internal BehemothFixedCooldown(float seconds)=>Value=seconds;}
}
