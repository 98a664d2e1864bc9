/*
 * Holds an owner's stat bonuses by value. Same compares every field by exact float equality, so a
 * NaN field makes even identical copies unequal.
 */
using R2API; using RoR2;

namespace NormeRix.Behemoth
{
  public struct BehemothOwnerBonuses
  {
    public float Level, Health, Damage, Armor, Shield, Regen, Crit, AttackSpeed, MoveSpeed, CritDamage;
    public bool Same(BehemothOwnerBonuses b)
    {
      return Level == b.Level && Health == b.Health && Damage == b.Damage && Armor == b.Armor && Shield == b.Shield && Regen == b.Regen && Crit == b.Crit && AttackSpeed == b.AttackSpeed && MoveSpeed == b.MoveSpeed && CritDamage == b.CritDamage;
    }
  }

}
