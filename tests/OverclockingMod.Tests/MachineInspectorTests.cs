/*
 * Drives the mod's machine inspector through the game host and checks the game panels it carries:
 * status line, speed alert, recipe list and picker, boost and discard buttons, well pump reserve
 * and maintenance depot statistics. Each test opens a new building, changes entity state or input,
 * then calls Tick or Sync and reads the rendered text. Every assertion matches substrings of that
 * rendering. Because every test shares one host, the recipe picker that opening a machine brings
 * up is closed before a test starts.
 */
using System.Linq;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Hosting;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J6: the game's own machine panels that the mod's machine inspector carries.</summary>
    [Collection("Game")]
    public sealed class MachineInspectorTests
    {
        private readonly GameHost m_host;
        public MachineInspectorTests(GameFixture game) { m_host = game.Host; }

        private Machine OpenNewMachine()
        {
            // Opening a machine brings up the recipe picker. It is closed so that key presses and
            // clicks in the tests start with no picker open. The null-conditional covers the case
            // where no picker opened.
            var machine = m_host.Opened(m_host.AddMachine());
            m_host.Ui.OpenRecipePicker?.Close();
            return machine;
        }

        /// <summary>
        /// Searches the whole tree of the footer row for icon-text buttons labelled "Set recipes".
        /// Index 1 is then the button shown when recipes exist and index 0 the one shown when there
        /// are none, as the empty-recipe test below checks.
        /// </summary>
        private ButtonIconText[] RecipeButtons() => m_host.Find<PanelFooterRow>().Tree().OfType<ButtonIconText>().Where(b => b.Line.Contains("Set recipes")).ToArray();

        [Fact]
        public void PlayerSeesTheStatusAndUsesRecipesBoostAndDiscard()
        {
            // An empty first input and five units in the second make the status wait for iron ore,
            // and make discard offer the five slag together with its one Unity cost.
            var machine = OpenNewMachine();
            machine.InputBuffers[0].Quantity = Quantity.Zero;
            machine.InputBuffers[1].Quantity = new Quantity(5);
            m_host.Tick();
            string shown = m_host.Render();
            Assert.Contains("Status: Waiting for input (Warning) {Waiting for products:  Iron ore}", shown);
            Assert.Contains("(Trash128) {Discard unused products: 1 Unity  5 Slag}", shown);

            // The shortcut key opens the picker. Picking slag recycling adds it after smelting,
            // the recipe the machine already had.
            Assert.True(m_host.Press(m_host.ToggleRecipesPickerKey));
            m_host.PickRecipe(m_host.Protos.SlagRecycling);
            m_host.Click(m_host.Find<ButtonIconText>("(Boost)"));
            m_host.Tick();
            shown = m_host.Render();
            Assert.Contains("recipe Smelting\n  recipe Slag recycling", shown.Replace("\r", ""));
            Assert.True(machine.IsBoostRequested);
            Assert.Contains("(Boost *) {Stop boost: 5 Unity", shown);
            // With boost requested, the discard button is no longer rendered.
            Assert.DoesNotContain("Trash128", shown);

            // Slag is put back and slag recycling picked again. The discard button comes back
            // after the tick, and one click empties the second input and hides the button once
            // more.
            machine.InputBuffers[1].Quantity = new Quantity(5);
            m_host.PickRecipe(m_host.Protos.SlagRecycling);
            m_host.Tick();
            m_host.Click(m_host.Find<ButtonIcon>("Trash128"));
            m_host.Tick();
            Assert.Equal(0, machine.InputBuffers[1].Quantity.Value);
            Assert.DoesNotContain("Trash128", m_host.Render());
        }

        [Fact]
        public void StatusFollowsEachMachineState()
        {
            var machine = OpenNewMachine();
            // One pair for each machine state, listed with the exact status text expected. Only
            // Working carries a tone marker in its text.
            var expected = new (Machine.State, string)[]
            {
                (Machine.State.Broken, "Broken"), (Machine.State.Paused, "Paused"), (Machine.State.MissingWorkers, "Not enough workers"),
                (Machine.State.MissingPower, "Not enough power"), (Machine.State.MissingComputing, "Not enough computing"),
                (Machine.State.FullOutput, "Output full"), (Machine.State.NoRecipe, "No recipe"), (Machine.State.InvalidPlacement, "Invalid placement"),
                (Machine.State.Idle, "Idle"), (Machine.State.Working, "Working (Positive)"),
            };
            foreach (var (state, text) in expected)
            {
                machine.CurrentState = state;
                m_host.Sync();
                // The status is read from the second rendered line, which sits just below the
                // inspector's title.
                Assert.StartsWith("Status: " + text, m_host.Render().Split('\n')[1]);
            }
            // Utilization is changed after the loop, with the state still Working, so that partial
            // work is shown as "Working partially 50%" in the warning tone.
            machine.Utilization = 50.Percent();
            m_host.Sync();
            Assert.StartsWith("Status: Working partially 50% (Warning)", m_host.Render().Split('\n')[1]);
        }

        [Fact]
        public void SpeedAlertShowsOnlyWithASlowDownMessage()
        {
            var machine = OpenNewMachine();
            machine.SlowDownMessage = "Slowed down by low power".AsLoc();
            m_host.Sync();
            Assert.Contains("Alert: Slowed down by low power", m_host.Render());
            // An empty formatted string counts as having no message, so the alert line disappears
            // altogether.
            machine.SlowDownMessage = LocStrFormatted.Empty;
            m_host.Sync();
            Assert.DoesNotContain("Alert:", m_host.Render());
        }

        [Fact]
        public void RecipesAreRemovedReorderedAndThePickerTakesItsShortcuts()
        {
            var machine = OpenNewMachine();
            // Before the picker is open, the search key is not handled and Press returns false.
            Assert.False(m_host.Press(m_host.SearchKey));
            // Clicking the "Set recipes" button opens the picker, and from then on the search key
            // focuses its search field.
            m_host.Click(RecipeButtons()[1]);
            Assert.True(m_host.Press(m_host.SearchKey));
            Assert.True(m_host.Ui.OpenRecipePicker.IsSearchFocused);
            m_host.PickRecipe(m_host.Protos.SlagRecycling);
            m_host.Tick();
            // Dragging entry 0 to slot 1 swaps the two recipes. The machine's recipe order and the
            // rendered list both follow the swap.
            m_host.DragRecipe(0, 1);
            m_host.Tick();
            Assert.Equal(new[] { m_host.Protos.SlagRecycling, m_host.Protos.Smelting }, machine.Recipes.ToArray());
            Assert.Contains("recipe Slag recycling\n  recipe Smelting", m_host.Render().Replace("\r", ""));

            // Picking a recipe that is already assigned removes it. Removing both leaves the empty
            // list, and the other "Set recipes" button is shown.
            m_host.PickRecipe(m_host.Protos.SlagRecycling);
            m_host.PickRecipe(m_host.Protos.Smelting);
            m_host.Tick();
            Assert.Contains("No recipes assigned", m_host.Render());
            Assert.True(RecipeButtons()[0].Shown);
            Assert.False(RecipeButtons()[1].Shown);

            var picker = m_host.Ui.OpenRecipePicker;
            // The toggle key closes the open picker, and after that the search key is not handled
            // again.
            Assert.True(m_host.Press(m_host.ToggleRecipesPickerKey));
            Assert.False(picker.IsOpen);
            Assert.False(m_host.Press(m_host.SearchKey));
        }

        [Fact]
        public void BoostButtonHidesWithoutABoostCost()
        {
            var machine = OpenNewMachine();
            Assert.Contains("(Boost)", m_host.Render());
            // A null boost cost removes the boost button entirely. Matching "(Boost" also rules
            // out its "(Boost *)" form.
            machine.BoostCost = null;
            m_host.Sync();
            Assert.DoesNotContain("(Boost", m_host.Render());
        }

        [Fact]
        public void ReservePanelShowsForWellPumpsAndMaintenancePanelForDepots()
        {
            var pump = m_host.AddWellPump();
            m_host.Open(pump);
            // A well pump shows its reserve, here full at 1000/1000, and has no maintenance demand
            // panel.
            Assert.Contains("== Reserve ==\n  Water 1000/1000", m_host.Render().Replace("\r", ""));
            Assert.DoesNotContain("== Maintenance demand ==", m_host.Render());
            // The notify toggle starts checked. One click turns the pump's flag off, and the
            // checkbox is rendered empty.
            m_host.Click(m_host.Find<Toggle>("Notify on low reserve"));
            m_host.Tick();
            Assert.False(pump.NotifyOnLowReserve);
            Assert.Contains("[ ] Notify on low reserve", m_host.Render());

            m_host.Open(m_host.AddMaintenanceDepot());
            Assert.DoesNotContain("== Reserve ==", m_host.Render());
            // The statistics button is checked through the host's counter, read before the click
            // and compared after it.
            int opened = m_host.Statistics.MaintenanceStatsOpened;
            m_host.Click(m_host.Find<ButtonIconText>("(Statistics)"));
            Assert.Equal(opened + 1, m_host.Statistics.MaintenanceStatsOpened);

            // A plain machine shows neither the maintenance demand panel nor the reserve panel.
            OpenNewMachine();
            Assert.DoesNotContain("== Maintenance demand ==", m_host.Render());
            Assert.DoesNotContain("== Reserve ==", m_host.Render());
        }
    }
}
