namespace SdPhy
{
    /// <summary>SD host API on the DUT FPGA.</summary>
    public interface ISdApi
    {
    }
}
