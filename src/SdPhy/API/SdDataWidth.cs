namespace SdPhy
{
    /// <summary>Width of the data interface to the card.</summary>
    public enum SdDataWidth
    {
        Bit1,
        Bit4,
        Bit8
    }
}
