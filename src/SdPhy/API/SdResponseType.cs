namespace SdPhy
{
    /// <summary>Response expected for a command; sets the response type field of the command register.</summary>
    public enum SdResponseType
    {
        NoResponse,
        Response1,
        Response1B,
        Response2
    }
}
