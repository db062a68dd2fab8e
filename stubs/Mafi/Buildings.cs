// Stands in for the game's API: machines, well pumps, farms, ore sorting plants, harvesters, settlement modules and their prototypes.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Input;
using Mafi.Core.Maintenance;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Factory.ElectricPower
{
    public interface IElectricityConsumingEntity { Electricity PowerRequired { get; } }
}

namespace Mafi.Core.Factory.ComputingPower
{
    public interface IComputingConsumingEntity { Computing ComputingRequired { get; } }
}

namespace Mafi.Core.Population
{
    public interface IEntityWithWorkers { int WorkersNeeded { get; } }
}

namespace Mafi.Core.Maintenance
{
    public readonly struct MaintenanceCosts
    {
        public MaintenanceCosts(ProductProto product, PartialQuantity maintenancePerMonth, PartialQuantity maxMaintenancePerMonth, Duration extraBufferDuration, Percent initialMaintenanceBoost)
        {
            Product = product;
            MaintenancePerMonth = maintenancePerMonth;
            MaxMaintenancePerMonth = maxMaintenancePerMonth;
            ExtraBufferDuration = extraBufferDuration;
            InitialMaintenanceBoost = initialMaintenanceBoost;
        }

        public ProductProto Product { get; }
        public PartialQuantity MaintenancePerMonth { get; }
        public PartialQuantity MaxMaintenancePerMonth { get; }
        public Duration ExtraBufferDuration { get; }
        public Percent InitialMaintenanceBoost { get; }
        public override string ToString() => $"{MaintenancePerMonth} {Product}/month (max {MaxMaintenancePerMonth})";
    }

    public interface IMaintainedEntity { MaintenanceCosts MaintenanceCosts { get; } }

    public interface IMaintenanceBufferReadonly { }

    /// <summary>The maintenance an entity asks for, as last read from it.</summary>
    public sealed class EntityMaintenance
    {
        private readonly IMaintainedEntity m_owner;
        internal EntityMaintenance(IMaintainedEntity owner) { m_owner = owner; Costs = owner.MaintenanceCosts; }
        internal MaintenanceCosts Costs { get; private set; }
        public void RefreshMaintenanceCost() => Costs = m_owner.MaintenanceCosts;
    }

    /// <summary>A machine that stores and hands out maintenance.</summary>
    public class MaintenanceDepot : Factory.Machines.Machine
    {
        internal MaintenanceDepot(EntityId id, Factory.Machines.MachineProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public interface IRecipeForUi { Proto.ID Id { get; } }

    public interface IRecipeExecutorForUi { }

    public class RecipeProto : Proto, IRecipeForUi
    {
        internal RecipeProto(string id, Duration duration, ProductQuantity[] inputs, ProductQuantity[] outputs) : base(id)
        {
            Duration = duration;
            Inputs = inputs;
            Outputs = outputs;
        }

        internal Duration Duration { get; }
        internal ProductQuantity[] Inputs { get; }
        internal ProductQuantity[] Outputs { get; }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public class MachineProto : Proto, IEntityProto
    {
        internal MachineProto(string id, Electricity power, Computing computing, EntityCosts costs, RecipeProto[] recipes,
            ProductQuantity[] inputBuffers, ProductQuantity[] outputBuffers, Upoints? boostCost, AnimationWithPauseParams animation) : base(id)
        {
            ConsumedPowerPerTick = power;
            ComputingConsumed = computing;
            Costs = costs;
            Recipes = recipes;
            InputBuffers = inputBuffers;
            OutputBuffers = outputBuffers;
            BoostCost = boostCost;
            Animation = animation;
        }

        public Electricity ConsumedPowerPerTick { get; }
        public Computing ComputingConsumed { get; }
        public EntityCosts Costs { get; }
        public System.Collections.Generic.IEnumerable<IRecipeForUi> RecipesForUi => Recipes;
        public IRecipeForUi GetRecipeForUi(RecipeProto recipe) => recipe;
        internal RecipeProto[] Recipes { get; }
        internal ProductQuantity[] InputBuffers { get; }
        internal ProductQuantity[] OutputBuffers { get; }
        internal Upoints? BoostCost { get; }
        internal AnimationWithPauseParams Animation { get; }
    }

    /// <summary>The progress of the recipe a machine works on.</summary>
    public sealed class RecipeWorkResult
    {
        internal RecipeProto Recipe { get; private set; }
        public bool HasResult => Recipe != null;
        public Duration DurationDone { get; set; }
        public Duration Duration { get; private set; }

        internal void Start(RecipeProto recipe) { Recipe = recipe; Duration = recipe.Duration; DurationDone = Duration.FromTicks(0); }
        internal void Clear() { Recipe = null; DurationDone = Duration.FromTicks(0); }
    }

    public class Machine : IStaticEntity, IRecipeExecutorForUi, IElectricityConsumingEntity, IComputingConsumingEntity,
        IMaintainedEntity, IEntityWithWorkers, IEntityWithSimUpdate
    {
        public enum State { Idle, Broken, Paused, MissingWorkers, MissingPower, MissingComputing, WaitingForInput, InvalidPlacement, FullOutput, NoRecipe, Working }

        private readonly Lyst<ProductBuffer> m_inputBuffers = new Lyst<ProductBuffer>();
        private readonly Lyst<ProductBuffer> m_outputBuffers = new Lyst<ProductBuffer>();
        private readonly RecipeWorkResult m_recipeResult = new RecipeWorkResult();
        private readonly Lyst<RecipeProto> m_recipes = new Lyst<RecipeProto>();
        private readonly AnimationWithPauseState m_animation;
        private Percent m_speedFactorBase = Percent.Hundred;

        internal Machine(EntityId id, MachineProto proto)
        {
            Id = id;
            Prototype = proto;
            foreach (var b in proto.InputBuffers) m_inputBuffers.Add(new ProductBuffer(b.Product, b.Quantity, this));
            foreach (var b in proto.OutputBuffers) m_outputBuffers.Add(new ProductBuffer(b.Product, b.Quantity, this));
            if (proto.Recipes.Length > 0) m_recipes.Add(proto.Recipes[0]);
            m_animation = new AnimationWithPauseState(proto.Animation);
            BoostCost = proto.BoostCost;
            Maintenance = new EntityMaintenance(this);
            UpdateProperties();
        }

        public EntityId Id { get; }
        public MachineProto Prototype { get; }
        public State CurrentState { get; internal set; } = State.Idle;
        public Percent Utilization { get; internal set; } = Percent.Hundred;
        public Percent SpeedFactor => m_speedFactorBase;
        public IIndexable<RecipeProto> RecipesAssigned => m_recipes;
        public Upoints? BoostCost { get; internal set; }
        public bool IsBoostRequested { get; internal set; }
        public EntityMaintenance Maintenance { get; }
        internal bool IsEnabled { get; set; } = true;
        internal LocStrFormatted SlowDownMessage { get; set; } = LocStrFormatted.Empty;
        internal RecipeWorkResult RecipeResult => m_recipeResult;
        internal AnimationWithPauseState Animation => m_animation;
        internal Lyst<ProductBuffer> InputBuffers => m_inputBuffers;
        internal Lyst<ProductBuffer> OutputBuffers => m_outputBuffers;
        internal Lyst<RecipeProto> Recipes => m_recipes;
        /// <summary>What the power, computing and worker grids last read from this machine.</summary>
        internal Electricity PowerDemand { get; private set; }
        internal Computing ComputingDemand { get; private set; }
        internal int WorkersDemand { get; private set; }

        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ConsumedPowerPerTick; }
        public Computing ComputingRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ComputingConsumed; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Costs.Maintenance; }
        public int WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Costs.Workers; }

        public LocStrFormatted GetSlowDownMessageForUi() => SlowDownMessage;

        public void UpdateProperties()
        {
            PowerDemand = PowerRequired;
            ComputingDemand = ComputingRequired;
            WorkersDemand = WorkersNeeded;
        }

        public void GetAllMissingInputs(Set<ProductProto> products)
        {
            products.Clear();
            foreach (var recipe in m_recipes)
                foreach (var input in recipe.Inputs)
                    if (bufferOf(m_inputBuffers, input.Product)?.Quantity.Value < input.Quantity.Value) products.Add(input.Product);
        }

        public void GetUnusedBuffersToClear(Lyst<ProductQuantity> products)
        {
            foreach (var buffer in m_inputBuffers.Concat(m_outputBuffers))
                if (buffer.Quantity.IsPositive && !m_recipes.Any(r => r.Inputs.Concat(r.Outputs).Any(pq => pq.Product == buffer.Product)))
                    products.Add(new ProductQuantity(buffer.Product, buffer.Quantity));
        }

        internal void ClearUnusedBuffers()
        {
            var unused = new Lyst<ProductQuantity>();
            GetUnusedBuffersToClear(unused);
            foreach (var pq in unused)
                (bufferOf(m_inputBuffers, pq.Product) ?? bufferOf(m_outputBuffers, pq.Product)).Quantity = Quantity.Zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetBaseSpeedFactor(Percent speedFactor) => m_speedFactorBase = speedFactor;

        void IEntityWithSimUpdate.SimUpdate() => SimUpdateInternal();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SimUpdateInternal()
        {
            if (IsEnabled) CurrentState = updateWorkOnRecipes();
        }

        /// <summary>A recipe in progress gains one tick; a finished one hands over its outputs; then a new one starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private State updateWorkOnRecipes()
        {
            if (m_recipes.Count == 0) return State.NoRecipe;
            if (m_recipeResult.HasResult)
            {
                m_recipeResult.DurationDone = (m_recipeResult.DurationDone + 1.Ticks()).Min(m_recipeResult.Duration);
                if (m_recipeResult.DurationDone < m_recipeResult.Duration) return State.Working;
                foreach (var output in m_recipeResult.Recipe.Outputs)
                {
                    var buffer = bufferOf(m_outputBuffers, output.Product);
                    if (buffer.Quantity.Value + output.Quantity.Value > buffer.Capacity.Value) return State.FullOutput;
                }
                foreach (var output in m_recipeResult.Recipe.Outputs)
                {
                    var buffer = bufferOf(m_outputBuffers, output.Product);
                    buffer.Quantity = new Quantity(buffer.Quantity.Value + output.Quantity.Value);
                }
                m_recipeResult.Clear();
            }
            var recipe = m_recipes[0];
            if (!takeNewWork(recipe)) return State.WaitingForInput;
            m_recipeResult.Start(recipe);
            m_animation.Start(this, new Duration(recipe.Duration.Ticks / SpeedFactor.Fraction), 0);
            return State.Working;
        }

        /// <summary>Takes the recipe's inputs from the input buffers, if they hold enough.</summary>
        internal virtual bool takeNewWork(RecipeProto recipe)
        {
            if (recipe.Inputs.Any(i => bufferOf(m_inputBuffers, i.Product).Quantity.Value < i.Quantity.Value)) return false;
            foreach (var input in recipe.Inputs)
            {
                var buffer = bufferOf(m_inputBuffers, input.Product);
                buffer.Quantity = new Quantity(buffer.Quantity.Value - input.Quantity.Value);
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnDestroy() { }

        internal void ToggleRecipe(Proto.ID recipeId)
        {
            for (int i = 0; i < m_recipes.Count; i++)
                if (m_recipes[i].Id.Equals(recipeId)) { m_recipes.RemoveAt(i); return; }
            m_recipes.Add(Prototype.Recipes.First(r => r.Id.Equals(recipeId)));
        }

        internal void ReorderRecipe(int oldIndex, int newIndex)
        {
            var recipe = m_recipes[oldIndex];
            m_recipes.RemoveAt(oldIndex);
            m_recipes.Insert(newIndex, recipe);
        }

        private static ProductBuffer bufferOf(Lyst<ProductBuffer> buffers, ProductProto product) => buffers.FirstOrDefault(b => b.Product == product);
        public override string ToString() => $"{Prototype} #{Id}";
    }

    public sealed class MachineToggleRecipeActiveCmd : IGameCommand
    {
        internal readonly EntityId EntityId;
        internal readonly RecipeProto.ID RecipeId;
        public MachineToggleRecipeActiveCmd(EntityId entityId, RecipeProto.ID recipeId) { EntityId = entityId; RecipeId = recipeId; }
        void IGameCommand.Apply(IEntitiesManager entities) { if (entities.TryGetEntity(EntityId, out Machine m)) m.ToggleRecipe(RecipeId); }
    }

    public sealed class ReorderRecipeCmd : IGameCommand
    {
        internal readonly EntityId EntityId;
        internal readonly int OldIndex, NewIndex;
        public ReorderRecipeCmd(EntityId entityId, int oldIndex, int newIndex) { EntityId = entityId; OldIndex = oldIndex; NewIndex = newIndex; }
        void IGameCommand.Apply(IEntitiesManager entities) { if (entities.TryGetEntity(EntityId, out Machine m)) m.ReorderRecipe(OldIndex, NewIndex); }
    }

    public sealed class MachineBoostToggleCmd : IGameCommand
    {
        internal readonly EntityId EntityId;
        public MachineBoostToggleCmd(EntityId entityId) { EntityId = entityId; }
        void IGameCommand.Apply(IEntitiesManager entities) { if (entities.TryGetEntity(EntityId, out Machine m)) m.IsBoostRequested = !m.IsBoostRequested; }
    }

    public sealed class ClearUnusedMachineBuffersCmd : IGameCommand
    {
        internal readonly EntityId EntityId;
        public ClearUnusedMachineBuffersCmd(EntityId entityId) { EntityId = entityId; }
        void IGameCommand.Apply(IEntitiesManager entities) { if (entities.TryGetEntity(EntityId, out Machine m)) m.ClearUnusedBuffers(); }
    }

    public static class MachineCommandsProcessor
    {
        public static readonly Upoints COST_TO_DISCARD_PRODUCTS = new Upoints(1);
    }
}

namespace Mafi.Core.Factory.WellPumps
{
    using Mafi.Core.Factory.Machines;

    public interface IVirtualResourceMiningEntity
    {
        bool NotifyOnLowReserve { get; }
        string Description { get; }
        ProductProto ProductToMine { get; }
        Quantity QuantityLeftToMine { get; }
        Quantity CapacityOfMine { get; }
    }

    /// <summary>A machine that pumps a product out of a reserve in the ground.</summary>
    public class WellPump : Machine, IVirtualResourceMiningEntity
    {
        internal WellPump(EntityId id, MachineProto proto, ProductProto product, Quantity reserve) : base(id, proto)
        {
            ProductToMine = product;
            QuantityLeftToMine = reserve;
            CapacityOfMine = reserve;
        }

        public bool NotifyOnLowReserve { get; internal set; } = true;
        public string Description => $"Pumps {ProductToMine} from a reserve of {CapacityOfMine}.";
        public ProductProto ProductToMine { get; }
        public Quantity QuantityLeftToMine { get; private set; }
        public Quantity CapacityOfMine { get; }
        /// <summary>The speed the well itself allows.</summary>
        internal Percent WellSpeed { get; set; } = Percent.Hundred;

        internal override bool takeNewWork(RecipeProto recipe) => TryGetNewWork();

        /// <summary>Takes one unit from the reserve and runs at the speed the well allows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetNewWork()
        {
            if (!QuantityLeftToMine.IsPositive) return false;
            QuantityLeftToMine = new Quantity(QuantityLeftToMine.Value - 1);
            SetBaseSpeedFactor(WellSpeed);
            return true;
        }
    }

    public sealed class WellPumpAlertSetEnabledCmd : IGameCommand
    {
        internal readonly EntityId EntityId;
        internal readonly bool IsEnabled;
        public WellPumpAlertSetEnabledCmd(EntityId entityId, bool isEnabled) { EntityId = entityId; IsEnabled = isEnabled; }
        void IGameCommand.Apply(IEntitiesManager entities) { if (entities.TryGetEntity(EntityId, out WellPump p)) p.NotifyOnLowReserve = IsEnabled; }
    }
}

namespace Mafi.Core.Vehicles
{
    public static class VehiclesManager
    {
        public static readonly Upoints VEHICLE_RECOVERY_COST = new Upoints(2);
    }
}

namespace Mafi.Core.Buildings.Farms
{
    public class FarmProto : Proto, IEntityProto
    {
        internal FarmProto(string id, int workers) : base(id) { Workers = workers; }
        internal int Workers { get; }
    }

    public class Farm : IStaticEntity, IEntityWithWorkers
    {
        internal Farm(EntityId id, FarmProto proto) { Id = id; Prototype = proto; }
        public EntityId Id { get; }
        public FarmProto Prototype { get; }
        int IEntityWithWorkers.WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Workers; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnDestroy() { }
        public override string ToString() => $"{Prototype} #{Id}";
    }
}

namespace Mafi.Core.Buildings.OreSorting
{
    public class OreSortingPlantProto : Proto, IEntityProto
    {
        internal OreSortingPlantProto(string id, Electricity power, EntityCosts costs, Quantity inputCapacity, Quantity perDuration, Quantity outputCapacity, Quantity acceptAllTrucks) : base(id)
        {
            ElectricityConsumed = power;
            Costs = costs;
            InputBufferCapacity = inputCapacity;
            QuantityPerDuration = perDuration;
            OutputBuffersCapacity = outputCapacity;
            AcceptAllTrucksUntilFreeCapacity = acceptAllTrucks;
        }

        public Electricity ElectricityConsumed { get; }
        public EntityCosts Costs { get; }
        public Quantity InputBufferCapacity { get; }
        public Quantity QuantityPerDuration { get; }
        public Quantity OutputBuffersCapacity { get; }
        public Quantity AcceptAllTrucksUntilFreeCapacity { get; }
    }

    public class OreSortingPlant : IStaticEntity, IElectricityConsumingEntity, IMaintainedEntity, IEntityWithWorkers
    {
        internal OreSortingPlant(EntityId id, OreSortingPlantProto proto) { Id = id; Prototype = proto; }
        public EntityId Id { get; }
        public OreSortingPlantProto Prototype { get; }
        Electricity IElectricityConsumingEntity.PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ElectricityConsumed; }
        MaintenanceCosts IMaintainedEntity.MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Costs.Maintenance; }
        int IEntityWithWorkers.WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Costs.Workers; }
        public Quantity Capacity { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.InputBufferCapacity; }
        public Quantity SortedPerDuration { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.QuantityPerDuration; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnDestroy() { }
        public override string ToString() => $"{Prototype} #{Id}";
    }
}

namespace Mafi.Core.Buildings.Storages
{
    using Mafi.Core.Products;

    public class StorageBase : IStaticEntity
    {
        internal StorageBase(EntityId id, ProductProto product, Quantity capacity) { Id = id; Buffer = new ProductBuffer(product, capacity, this); }
        public EntityId Id { get; }
        protected Option<ProductBuffer> Buffer { get; }
        public Quantity Capacity => Buffer.Value.Capacity;
        internal ProductBuffer StoredBuffer => Buffer.Value;
    }
}

namespace Mafi.Core.Buildings.RainwaterHarvesters
{
    using Mafi.Core.Buildings.Storages;
    using Mafi.Core.Environment;

    public class RainwaterHarvesterProto : Proto, IEntityProto
    {
        internal RainwaterHarvesterProto(string id, Quantity capacity, PartialQuantity waterPerDay, FluidProductProto water) : base(id)
        {
            Capacity = capacity;
            WaterCollectedPerDay = waterPerDay;
            WaterProto = water;
        }

        public Quantity Capacity { get; }
        public PartialQuantity WaterCollectedPerDay { get; }
        public FluidProductProto WaterProto { get; }
    }

    /// <summary>Collects the water of a day of full rain, scaled by the rain's intensity.</summary>
    public sealed class RainHarvestingHelper
    {
        private PartialQuantity m_waterCollectedPerDay;
        internal RainHarvestingHelper(PartialQuantity waterCollectedPerDay) { m_waterCollectedPerDay = waterCollectedPerDay; }
        internal PartialQuantity WaterCollectedPerDay => m_waterCollectedPerDay;
        public void SetWaterCollectedPerDay(PartialQuantity waterCollectedPerDay) => m_waterCollectedPerDay = waterCollectedPerDay;
    }

    public class RainwaterHarvester : StorageBase, IEntityWithSimUpdate
    {
        private readonly RainHarvestingHelper m_harvestingHelper;
        private readonly WeatherManager m_weather;

        internal RainwaterHarvester(EntityId id, RainwaterHarvesterProto proto, WeatherManager weather)
            : base(id, proto.WaterProto, proto.Capacity)
        {
            Prototype = proto;
            m_weather = weather;
            m_harvestingHelper = new RainHarvestingHelper(proto.WaterCollectedPerDay);
        }

        public RainwaterHarvesterProto Prototype { get; }
        public bool IsFull => StoredWater.Value >= Capacity.Value;
        public Quantity StoredWater => StoredBuffer.Quantity;
        public PartialQuantity WaterCollectedPerDayFullRain => m_harvestingHelper.WaterCollectedPerDay;

        /// <summary>While it rains, one tick collects the day's water at the rain's intensity, up to the tank's capacity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            var rain = m_weather.CurrentWeather.RainIntensity;
            if (!rain.IsPositive) return;
            int collected = (int)Math.Round(WaterCollectedPerDayFullRain.ScaledBy(rain).Value);
            StoredBuffer.Quantity = new Quantity(Math.Min(Capacity.Value, StoredWater.Value + collected));
        }

        public override string ToString() => $"{Prototype} #{Id}";
    }
}

namespace Mafi.Core.Buildings.Settlements
{
    public class SettlementServiceModuleProto : Proto, IEntityProto
    {
        internal SettlementServiceModuleProto(string id, ProductProto input, Quantity inputCapacity, ProductProto output, Quantity outputCapacity, PartialQuantity needPerMonth) : base(id)
        {
            InputProduct = input;
            InputBufferCapacity = inputCapacity;
            OutputProduct = output;
            OutputBufferCapacity = outputCapacity;
            NeedPerMonth = needPerMonth;
        }

        public readonly Quantity InputBufferCapacity;
        internal ProductProto InputProduct { get; }
        internal ProductProto OutputProduct { get; }
        internal Quantity OutputBufferCapacity { get; }
        internal PartialQuantity NeedPerMonth { get; }
    }

    public class SettlementServiceModule : IStaticEntity
    {
        public enum State { Paused, OffDuty, Working, NoInputs, NoWorkers, NoPower, OutputFull }

        private readonly SettlementServiceModuleProto m_proto;
        private readonly ProductBuffer m_inputBuffer;
        private readonly ProductBuffer m_outputBuffer;

        internal SettlementServiceModule(EntityId id, SettlementServiceModuleProto proto)
        {
            Id = id;
            m_proto = proto;
            m_inputBuffer = new ProductBuffer(proto.InputProduct, proto.InputBufferCapacity, this);
            if (proto.OutputProduct != null) m_outputBuffer = new ProductBuffer(proto.OutputProduct, proto.OutputBufferCapacity, this);
        }

        public EntityId Id { get; }
        public State CurrentState { get; internal set; } = State.Working;
        public ProductQuantity InputProduct => new ProductQuantity(m_inputBuffer.Product, m_inputBuffer.Quantity);
        public Quantity InputProductCapacity => m_inputBuffer.Capacity;
        public Option<ProductQuantity> OutputProduct => m_outputBuffer == null ? Option<ProductQuantity>.None : Option<ProductQuantity>.Some(new ProductQuantity(m_outputBuffer.Product, m_outputBuffer.Quantity));
        public Quantity OutputProductCapacity => m_outputBuffer?.Capacity ?? Quantity.Zero;
        public Quantity TotalInputLastMonth { get; internal set; }
        public Quantity TotalOutputLastMonth { get; internal set; }
        public PartialQuantity GetTotalInputNeedPerMonth() => m_proto.NeedPerMonth;
        public PartialQuantity GetTotalOutputNeedPerMonth() => m_outputBuffer == null ? PartialQuantity.Zero : m_proto.NeedPerMonth;
        internal ProductBuffer InputBuffer => m_inputBuffer;
        internal ProductBuffer OutputBuffer => m_outputBuffer;
        public override string ToString() => $"{m_proto} #{Id}";
    }
}

namespace Mafi.Core.Environment
{
    public sealed class Weather
    {
        internal Weather(Percent rainIntensity) { RainIntensity = rainIntensity; }
        public Percent RainIntensity { get; }
    }

    public sealed class WeatherManager
    {
        public Weather CurrentWeather { get; internal set; } = new Weather(Percent.Zero);
        /// <summary>How many of the year's fortnights are rainy, as a share of one fortnight's full rain.</summary>
        public Percent GetSumOfRainyFortnights() => RainyFortnights;
        internal Percent RainyFortnights { get; set; } = 800.Percent();
    }
}
