// Stands in for the game's API: the value types of namespace Mafi, plain and exact for whole percents.
using System;
using System.Collections.Generic;

namespace Mafi
{
    /// <summary>A percentage kept in hundredths of a percent; 100% is a fraction of 1.0.</summary>
    public readonly struct Percent : IEquatable<Percent>, IComparable<Percent>
    {
        internal readonly int Raw;
        internal Percent(int raw) { Raw = raw; }
        internal double Fraction => Raw / 10000.0;

        public static Percent Hundred => new Percent(10000);
        public static Percent Zero => new Percent(0);
        public static Percent FromDouble(double ratio) => new Percent((int)Math.Round(ratio * 10000));

        public float ToFloat() => (float)Fraction;
        public Fix32 ToFix32() => new Fix32(Fraction);
        public bool IsNearHundred => Math.Abs(Raw - 10000) < 50;
        public bool IsPositive => Raw > 0;
        public bool IsZero => Raw == 0;
        public Percent Clamp(Percent min, Percent max) => new Percent(Math.Clamp(Raw, min.Raw, max.Raw));
        public Fix32 Apply(int value) => new Fix32(value * Fraction);
        public string ToStringRounded() => $"{Math.Round(Raw / 100.0)}%";
        public override string ToString() => $"{Raw / 100.0:0.##}%";

        public static bool operator <(Percent a, Percent b) => a.Raw < b.Raw;
        public static bool operator >(Percent a, Percent b) => a.Raw > b.Raw;
        public static bool operator <=(Percent a, Percent b) => a.Raw <= b.Raw;
        public static bool operator >=(Percent a, Percent b) => a.Raw >= b.Raw;
        public static bool operator ==(Percent a, Percent b) => a.Raw == b.Raw;
        public static bool operator !=(Percent a, Percent b) => a.Raw != b.Raw;
        public static Percent operator -(Percent a, Percent b) => new Percent(a.Raw - b.Raw);
        public static Percent operator /(Percent a, Percent b) => FromDouble((double)a.Raw / b.Raw);
        public bool Equals(Percent other) => Raw == other.Raw;
        public int CompareTo(Percent other) => Raw.CompareTo(other.Raw);
        public override bool Equals(object obj) => obj is Percent p && Equals(p);
        public override int GetHashCode() => Raw;
    }

    public static class PercentExtensions
    {
        /// <summary>Whole percent: 250 is 250%.</summary>
        public static Percent Percent(this int wholePercent) => new Percent(wholePercent * 100);
        public static Percent Percent(this float percent) => new Percent((int)Math.Round(percent * 100.0));
    }

    public readonly struct Fix32 : IEquatable<Fix32>
    {
        internal readonly double Value;
        internal Fix32(double value) { Value = value; }

        /// <summary>
        /// Fix32 here wraps a double. The game's Fix32 is a fixed-point number, so results here can
        /// differ from the game's in the last digits.
        /// </summary>
        public static Fix32 FromFloat(float value) => new Fix32(value);
        public Fix32 Pow(Fix32 exponent) => new Fix32(Math.Pow(Value, exponent.Value));
        public int ToIntFloored() => (int)Math.Floor(Value);
        public int ToIntCeiled() => (int)Math.Ceiling(Value);
        public float ToFloat() => (float)Value;
        public Percent ToPercent() => Percent.FromDouble(Value);
        public static Fix32 operator *(Fix32 a, Fix32 b) => new Fix32(a.Value * b.Value);
        public static explicit operator Fix32(int value) => new Fix32(value);
        public bool Equals(Fix32 other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Fix32 f && Equals(f);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("0.###");
    }

    public readonly struct Quantity : IEquatable<Quantity>
    {
        public Quantity(int value) { Value = value; }
        public int Value { get; }
        public static Quantity Zero => new Quantity(0);
        public bool IsZero => Value == 0;
        public bool IsPositive => Value > 0;
        public Quantity ScaledBy(Percent percent) => new Quantity((int)Math.Round(Value * percent.Fraction));

        public static implicit operator PartialQuantity(Quantity q) => new PartialQuantity(q.Value);
        public static bool operator >=(Quantity a, Quantity b) => a.Value >= b.Value;
        public static bool operator <=(Quantity a, Quantity b) => a.Value <= b.Value;
        public static bool operator ==(Quantity a, Quantity b) => a.Value == b.Value;
        public static bool operator !=(Quantity a, Quantity b) => a.Value != b.Value;
        public bool Equals(Quantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Quantity q && Equals(q);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly struct PartialQuantity : IEquatable<PartialQuantity>
    {
        internal readonly double Value;
        internal PartialQuantity(double value) { Value = value; }

        public static PartialQuantity Zero => new PartialQuantity(0);
        public static PartialQuantity MaxValue => new PartialQuantity(int.MaxValue);
        public bool IsPositive => Value > 0;
        public PartialQuantity ScaledBy(Percent percent) => new PartialQuantity(Value * percent.Fraction);
        public PartialQuantity Clamp(PartialQuantity min, PartialQuantity max) => new PartialQuantity(Math.Clamp(Value, min.Value, max.Value));
        public string ToStringRounded(int decimals) => Math.Round(Value, decimals).ToString();

        public static PartialQuantity operator *(PartialQuantity a, Fix32 b) => new PartialQuantity(a.Value * b.Value);
        public static PartialQuantity operator *(Fix32 a, PartialQuantity b) => new PartialQuantity(a.Value * b.Value);
        public static PartialQuantity operator /(PartialQuantity a, int b) => new PartialQuantity(a.Value / b);
        public static bool operator <=(PartialQuantity a, PartialQuantity b) => a.Value <= b.Value;
        public static bool operator >=(PartialQuantity a, PartialQuantity b) => a.Value >= b.Value;
        public bool Equals(PartialQuantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PartialQuantity q && Equals(q);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("0.##");
    }

    /// <summary>A span of simulation ticks; the count may hold a part of a tick.</summary>
    public readonly struct Duration : IEquatable<Duration>
    {
        internal Duration(double ticks) { Ticks = ticks; }
        public double Ticks { get; }
        public static Duration FromTicks(int ticks) => new Duration(ticks);
        public Duration Min(Duration other) => other.Ticks < Ticks ? other : this;
        public static Duration operator +(Duration a, Duration b) => new Duration(a.Ticks + b.Ticks);
        public static bool operator <(Duration a, Duration b) => a.Ticks < b.Ticks;
        public static bool operator >(Duration a, Duration b) => a.Ticks > b.Ticks;
        public bool Equals(Duration other) => Ticks == other.Ticks;
        public override bool Equals(object obj) => obj is Duration d && Equals(d);
        public override int GetHashCode() => Ticks.GetHashCode();
        public override string ToString() => $"{Ticks:0.##} ticks";
    }

    public static class DurationExtensions
    {
        public static Duration Ticks(this int ticks) => Duration.FromTicks(ticks);
    }

    public readonly struct Electricity : IEquatable<Electricity>
    {
        public Electricity(int value) { Value = value; }
        public int Value { get; }
        public static Electricity Zero => new Electricity(0);
        public static bool operator >(Electricity a, Electricity b) => a.Value > b.Value;
        public static bool operator <(Electricity a, Electricity b) => a.Value < b.Value;
        public static bool operator <=(Electricity a, Electricity b) => a.Value <= b.Value;
        public static bool operator >=(Electricity a, Electricity b) => a.Value >= b.Value;
        public bool Equals(Electricity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Electricity e && Equals(e);
        public override int GetHashCode() => Value;
        public override string ToString() => $"{Value} kW";
    }

    public readonly struct Computing : IEquatable<Computing>
    {
        public Computing(int value) { Value = value; }
        public int Value { get; }
        public static Computing Zero => new Computing(0);
        public static bool operator >(Computing a, Computing b) => a.Value > b.Value;
        public static bool operator <(Computing a, Computing b) => a.Value < b.Value;
        public static bool operator <=(Computing a, Computing b) => a.Value <= b.Value;
        public static bool operator >=(Computing a, Computing b) => a.Value >= b.Value;
        public bool Equals(Computing other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Computing c && Equals(c);
        public override int GetHashCode() => Value;
        public override string ToString() => $"{Value} TF";
    }

    /// <summary>Unity points, the currency of boosts and discards.</summary>
    public readonly struct Upoints : IEquatable<Upoints>
    {
        internal readonly int Value;
        internal Upoints(int value) { Value = value; }
        public bool Equals(Upoints other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Upoints u && Equals(u);
        public override int GetHashCode() => Value;
        public override string ToString() => $"{Value} Unity";
    }

    public readonly struct ColorRgba
    {
        internal readonly int Rgb, Alpha;
        public ColorRgba(int rgb, int alpha) { Rgb = rgb; Alpha = alpha; }
    }

    public readonly struct NoneOption { }

    public static class Option
    {
        public static NoneOption None => default;
        public static Option<T> Create<T>(T value) where T : class => value == null ? Option<T>.None : Option<T>.Some(value);
    }

    public readonly struct Option<T> : IEquatable<Option<T>>
    {
        private Option(T value) { Value = value; HasValue = true; }
        public bool HasValue { get; }
        public T Value { get; }
        public static Option<T> None => default;
        public static Option<T> Some(T value) => new Option<T>(value);
        public static implicit operator Option<T>(T value) => value == null ? None : new Option<T>(value);
        public static implicit operator Option<T>(NoneOption none) => None;
        public bool Equals(Option<T> other) => HasValue == other.HasValue && EqualityComparer<T>.Default.Equals(Value, other.Value);
        public override bool Equals(object obj) => obj is Option<T> o && Equals(o);
        public override int GetHashCode() => HasValue ? Value.GetHashCode() : 0;
    }

    /// <summary>The game's log; the stand-in writes each line to standard output.</summary>
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine("[Info] " + message);
        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public static void Error(string message) => Console.WriteLine("[Error] " + message);
    }

    public enum RegistrationMode { AsSelf, AsEverything }

    /// <summary>Marks a class that the game creates once, through its resolver, when a game starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalDependencyAttribute : Attribute
    {
        public GlobalDependencyAttribute(RegistrationMode mode, bool a = false, bool b = false) { }
    }

    /// <summary>An event whose handlers are not saved with the game.</summary>
    public sealed class Event
    {
        private readonly List<Action> m_handlers = new List<Action>();
        public void AddNonSaveable<TOwner>(TOwner owner, Action handler) => m_handlers.Add(handler);
        internal void Invoke() { foreach (var h in m_handlers.ToArray()) h(); }
    }

    public sealed class Event<T1, T2>
    {
        private readonly List<Action<T1, T2>> m_handlers = new List<Action<T1, T2>>();
        public void AddNonSaveable<TOwner>(TOwner owner, Action<T1, T2> handler) => m_handlers.Add(handler);
        internal void Invoke(T1 a, T2 b) { foreach (var h in m_handlers.ToArray()) h(a, b); }
    }
}
