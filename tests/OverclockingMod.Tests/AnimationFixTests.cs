/*
 * Each animation check builds a new machine type modelled on the smelter, adds one machine of it,
 * opens its inspector, drags the overclock slider, ticks once and reads the base speed that the
 * type's animation ended up with. The config checks write a text or JSON file into this class's
 * own temporary folder and initialize the static config manager from there. Dispose initializes
 * the manager again from the fixture's mod folder, so that later tests read that folder's
 * settings.
 */
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Factory.Machines;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using OverclockingMod.Overclocking;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J7: an overclocked machine's animation keeps pace with its process, as its config file says.</summary>
    [Collection("Game")]
    public sealed class AnimationFixTests : IDisposable
    {
        private readonly GameFixture m_game;
        private readonly GameHost m_host;
        /// <summary>
        /// A new Guid gives each test instance its own folder, so config files written by one test
        /// are not read by another.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ocm-anim-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Counts the machine types made so far, so that each call to AnimationSpeedAt gets a type
        /// with a distinct id.
        /// </summary>
        private int m_types;

        public AnimationFixTests(GameFixture game) { m_game = game; m_host = game.Host; }

        public void Dispose() => AnimationFixConfigManager.Initialize(m_game.ModFolder);

        private string ConfigFile(string name = "animation_fix.txt") => Path.Combine(m_folder, "config", name);

        /// <summary>
        /// The file must be written before Initialize runs, because Initialize reads it from the
        /// config subfolder of the folder it is given.
        /// </summary>
        private void UseConfig(string text, string name = "animation_fix.txt")
        {
            Directory.CreateDirectory(Path.Combine(m_folder, "config"));
            File.WriteAllText(ConfigFile(name), text);
            AnimationFixConfigManager.Initialize(m_folder);
        }

        /// <summary>Overclocks a new machine to the slider step; its first recipe then starts the animation.</summary>
        private Percent AnimationSpeedAt(int step, int animationTicks = 1200, AnimationWithPauseParams.FillAnimationMode mode = AnimationWithPauseParams.FillAnimationMode.FullAnimation)
        {
            var type = m_game.NewSmelterType("Animated " + ++m_types, animationTicks, mode);
            var machine = m_host.Opened(m_host.AddMachine(type));
            m_host.DragSlider(step);
            // Logged reads this field after its action returns, in order to keep only the lines
            // about this machine.
            m_lastMachine = machine;
            m_host.Tick();
            // The first recipe has to start the animation exactly once during this single tick.
            Assert.Equal(1, machine.Animation.StartCount);
            return type.Animation.BaseSpeed;
        }

        private Machine m_lastMachine;

        /// <summary>What the action logged about the machine it overclocked; other machines of the game tick too.</summary>
        private string Logged(Action action) =>
            string.Join("\n", PlayerSteps.Logged(action).Split('\n').Where(l => l.Contains($"机器 {m_lastMachine.Id} ")));

        [Fact]
        public void AnimationOfAnOverclockedMachineSpeedsUpToItsProcess()
        {
            // Step 1 gives 200%. With the limit switched off, step 3 gives 600% (see
            // ConfigOptionsTakeEffect), so here the default cap of 300% holds it down.
            Assert.Equal(200.Percent(), AnimationSpeedAt(1));
            Assert.Equal(300.Percent(), AnimationSpeedAt(3));
            // Step 0, the Translation fill mode and a 300-tick animation each leave the speed at
            // 100%.
            Assert.Equal(100.Percent(), AnimationSpeedAt(0, animationTicks: 2400));
            Assert.Equal(100.Percent(), AnimationSpeedAt(1, mode: AnimationWithPauseParams.FillAnimationMode.Translation));
            Assert.Equal(100.Percent(), AnimationSpeedAt(1, animationTicks: 300));
        }

        [Fact]
        public void ConfigOptionsTakeEffect()
        {
            // Each file sets only one key, so every other key keeps its default. For example,
            // after the next file the limit stays on and the cap of 500% applies.
            UseConfig("LimitAnimationSpeed=False\n");
            Assert.Equal(600.Percent(), AnimationSpeedAt(3));
            UseConfig("MaxAnimationSpeedPercent=500\n");
            Assert.Equal(500.Percent(), AnimationSpeedAt(3));
            UseConfig("EnableAnimationFix=False\n");
            Assert.Equal(100.Percent(), AnimationSpeedAt(3));

            // With a multiplier of 4, overclocking at step 3 logs a warning and step 1 does not.
            // Detail lines stay out of the log while LogDetails keeps its default.
            UseConfig("MaxSafeOverclockMultiplier=4\n");
            Assert.Contains("[Warning]", Logged(() => AnimationSpeedAt(3)));
            Assert.DoesNotContain("[Warning]", Logged(() => AnimationSpeedAt(1)));
            Assert.DoesNotContain("动画速度", Logged(() => AnimationSpeedAt(1)));
            UseConfig("LogDetails=True\n");
            Assert.Contains("动画速度: 200%", Logged(() => AnimationSpeedAt(1)));
        }

        [Fact]
        public void MissingConfigFileIsWrittenWithTheDefaults()
        {
            // The folder has no config file yet, so Initialize writes animation_fix.txt with the
            // default values.
            AnimationFixConfigManager.Initialize(m_folder);
            string written = File.ReadAllText(ConfigFile());
            foreach (var line in new[] { "EnableAnimationFix=True", "MaxSafeOverclockMultiplier=30", "MinPauseThresholdMs=50", "LogDetails=False", "LimitAnimationSpeed=True", "MaxAnimationSpeedPercent=300" })
                Assert.Contains(line, written);
            Assert.True(AnimationFixConfigManager.IsFixEnabled());
        }

        [Fact]
        public void TxtValuesAreClampedAndUnreadableOnesKeepTheirDefault()
        {
            // Out-of-range values are clamped: 500 becomes 100, 0 becomes 1 and 50 becomes 100.
            // "yes" is not read as a boolean, so LogDetails keeps false. The comment line and the
            // line with an empty key are part of the input, and the other keys are still read.
            UseConfig("# comment\nMaxSafeOverclockMultiplier=500\nMinPauseThresholdMs=0\nMaxAnimationSpeedPercent=50\nLogDetails=yes\nEnableAnimationFix=False\n=5\n");
            var config = AnimationFixConfigManager.Config;
            Assert.Equal(100, config.MaxSafeOverclockMultiplier);
            Assert.Equal(1, config.MinPauseThresholdMs);
            Assert.Equal(100, config.MaxAnimationSpeedPercent);
            Assert.False(config.LogDetails);
            Assert.False(config.EnableAnimationFix);

            // A number that cannot be read keeps its default of 30.
            UseConfig("MaxSafeOverclockMultiplier=many\n");
            Assert.Equal(30, AnimationFixConfigManager.Config.MaxSafeOverclockMultiplier);
        }

        [Fact]
        public void JsonConfigIsReadWhenItExists()
        {
            UseConfig("{ \"EnableAnimationFix\": false, \"MaxSafeOverclockMultiplier\": 7, \"LimitAnimationSpeed\": false, \"MaxAnimationSpeedPercent\": 450, \"LogDetails\": true }", "animation_fix.json");
            var config = AnimationFixConfigManager.Config;
            Assert.False(config.EnableAnimationFix);
            Assert.Equal(7, config.MaxSafeOverclockMultiplier);
            Assert.False(config.LimitAnimationSpeed);
            Assert.Equal(450, config.MaxAnimationSpeedPercent);
            Assert.True(config.LogDetails);
            // When the JSON file is read, no text file is written beside it.
            Assert.False(File.Exists(ConfigFile()));

            // Saving and then loading again keeps the values read from the JSON file.
            AnimationFixConfigManager.SaveConfig();
            AnimationFixConfigManager.LoadConfig();
            Assert.Equal(450, AnimationFixConfigManager.Config.MaxAnimationSpeedPercent);
            Assert.True(AnimationFixConfigManager.Config.LogDetails);
        }

        [Fact]
        public void NumberOfTheLastJsonKeyTakesEffect()
        {
            // MaxAnimationSpeedPercent is the last key, with no comma after it. Its value of 500
            // is still read and caps the speed at step 8.
            UseConfig("{\n  \"LimitAnimationSpeed\": true,\n  \"MaxAnimationSpeedPercent\": 500\n}\n", "animation_fix.json");
            Assert.Equal(500.Percent(), AnimationSpeedAt(8));
        }
    }
}
