// Stands in for the game's API: localized text (plain English here) and the observers that keep the UI in sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ReadonlyCollections;

namespace Mafi.Localization
{
    /// <summary>
    /// Holds localized texts as plain strings: LocStr and LocStr1 keep the fixed English texts
    /// listed in Tr, and they become LocStrFormatted values, which compare and hash by their text
    /// and treat a null text as empty. Observer chains collect up to three value readers, or a list
    /// reader plus one value, on a registrar. Do or DoOnSync then adds one Syncable to the list
    /// kept for that registrar in a ConditionalWeakTable. Sync reads the values and compares them
    /// with the last ones read, using object.Equals on the tuple or the item sequence of a list
    /// copy. The action runs on the first sync, after Reset, or when the values differ.
    /// </summary>
    public readonly struct LocStrFormatted : IEquatable<LocStrFormatted>
    {
        internal readonly string Value;
        internal LocStrFormatted(string value) { Value = value ?? ""; }
        public static LocStrFormatted Empty => new LocStrFormatted("");
        public bool IsNotEmpty => !string.IsNullOrEmpty(Value);
        public bool Equals(LocStrFormatted other) => (Value ?? "") == (other.Value ?? "");
        public override bool Equals(object obj) => obj is LocStrFormatted l && Equals(l);
        public override int GetHashCode() => (Value ?? "").GetHashCode();
        public override string ToString() => Value ?? "";
    }

    public readonly struct LocStr
    {
        internal readonly string Text;
        internal LocStr(string text) { Text = text; }
        public static implicit operator LocStrFormatted(LocStr s) => new LocStrFormatted(s.Text);
        public LocStrFormatted AppendColon() => new LocStrFormatted(Text + ":");
        public LocStrFormatted AppendPer60() => new LocStrFormatted(Text + " / 60");
        public LocStrFormatted AppendAs60() => new LocStrFormatted(Text + " (60)");
        public override string ToString() => Text;
    }

    /// <summary>A text with one argument, written where {0} stands.</summary>
    public readonly struct LocStr1
    {
        internal readonly string Text;
        internal LocStr1(string text) { Text = text; }
        public LocStrFormatted Format(string arg) => new LocStrFormatted(string.Format(Text, arg));
    }

    public static class LocalizationExtensions
    {
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }

    public static class Tr
    {
        public static readonly LocStr EntityStatus__InvalidPlacement = new LocStr("Invalid placement");
        public static readonly LocStr EntityStatus__NoRecipe = new LocStr("No recipe");
        public static readonly LocStr1 EntityStatus__WorkingPartially = new LocStr1("Working partially {0}");
        public static readonly LocStr EntityStatus__WaitingForProductsTooltip = new LocStr("Waiting for products");
        public static readonly LocStr BoostMachine__Enable = new LocStr("Boost");
        public static readonly LocStr BoostMachine__Disable = new LocStr("Stop boost");
        public static readonly LocStr BoostMachine__Tooltip = new LocStr("Boosts the machine's speed for Unity");
        public static readonly LocStr RemoveProductsInBuffers__Tooltip = new LocStr("Discards products that no recipe uses");
        public static readonly LocStr RemoveProductsInBuffers__Title = new LocStr("Discard unused products");
        public static readonly LocStr Recipes__SetAction = new LocStr("Set recipes");
        public static readonly LocStr Recipes = new LocStr("Recipes");
        public static readonly LocStr Recipes__Tooltip = new LocStr("Recipes run in this order");
        public static readonly LocStr NoRecipesAssigned = new LocStr("No recipes assigned");
        public static readonly LocStr NotifyOnLowReserve = new LocStr("Notify on low reserve");
        public static readonly LocStr ReserveStatus = new LocStr("Reserve");
        public static readonly LocStr Statistics = new LocStr("Statistics");
        public static readonly LocStr GlobalMaintenanceDemand__Title = new LocStr("Maintenance demand");
        public static readonly LocStr GlobalMaintenanceStatus__Tooltip = new LocStr("Maintenance of the whole settlement");
        public static readonly LocStr EstimatedWaterYieldTitle = new LocStr("Estimated yield");
        public static readonly LocStr WaterStored = new LocStr("Water stored");
        public static readonly LocStr RainHarvester_FullStorage = new LocStr("Storage full");
        public static readonly LocStr RainHarvester_Collecting = new LocStr("Collecting");
        public static readonly LocStr RainHarvester_WaitingForRain = new LocStr("Waiting for rain");
        public static readonly LocStr TotalSettlementNeed = new LocStr("Settlement need");
        public static readonly LocStr InputsTitle = new LocStr("Inputs");
        public static readonly LocStr ConsumedLastMonth = new LocStr("Consumed last month");
        public static readonly LocStr TotalSettlementOutput = new LocStr("Settlement output");
        public static readonly LocStr Production = new LocStr("Production");
        public static readonly LocStr ProducedLastMonth = new LocStr("Produced last month");
    }
}

namespace Mafi.Core.Syncers
{
    /// <summary>Something that observers can be registered with; the game syncs them while the UI is shown.</summary>
    public interface IUpdaterRegistrar { }

    /// <summary>One registered observer: it reads its values and runs its action when they changed since the last sync.</summary>
    internal sealed class Syncable
    {
        private readonly Func<object> m_read;
        private readonly Func<object, object, bool> m_equal;
        private readonly Action<object> m_run;
        private bool m_hasLast;
        private object m_last;

        internal Syncable(Func<object> read, Func<object, object, bool> equal, Action<object> run) { m_read = read; m_equal = equal; m_run = run; }

        internal void Sync()
        {
            var value = m_read();
            if (m_hasLast && m_equal(m_last, value)) return;
            m_hasLast = true;
            m_last = value;
            m_run(value);
        }

        internal void Reset() => m_hasLast = false;

        private static readonly ConditionalWeakTable<IUpdaterRegistrar, List<Syncable>> s_registered = new ConditionalWeakTable<IUpdaterRegistrar, List<Syncable>>();
        internal static List<Syncable> Of(IUpdaterRegistrar registrar) => s_registered.GetOrCreateValue(registrar);
        internal static void Add(IUpdaterRegistrar registrar, Func<object> read, Func<object, object, bool> equal, Action<object> run) => Of(registrar).Add(new Syncable(read, equal, run));
    }

    public static class SyncerExtensions
    {
        public static Observer<T> Observe<T>(this IUpdaterRegistrar registrar, Func<T> value) => new Observer<T>(registrar, value);
        public static IndexableObserver<T> ObserveIndexable<T>(this IUpdaterRegistrar registrar, Func<IIndexable<T>> values) => new IndexableObserver<T>(registrar, values);
    }

    public sealed class Observer<T1>
    {
        private readonly IUpdaterRegistrar m_registrar;
        private readonly Func<T1> m_v1;
        internal Observer(IUpdaterRegistrar registrar, Func<T1> v1) { m_registrar = registrar; m_v1 = v1; }
        public Observer<T1, T2> Observe<T2>(Func<T2> v2) => new Observer<T1, T2>(m_registrar, m_v1, v2);
        public void Do(Action<T1> action) => Syncable.Add(m_registrar, () => m_v1(), Equals, v => action((T1)v));
        public void DoOnSync(Action<T1> action) => Do(action);
    }

    public sealed class Observer<T1, T2>
    {
        private readonly IUpdaterRegistrar m_registrar;
        private readonly Func<T1> m_v1;
        private readonly Func<T2> m_v2;
        internal Observer(IUpdaterRegistrar registrar, Func<T1> v1, Func<T2> v2) { m_registrar = registrar; m_v1 = v1; m_v2 = v2; }
        public Observer<T1, T2, T3> Observe<T3>(Func<T3> v3) => new Observer<T1, T2, T3>(m_registrar, m_v1, m_v2, v3);
        public void Do(Action<T1, T2> action) => Syncable.Add(m_registrar, () => (m_v1(), m_v2()), Equals, v => { var t = ((T1, T2))v; action(t.Item1, t.Item2); });
    }

    public sealed class Observer<T1, T2, T3>
    {
        private readonly IUpdaterRegistrar m_registrar;
        private readonly Func<T1> m_v1;
        private readonly Func<T2> m_v2;
        private readonly Func<T3> m_v3;
        internal Observer(IUpdaterRegistrar registrar, Func<T1> v1, Func<T2> v2, Func<T3> v3) { m_registrar = registrar; m_v1 = v1; m_v2 = v2; m_v3 = v3; }
        public void Do(Action<T1, T2, T3> action) => Syncable.Add(m_registrar, () => (m_v1(), m_v2(), m_v3()), Equals, v => { var t = ((T1, T2, T3))v; action(t.Item1, t.Item2, t.Item3); });
    }

    /// <summary>Observes the items of a list; the action gets a copy taken at the sync.</summary>
    public sealed class IndexableObserver<T>
    {
        private readonly IUpdaterRegistrar m_registrar;
        private readonly Func<IIndexable<T>> m_values;
        internal IndexableObserver(IUpdaterRegistrar registrar, Func<IIndexable<T>> values) { m_registrar = registrar; m_values = values; }
        internal static Lyst<T> Copy(IIndexable<T> values) { var copy = new Lyst<T>(); foreach (var v in values) copy.Add(v); return copy; }
        internal static bool SameItems(Lyst<T> a, Lyst<T> b) => a.SequenceEqual(b);
        public IndexableObserver<T, T2> Observe<T2>(Func<T2> v2) => new IndexableObserver<T, T2>(m_registrar, m_values, v2);
        public void Do(Action<Lyst<T>> action) => Syncable.Add(m_registrar, () => Copy(m_values()), (a, b) => SameItems((Lyst<T>)a, (Lyst<T>)b), v => action((Lyst<T>)v));
    }

    public sealed class IndexableObserver<T, T2>
    {
        private readonly IUpdaterRegistrar m_registrar;
        private readonly Func<IIndexable<T>> m_values;
        private readonly Func<T2> m_v2;
        internal IndexableObserver(IUpdaterRegistrar registrar, Func<IIndexable<T>> values, Func<T2> v2) { m_registrar = registrar; m_values = values; m_v2 = v2; }
        public void DoOnSync(Action<Lyst<T>, T2> action) => Syncable.Add(m_registrar,
            () => (IndexableObserver<T>.Copy(m_values()), m_v2()),
            (a, b) => IndexableObserver<T>.SameItems((((Lyst<T>, T2))a).Item1, (((Lyst<T>, T2))b).Item1) && Equals((((Lyst<T>, T2))a).Item2, (((Lyst<T>, T2))b).Item2),
            v => { var t = ((Lyst<T>, T2))v; action(t.Item1, t.Item2); });
    }
}
