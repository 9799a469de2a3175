namespace SdPhy
{
    /// <summary>Data rate: single or double data rate.</summary>
    public enum SdDataMode
    {
        Sdr,
        Ddr
    }
}
