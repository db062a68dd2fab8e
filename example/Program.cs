// Starts the mod in the stand-in game, overclocks a machine from its inspector and prints what a player would see.
// Usage: dotnet run --project example -- [mod folder] [slider step 0-8]
using System;
using System.IO;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;

string modFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "OverclockingMod-" + Guid.NewGuid().ToString("N"));
int step = args.Length > 1 ? int.Parse(args[1]) : 3;
Directory.CreateDirectory(modFolder);

var host = GameHost.Start(modFolder, "Example game", false, manifest => new OverclockingMod.OverclockingMod(manifest));
var machine = host.AddMachine();
host.AddWellPump();
host.AddMaintenanceDepot();
host.AddFarm();
host.AddOreSortingPlant();
host.AddRainwaterHarvester();
host.AddSettlementModule();

host.Open(machine);
host.Drag(host.Find<EdictSlider>(), step);
host.Tick(3);

Console.WriteLine(host.Render());
Console.WriteLine();
Console.WriteLine(host.Figures(machine));

host.Save();
host.Exit();
Console.WriteLine();
Console.WriteLine("Saved to " + Path.Combine(modFolder, "saves"));
