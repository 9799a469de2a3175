namespace SdPhy
{
    /// <summary>Value written to the clock register; every speed below Mhz8 waits for the slow clock.</summary>
    public enum SdClock : uint
    {
        Off = 0,
        Mhz8 = 1
    }
}
