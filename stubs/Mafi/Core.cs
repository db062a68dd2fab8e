// Stands in for the game's API: collections, the resolver, mods, events, input, properties, entities and prototypes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace Mafi
{
    /// <summary>Holds the game's services and builds classes from them.</summary>
    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public T Resolve<T>() => (T)Resolve(typeof(T));

        internal void Register(object instance, params Type[] asTypes)
        {
            m_instances[instance.GetType()] = instance;
            foreach (var t in asTypes) m_instances[t] = instance;
        }

        /// <summary>A registered instance, else a new one whose constructor parameters are resolved.</summary>
        internal object Resolve(Type type)
        {
            if (m_instances.TryGetValue(type, out var instance)) return instance;
            var ctor = type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .OrderByDescending(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    /// <summary>
    /// This builder has no members, so a mod's RegisterDependencies cannot register anything
    /// through it, unlike the game's builder, which collects the dependencies that the resolver
    /// later provides.
    /// </summary>
    public sealed class DependencyResolverBuilder { }

    public readonly struct VersionSlim { }

    public sealed class AllImplementationsOf<T>
    {
        public AllImplementationsOf(IEnumerable<T> implementations) { Implementations = implementations.ToArray(); }
        public IEnumerable<T> Implementations { get; }
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public bool TryRemove(TKey key, out TValue value) => Remove(key, out value);
    }

    public class Set<T> : HashSet<T>
    {
        public bool IsNotEmpty => Count > 0;
    }

    /// <summary>A growable list over a backing array.</summary>
    public class Lyst<T> : IIndexable<T>
    {
        private T[] m_items = new T[4];
        public int Count { get; private set; }
        public bool IsNotEmpty => Count > 0;
        internal T this[int index] => m_items[index];

        internal void Add(T item)
        {
            if (Count == m_items.Length) Array.Resize(ref m_items, Count * 2);
            m_items[Count++] = item;
        }

        public Lyst<T> ClearAndReturn()
        {
            Array.Clear(m_items);
            Count = 0;
            return this;
        }

        internal void RemoveAt(int index)
        {
            Array.Copy(m_items, index + 1, m_items, index, Count - index - 1);
            m_items[--Count] = default;
        }

        internal void Insert(int index, T item)
        {
            Add(item);
            Array.Copy(m_items, index, m_items, index + 1, Count - index - 1);
            m_items[index] = item;
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Mafi.Collections.ReadonlyCollections
{
    public interface IIndexable<out T> : IEnumerable<T> { }
}

namespace Mafi.Collections.ImmutableCollections { internal static class NamespaceMarker { } }
namespace Mafi.Core.Buildings.Assemblers { internal static class NamespaceMarker { } }
namespace Mafi.Core.Buildings.Offices { internal static class NamespaceMarker { } }
namespace Mafi.Core.EntityUpkeep { internal static class NamespaceMarker { } }
namespace Mafi.Core.PropertiesSystem { internal static class NamespaceMarker { } }
namespace Mafi.Core.SimLoop { internal static class NamespaceMarker { } }

namespace Mafi.Core
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        public EntityId(int value) { Value = value; }
        public int Value { get; }
        public bool IsValid => Value > 0;
        public static EntityId Invalid => new EntityId(0);
        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;
        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId e && Equals(e);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public static class IdsCore
    {
        public static class PropertyIds
        {
            public static readonly PropertiesDb.PropertyId<Percent> FarmYieldMultiplier = new PropertiesDb.PropertyId<Percent>("FarmYieldMultiplier");
        }
    }
}

namespace Mafi.Core.Mods
{
    public interface IConfig { }

    public interface IMod : IDisposable
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig);
    }

    public sealed class ModManifest
    {
        internal ModManifest(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
        public string RootDirectoryPath { get; }
    }

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { }
    }

    /// <summary>
    /// This registrator has no members, so a mod's RegisterPrototypes cannot add prototypes through
    /// it, unlike the game's registrator, which registers them into the prototypes database.
    /// </summary>
    public sealed class ProtoRegistrator { }
}

namespace Mafi.Core.Game
{
    public sealed class GameNameConfig
    {
        internal GameNameConfig(string gameName) { GameName = gameName; }
        public string GameName { get; }
    }
}

namespace Mafi.Core.GameLoop
{
    public interface IGameLoopEvents
    {
        void RegisterInitState(object owner, Action callback);
    }

    internal sealed class GameLoopEvents : IGameLoopEvents
    {
        private readonly List<Action> m_initState = new List<Action>();
        public void RegisterInitState(object owner, Action callback) => m_initState.Add(callback);
        internal void RunInitState() { foreach (var c in m_initState.ToArray()) c(); }
    }
}

namespace Mafi.Core.Simulation
{
    public sealed class SimLoopEvents
    {
        public Event BeforeSave { get; } = new Event();
    }
}

namespace Mafi.Core.Input
{
    public interface IInputScheduler
    {
        void ScheduleInputCmd<TCmd>(TCmd cmd);
    }

    /// <summary>A command that the game carries out when it processes its input queue.</summary>
    internal interface IGameCommand
    {
        void Apply(IEntitiesManager entities);
    }

    internal sealed class InputScheduler : IInputScheduler
    {
        internal readonly Queue<object> Pending = new Queue<object>();
        internal readonly List<object> Processed = new List<object>();
        public void ScheduleInputCmd<TCmd>(TCmd cmd) => Pending.Enqueue(cmd);

        internal void ProcessAll(IEntitiesManager entities)
        {
            while (Pending.Count > 0)
            {
                var cmd = Pending.Dequeue();
                (cmd as IGameCommand)?.Apply(entities);
                Processed.Add(cmd);
            }
        }
    }
}

namespace Mafi.Core.PropertiesDb
{
    public sealed class PropertyId<T>
    {
        internal PropertyId(string name) { Name = name; }
        internal string Name { get; }
    }

    public sealed class PropertyModifier<T>
    {
        internal PropertyModifier(T value, string name, string group) { Value = value; Name = name; Group = group; }
        internal T Value { get; }
        internal string Name { get; }
        internal string Group { get; }
    }

    public static class PropertyModifiers
    {
        public static PropertyModifier<Percent> Delta(Percent delta, string name, string group) => new PropertyModifier<Percent>(delta, name, group);
    }

    public interface IProperty<T>
    {
        void AddModifier(PropertyModifier<T> modifier);
        void RemoveModifier(PropertyModifier<T> modifier);
    }

    /// <summary>A percent property whose value is its base plus every delta modifier on it.</summary>
    internal sealed class PercentProperty : IProperty<Percent>
    {
        internal readonly Percent Base;
        internal readonly List<PropertyModifier<Percent>> Modifiers = new List<PropertyModifier<Percent>>();
        internal PercentProperty(Percent baseValue) { Base = baseValue; }
        internal Percent Value => new Percent(Base.Raw + Modifiers.Sum(m => m.Value.Raw));
        public void AddModifier(PropertyModifier<Percent> modifier) => Modifiers.Add(modifier);
        public void RemoveModifier(PropertyModifier<Percent> modifier) => Modifiers.Remove(modifier);
    }

    public interface IPropertiesDb
    {
        IProperty<T> GetProperty<T>(PropertyId<T> id);
    }

    internal sealed class PropertiesDb : IPropertiesDb
    {
        private readonly Dictionary<object, object> m_properties = new Dictionary<object, object>();
        internal void Add<T>(PropertyId<T> id, IProperty<T> property) => m_properties[id] = property;
        public IProperty<T> GetProperty<T>(PropertyId<T> id) => (IProperty<T>)m_properties[id];
    }
}

namespace Mafi.Core.Entities
{
    public interface IEntity
    {
        EntityId Id { get; }
    }

    public interface IStaticEntity : IEntity { }

    public interface IUpgradableEntity { }

    public interface IEntityProto { }

    public interface IEntityWithSimUpdate
    {
        void SimUpdate();
    }

    public interface IEntitiesManager
    {
        bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity;
        Event<IUpgradableEntity, IEntityProto> OnUpgradeJustPerformed { get; }
    }

    internal sealed class EntitiesManager : IEntitiesManager
    {
        internal readonly Dictionary<EntityId, IEntity> Entities = new Dictionary<EntityId, IEntity>();
        public Event<IUpgradableEntity, IEntityProto> OnUpgradeJustPerformed { get; } = new Event<IUpgradableEntity, IEntityProto>();

        public bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity
        {
            entity = Entities.TryGetValue(id, out var e) ? e as T : null;
            return entity != null;
        }
    }

    /// <summary>Turns an entity off, or back on.</summary>
    public sealed class ToggleEnabledCmd : Input.IGameCommand
    {
        internal readonly EntityId EntityId;
        public ToggleEnabledCmd(EntityId entityId) { EntityId = entityId; }

        void Input.IGameCommand.Apply(IEntitiesManager entities)
        {
            if (entities.TryGetEntity(EntityId, out Factory.Machines.Machine machine)) machine.IsEnabled = !machine.IsEnabled;
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public interface IProductBuffer
    {
        Products.ProductProto Product { get; }
        Quantity Capacity { get; }
    }

    /// <summary>A store of one product with a capacity, owned by an entity.</summary>
    public class ProductBuffer : IProductBuffer
    {
        private readonly IEntity m_entity;

        internal ProductBuffer(Products.ProductProto product, Quantity capacity, IEntity entity)
        {
            Product = product;
            Capacity = capacity;
            m_entity = entity;
        }

        public Products.ProductProto Product { get; }
        public Quantity Capacity { get; private set; }
        public Quantity Quantity { get; internal set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ForceNewCapacityTo(Quantity newCapacity)
        {
            Capacity = newCapacity;
            if (Quantity.Value > newCapacity.Value) Quantity = newCapacity;
        }
    }
}

namespace Mafi.Core.Entities.Animations
{
    public class AnimationWithPauseParams
    {
        public enum FillAnimationMode { FullAnimation, Translation }

        internal AnimationWithPauseParams(FillAnimationMode fillMode, Duration totalDuration)
        {
            FillMode = fillMode;
            TotalDuration = totalDuration;
        }

        public FillAnimationMode FillMode { get; }
        public Duration TotalDuration { get; }
        /// <summary>Playback speed; 100% is normal.</summary>
        public Percent BaseSpeed = Percent.Hundred;
    }

    /// <summary>Plays an animation once per process, at the speed of its parameters.</summary>
    public class AnimationWithPauseState
    {
        private readonly AnimationWithPauseParams m_params;
        internal AnimationWithPauseState(AnimationWithPauseParams animationParams) { m_params = animationParams; }

        internal Percent PlayingSpeed { get; private set; }
        internal Duration ProcessDuration { get; private set; }
        internal int StartCount { get; private set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start(IEntity entity, Duration currentProcessDuration, int animationIndex)
        {
            ProcessDuration = currentProcessDuration;
            PlayingSpeed = m_params.BaseSpeed;
            StartCount++;
        }
    }
}

namespace Mafi.Core.Prototypes
{
    public interface IProto
    {
        Proto.ID Id { get; }
    }

    public interface IProtoWithIcon { }

    public class Proto : IProto
    {
        public readonly struct ID : IEquatable<ID>
        {
            public ID(string value) { Value = value; }
            public string Value { get; }
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        internal Proto(string id) { Id = new ID(id); }
        public ID Id { get; }
        public override string ToString() => Id.Value;
    }

    /// <summary>What an entity costs to run.</summary>
    public sealed class EntityCosts
    {
        internal EntityCosts(int workers, Maintenance.MaintenanceCosts maintenance) { Workers = workers; Maintenance = maintenance; }
        public int Workers { get; }
        public Maintenance.MaintenanceCosts Maintenance { get; }
    }

    public sealed class ProtosDb
    {
        internal readonly List<Proto> All = new List<Proto>();
        internal T Add<T>(T proto) where T : Proto { All.Add(proto); return proto; }
    }
}

namespace Mafi.Core.Products
{
    public class ProductProto : Proto, IProtoWithIcon
    {
        internal ProductProto(string id) : base(id) { }
    }

    public class FluidProductProto : ProductProto
    {
        internal FluidProductProto(string id) : base(id) { }
    }

    public readonly struct ProductQuantity : IEquatable<ProductQuantity>
    {
        internal ProductQuantity(ProductProto product, Quantity quantity) { Product = product; Quantity = quantity; }
        public ProductProto Product { get; }
        public Quantity Quantity { get; }
        public bool Equals(ProductQuantity other) => Product == other.Product && Quantity == other.Quantity;
        public override bool Equals(object obj) => obj is ProductQuantity pq && Equals(pq);
        public override int GetHashCode() => HashCode.Combine(Product, Quantity);
        public override string ToString() => $"{Quantity} {Product}";
    }
}
