namespace SdPhy
{
    /// <summary>Status of the last command sent to the sd host.</summary>
    public enum SdResponseStatus
    {
        Success,
        Timeout
    }
}
