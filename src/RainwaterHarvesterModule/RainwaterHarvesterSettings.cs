/*
 * Holds a harvester's overclock rate, which starts at one hundred percent unless a value is given.
 */
using Mafi;

namespace OverclockingMod.RainwaterHarvesterModule;

public class RainwaterHarvesterSettings
{
    public Percent ClockRate { get; set; }

    public RainwaterHarvesterSettings()
    {
        ClockRate = Percent.Hundred;
    }

    public RainwaterHarvesterSettings(Percent clockRate)
    {
        ClockRate = clockRate;
    }
}
