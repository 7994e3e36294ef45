// Stand-in for the maker's library VikingLib: the combat damage pipeline (no real library here).
using System;
using System.Collections.Generic;

namespace VikingLib.Combat
{
    public enum DamageType
    {
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit,
        Blunt,
        Slash,
        Pierce
    }

    public readonly struct FlatDamage
    {
        public float Amount { get; }
        public string Source { get; }
        public DamageType Type { get; }

        public FlatDamage(float amount, string source, DamageType type)
        {
            Amount = amount;
            Source = source;
            Type = type;
        }
    }

    public partial class DamageContext
    {
        private readonly List<FlatDamage> _flat = new();

        public Character Attacker { get; }
        public Character Target { get; }
        public HitData Hit { get; }
        public IReadOnlyList<FlatDamage> FlatAdditions => _flat;

        public DamageContext(Character attacker, Character target, HitData hit)
        {
            Attacker = attacker;
            Target = target;
            Hit = hit;
        }

        public void AddFlat(float amount, string source, DamageType type)
        {
            _flat.Add(new FlatDamage(amount, source, type));
        }
    }

    public static partial class DamagePipeline
    {
        private sealed class Handler
        {
            public int Priority;
            public int Order;
            public Action<DamageContext> Action;
        }

        private static readonly List<Handler> AttackerModifiers = new();
        private static readonly List<Handler> PostHitProcs = new();
        private static int _order;

        public static void RegisterAttackerModifier(int priority, Action<DamageContext> modifier) => Add(AttackerModifiers, priority, modifier);

        public static void RegisterPostHitProc(int priority, Action<DamageContext> proc) => Add(PostHitProcs, priority, proc);

        // Lower priority runs first; equal priorities run in registration order.
        private static void Add(List<Handler> list, int priority, Action<DamageContext> action)
        {
            list.Add(new Handler { Priority = priority, Order = _order++, Action = action });
            list.Sort((a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : a.Order.CompareTo(b.Order));
        }

        public static void Process(Character target, HitData hit, Action<HitData> apply)
        {
            var ctx = new DamageContext(hit.GetAttacker(), target, hit);
            foreach (Handler h in AttackerModifiers.ToArray())
            {
                h.Action(ctx);
            }
            foreach (FlatDamage flat in ctx.FlatAdditions)
            {
                switch (flat.Type)
                {
                    case DamageType.Fire: hit.m_damage.m_fire += flat.Amount; break;
                    case DamageType.Frost: hit.m_damage.m_frost += flat.Amount; break;
                    case DamageType.Lightning: hit.m_damage.m_lightning += flat.Amount; break;
                    case DamageType.Poison: hit.m_damage.m_poison += flat.Amount; break;
                    case DamageType.Spirit: hit.m_damage.m_spirit += flat.Amount; break;
                    case DamageType.Blunt: hit.m_damage.m_blunt += flat.Amount; break;
                    case DamageType.Slash: hit.m_damage.m_slash += flat.Amount; break;
                    case DamageType.Pierce: hit.m_damage.m_pierce += flat.Amount; break;
                }
            }
            apply(hit);
            foreach (Handler h in PostHitProcs.ToArray())
            {
                h.Action(ctx);
            }
        }
    }
}
