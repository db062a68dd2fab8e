// Stands in for the game itself: it holds the game's services, starts and stops mods, builds buildings, opens inspectors, takes a player's input, ticks and saves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Environment;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.WellPumps;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Input;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.PropertiesDb;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Mafi.Core.Syncers;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui.Statistics;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Hosting
{
    /// <summary>The prototypes of the buildings and products of a stand-in game.</summary>
    public sealed class StandInProtos
    {
        public readonly ProductProto IronOre, Iron, Slag, MaintenanceI, Food, Waste;
        public readonly FluidProductProto Water;
        public readonly RecipeProto Smelting, SlagRecycling, Pumping, MaintenanceProduction;
        public readonly MachineProto Smelter, WaterWell, Depot;
        public readonly FarmProto Farm;
        public readonly OreSortingPlantProto OreSorter;
        public readonly RainwaterHarvesterProto Harvester;
        public readonly SettlementServiceModuleProto FoodMarket;

        internal StandInProtos(ProtosDb db)
        {
            IronOre = db.Add(new ProductProto("Iron ore"));
            Iron = db.Add(new ProductProto("Iron"));
            Slag = db.Add(new ProductProto("Slag"));
            MaintenanceI = db.Add(new ProductProto("Maintenance I"));
            Food = db.Add(new ProductProto("Food"));
            Waste = db.Add(new ProductProto("Waste"));
            Water = db.Add(new FluidProductProto("Water"));
            var recipeTime = Duration.FromTicks(1200);
            Smelting = db.Add(new RecipeProto("Smelting", recipeTime, new[] { pq(IronOre, 2) }, new[] { pq(Iron, 1) }));
            SlagRecycling = db.Add(new RecipeProto("Slag recycling", recipeTime, new[] { pq(Slag, 1) }, new[] { pq(Iron, 1) }));
            Pumping = db.Add(new RecipeProto("Pumping", recipeTime, new ProductQuantity[0], new[] { pq(Water, 1) }));
            MaintenanceProduction = db.Add(new RecipeProto("Maintenance production", recipeTime, new[] { pq(Iron, 1) }, new[] { pq(MaintenanceI, 1) }));
            Smelter = db.Add(new MachineProto("Smelter", new Electricity(100), new Computing(10), Costs(3, 2), new[] { Smelting, SlagRecycling },
                new[] { pq(IronOre, 20), pq(Slag, 10) }, new[] { pq(Iron, 30) }, new Upoints(5), Animation(recipeTime)));
            WaterWell = db.Add(new MachineProto("Water well", new Electricity(50), Computing.Zero, Costs(1, 1), new[] { Pumping },
                new ProductQuantity[0], new[] { pq(Water, 20) }, null, Animation(recipeTime)));
            Depot = db.Add(new MachineProto("Maintenance depot", new Electricity(40), Computing.Zero, Costs(2, 0), new[] { MaintenanceProduction },
                new[] { pq(Iron, 10) }, new[] { pq(MaintenanceI, 20) }, null, Animation(recipeTime)));
            Farm = db.Add(new FarmProto("Farm", 4));
            OreSorter = db.Add(new OreSortingPlantProto("Ore sorter", new Electricity(30), Costs(4, 3), new Quantity(100), new Quantity(10), new Quantity(50), new Quantity(80)));
            Harvester = db.Add(new RainwaterHarvesterProto("Rainwater harvester", new Quantity(100), new Quantity(5), Water));
            FoodMarket = db.Add(new SettlementServiceModuleProto("Food market", Food, new Quantity(200), Waste, new Quantity(100), new PartialQuantity(12.5)));
        }

        private static ProductQuantity pq(ProductProto product, int quantity) => new ProductQuantity(product, new Quantity(quantity));
        private EntityCosts Costs(int workers, int maintenancePerMonth) => new EntityCosts(workers,
            new MaintenanceCosts(MaintenanceI, new Quantity(maintenancePerMonth), new Quantity(2 * maintenancePerMonth), Duration.FromTicks(0), Percent.Hundred));
        internal static AnimationWithPauseParams Animation(Duration duration) => new AnimationWithPauseParams(AnimationWithPauseParams.FillAnimationMode.FullAnimation, duration);
    }

    /// <summary>Does the game's part for mods: see the design notes of the stand-in.</summary>
    public sealed class GameHost
    {
        internal readonly EntitiesManager Entities = new EntitiesManager();
        internal readonly InputScheduler Input = new InputScheduler();
        internal readonly SimLoopEvents SimLoop = new SimLoopEvents();
        internal readonly GameLoopEvents GameLoop = new GameLoopEvents();
        internal readonly PropertiesDb Properties = new PropertiesDb();
        internal readonly PercentProperty FarmYield = new PercentProperty(Percent.Hundred);
        internal readonly WeatherManager Weather = new WeatherManager();
        internal readonly UiContext Ui;
        internal readonly StatisticsWindow.Controller Statistics = new StatisticsWindow.Controller();
        private readonly List<IMod> m_mods = new List<IMod>();
        private int m_lastId;
        private IInspector m_open;

        public DependencyResolver Resolver { get; } = new DependencyResolver();
        public ProtosDb ProtosDb { get; } = new ProtosDb();
        public StandInProtos Protos { get; }
        public InspectorsManager InspectorsManager { get; private set; }
        public IReadOnlyList<IMod> Mods => m_mods;

        private GameHost(string gameName)
        {
            Protos = new StandInProtos(ProtosDb);
            Ui = new UiContext(Input);
            Properties.Add(IdsCore.PropertyIds.FarmYieldMultiplier, FarmYield);
            Resolver.Register(ProtosDb);
            Resolver.Register(Properties, typeof(IPropertiesDb));
            Resolver.Register(new GameNameConfig(gameName));
            Resolver.Register(Entities, typeof(IEntitiesManager));
            Resolver.Register(Input, typeof(IInputScheduler));
            Resolver.Register(SimLoop);
            Resolver.Register(GameLoop, typeof(IGameLoopEvents));
            Resolver.Register(Weather);
            Resolver.Register(Ui);
            Resolver.Register(Statistics);
        }

        /// <summary>Starts a game and loads each mod into it, every one from the same mod folder.</summary>
        public static GameHost Start(string modFolder, string gameName, bool gameWasLoaded, params Func<ModManifest, IMod>[] createMods)
        {
            var host = new GameHost(gameName);
            foreach (var create in createMods)
            {
                // Each mod gets a manifest that points at the same folder here, whereas in the
                // game every mod has its own root folder.
                var mod = create(new ModManifest(modFolder));
                host.m_mods.Add(mod);
                mod.RegisterPrototypes(new ProtoRegistrator());
                mod.RegisterDependencies(new DependencyResolverBuilder(), host.ProtosDb, gameWasLoaded);
                mod.EarlyInit(host.Resolver);
            }
            host.InspectorsManager = new InspectorsManager(new AllImplementationsOf<IMod>(host.m_mods), new Unity.Audio.AudioDb(),
                new Unity.InputControl.CursorPickingManager(), host.Resolver, new Unity.UiStatic.Cursors.CursorManager(), null);
            host.Resolver.Register(host.InspectorsManager);
            foreach (var type in host.m_mods.Select(m => m.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes()))
                if (type.GetCustomAttribute<GlobalDependencyAttribute>() != null) host.Resolver.Register(host.Resolver.Resolve(type));
            foreach (var mod in host.m_mods) mod.Initialize(host.Resolver, gameWasLoaded);
            host.GameLoop.RunInitState();
            return host;
        }

        // ---- Buildings ----

        private EntityId nextId() => new EntityId(++m_lastId);

        private T add<T>(T entity) where T : IEntity
        {
            Entities.Entities[entity.Id] = entity;
            return entity;
        }

        /// <summary>A machine whose first recipe is assigned and whose buffers for that recipe's inputs are full.</summary>
        public Machine AddMachine(MachineProto proto = null) => fill(add(new Machine(nextId(), proto ?? Protos.Smelter)));
        public WellPump AddWellPump() => add(new WellPump(nextId(), Protos.WaterWell, Protos.Water, new Quantity(1000)));
        public MaintenanceDepot AddMaintenanceDepot() => fill(add(new MaintenanceDepot(nextId(), Protos.Depot)));
        public Farm AddFarm(FarmProto proto = null) => add(new Farm(nextId(), proto ?? Protos.Farm));
        public OreSortingPlant AddOreSortingPlant(OreSortingPlantProto proto = null) => add(new OreSortingPlant(nextId(), proto ?? Protos.OreSorter));
        public RainwaterHarvester AddRainwaterHarvester(RainwaterHarvesterProto proto = null) => add(new RainwaterHarvester(nextId(), proto ?? Protos.Harvester, Weather));
        public SettlementServiceModule AddSettlementModule(SettlementServiceModuleProto proto = null) => add(new SettlementServiceModule(nextId(), proto ?? Protos.FoodMarket));

        private static T fill<T>(T machine) where T : Machine
        {
            foreach (var input in machine.Recipes.SelectMany(r => r.Inputs))
            {
                var buffer = machine.InputBuffers.First(b => b.Product == input.Product);
                buffer.Quantity = buffer.Capacity;
            }
            return machine;
        }

        /// <summary>The game destroys an entity: it runs the entity's own teardown, then forgets it.</summary>
        public void Destroy(IEntity entity)
        {
            if (entity is Machine m) m.OnDestroy();
            if (entity is Farm f) f.OnDestroy();
            if (entity is OreSortingPlant p) p.OnDestroy();
            Entities.Entities.Remove(entity.Id);
            if (m_open?.Entity == entity) m_open = null;
        }

        public void SetRain(Percent intensity) => Weather.CurrentWeather = new Weather(intensity);

        // ---- Simulation ----

        /// <summary>Processes the queued input, updates every entity once and reads what the grids read; the open inspector then syncs.</summary>
        public void Tick(int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                Input.ProcessAll(Entities);
                foreach (var entity in Entities.Entities.Values.ToArray())
                {
                    (entity as IEntityWithSimUpdate)?.SimUpdate();
                    // The power, computing, worker and maintenance grids read every entity each tick.
                    if (entity is IElectricityConsumingEntity power) _ = power.PowerRequired;
                    if (entity is IComputingConsumingEntity computing) _ = computing.ComputingRequired;
                    if (entity is IEntityWithWorkers workers) _ = workers.WorkersNeeded;
                    if (entity is IMaintainedEntity maintained) _ = maintained.MaintenanceCosts;
                }
            }
            Sync();
        }

        /// <summary>The game writes a save: first it tells everyone that it is about to.</summary>
        public void Save() => SimLoop.BeforeSave.Invoke();

        /// <summary>The game has loaded a save (its entities keep their ids) and runs the init state.</summary>
        public void Load() => GameLoop.RunInitState();

        /// <summary>The game reloads its UI code: the inspectors created so far are dropped.</summary>
        public void HotReload()
        {
            InspectorsManager.DisposeForHotReload();
            m_open = null;
        }

        /// <summary>The game exits and disposes every mod.</summary>
        public void Exit()
        {
            foreach (var mod in m_mods) mod.Dispose();
        }

        // ---- Inspectors and a player's input ----

        /// <summary>A player opens the inspector of an entity. Returns it, or null when the entity has none.</summary>
        public object Open(IEntity entity)
        {
            m_open = InspectorsManager.InspectorFor(entity) as IInspector;
            if (m_open == null) return null;
            foreach (var registrar in registrars()) foreach (var s in Syncable.Of(registrar)) s.Reset();
            m_open.Open(entity);
            Sync();
            return m_open;
        }

        /// <summary>Runs the open inspector's observers whose values changed since the last sync.</summary>
        public void Sync()
        {
            if (m_open == null) return;
            foreach (var registrar in registrars()) foreach (var s in Syncable.Of(registrar).ToArray()) s.Sync();
        }

        private IEnumerable<IUpdaterRegistrar> registrars() =>
            new[] { (IUpdaterRegistrar)m_open }.Concat(m_open.Components.SelectMany(c => c.Tree())).ToArray();

        /// <summary>The first shown component of the open inspector of that type whose text contains the given text.</summary>
        public T Find<T>(string text = "") where T : UiComponent =>
            m_open?.Components.SelectMany(c => c.Tree()).OfType<T>().FirstOrDefault(c => c.Line?.Contains(text) ?? text == "");

        public void Click(Toggle toggle) { toggle.PlayerClick(); Sync(); }
        public void Click(Button button) { button.OnClickAction?.Invoke(); Sync(); }
        public void Drag(EdictSlider slider, int step) { slider.PlayerDrag(step); Sync(); }
        public void Submit(TextField field, string text) { field.PlayerSubmit(text); Sync(); }
        public void PickRecipe(RecipeProto recipe) { Ui.OpenRecipePicker.PlayerPick(recipe.Id); Sync(); }

        /// <summary>A player drags a recipe of the open machine inspector from one place in the list to another.</summary>
        public void DragRecipe(int oldIndex, int newIndex)
        {
            Find<RecipesColumn>().Children.OfType<MachineRecipeUi>().ElementAt(oldIndex).OnReorder(oldIndex, newIndex);
            Sync();
        }

        /// <summary>A player presses a shortcut while the inspector is open.</summary>
        public bool Press(KeyBindings key)
        {
            Ui.ShortcutsManager.Down.Add(key);
            try { return m_open?.InputUpdate() ?? false; }
            finally { Ui.ShortcutsManager.Down.Remove(key); Sync(); }
        }

        public KeyBindings ToggleRecipesPickerKey => Ui.ShortcutsManager.ToggleRecipesPicker;
        public KeyBindings SearchKey => Ui.ShortcutsManager.Search;

        // ---- What a player sees ----

        /// <summary>The open inspector as a player would read it.</summary>
        public string Render()
        {
            if (m_open == null) return "(no inspector open)";
            var lines = new List<string> { $"# {m_open.GetType().Name}: {m_open.Entity}", m_open.Status.Line };
            lines.AddRange(m_open.AlertIndicator.Visible.Select(a => "Alert: " + a.Message));
            foreach (var c in m_open.Components) c.Render(lines, "");
            if (Ui.OpenRecipePicker?.IsOpen == true) lines.Add(Ui.OpenRecipePicker.Line);
            return string.Join(Environment.NewLine, lines.Where(l => l.Trim().Length > 0));
        }

        /// <summary>A machine's figures as the game's own panels would show them.</summary>
        public string Figures(Machine machine)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{machine}: speed {machine.SpeedFactor}, power {machine.PowerRequired}, computing {machine.ComputingRequired}, workers {machine.WorkersNeeded}");
            sb.AppendLine($"  maintenance {machine.MaintenanceCosts}");
            foreach (var b in machine.InputBuffers.Concat(machine.OutputBuffers)) sb.AppendLine($"  buffer {b.Product}: {b.Quantity}/{b.Capacity}");
            var r = machine.RecipeResult;
            sb.Append(r.HasResult ? $"  recipe {r.Recipe}: {r.DurationDone.Ticks:0}/{r.Duration.Ticks:0} ticks" : "  no recipe in progress");
            return sb.ToString();
        }
    }
}
