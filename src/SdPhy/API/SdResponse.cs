using System;

namespace SdPhy
{
    /// <summary>Response object containing data obtained from last command sent to the sd host.</summary>
    public class SdResponse
    {
        /// <summary>Status associated with last request to host.</summary>
        public SdResponseStatus Status { get; set; }

        /// <summary>Type of response returned.</summary>
        public SdResponseType ResponseType { get; set; }

        /// <summary>Array of data; type contained in field: 'ResponseType'.</summary>
        public byte[] ResponseData { get; set; }

        /// <summary>Total time it took for host to respond, but not receive ack.</summary>
        public long ResponseTimeMs { get; set; }
    }
}
