/*
 * Carries a failure flag with a numeric and text result.
 */
using System;

namespace SdPhy
{
    public class SdApiResponse
    {
        public bool Fail { get; set; }

        public UInt32 ResponseValue { get; set; }

        public string ResponseString { get; set; }
    }
}
