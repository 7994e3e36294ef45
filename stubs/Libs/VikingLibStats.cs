// Stand-in for the maker's library VikingLib: per-character stat modifiers (no real library here).
using System.Collections.Generic;

namespace VikingLib.Stats
{
    public enum CharacterStats
    {
        ResistancePhysical,
        ResistanceElemental,
        ResistancePoison,
        ResistanceSpirit,
        MonsterDropYield,
        ForagingYield,
        MiningYield,
        WoodcuttingYield,
        AttackSpeed,
        DamageMelee,
        DamagePhysical,
        DamageElemental,
        ShipSailSpeed,
        HealthRegen,
        StaminaRegen
    }

    public partial class StatModifier
    {
        public CharacterStats Stat { get; }
        public float Value { get; }
        public string Source { get; }
        public string OwnerKey { get; }

        private StatModifier(CharacterStats stat, float value, string source, string ownerKey)
        {
            Stat = stat;
            Value = value;
            Source = source;
            OwnerKey = ownerKey;
        }

        public static StatModifier Multiplier(CharacterStats stat, float value, string source, string ownerKey = null)
        {
            return new StatModifier(stat, value, source, ownerKey);
        }
    }

    public static partial class CharacterStatManager
    {
        private static readonly Dictionary<Character, List<StatModifier>> Modifiers = new(ReferenceEqualityComparer.Instance);

        public static void AddModifier(Character character, StatModifier modifier)
        {
            if ((object)character == null || modifier == null)
            {
                return;
            }
            if (!Modifiers.TryGetValue(character, out List<StatModifier> list))
            {
                list = new List<StatModifier>();
                Modifiers[character] = list;
            }
            list.Add(modifier);
        }

        public static void RemoveModifiersByOwner(Character character, string ownerKey)
        {
            if ((object)character != null && Modifiers.TryGetValue(character, out List<StatModifier> list))
            {
                list.RemoveAll(m => m.OwnerKey == ownerKey);
            }
        }

        public static IReadOnlyList<StatModifier> GetModifiers(Character character)
        {
            return (object)character != null && Modifiers.TryGetValue(character, out List<StatModifier> list)
                ? list.ToArray()
                : System.Array.Empty<StatModifier>();
        }

        // Product of every multiplier on this stat; 1 when there is none.
        public static float GetMultiplier(Character character, CharacterStats stat)
        {
            float result = 1f;
            foreach (StatModifier m in GetModifiers(character))
            {
                if (m.Stat == stat)
                {
                    result *= m.Value;
                }
            }
            return result;
        }
    }
}
