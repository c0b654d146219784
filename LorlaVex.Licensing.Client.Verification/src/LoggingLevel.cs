using System;

namespace LorlaVex.Licensing.Client.Verification
{
    /// <summary>
    /// Level of detail to write to license verification log file
    /// </summary>
    [Flags]
    public enum LoggingLevel : int
    {
        /// <summary>
        /// No logging
        /// </summary>
        Disabled = 0x00000000,

        /// <summary>
        /// Log general info and error messages
        /// </summary>
        Trace = 0x00000001,

        /// <summary>
        /// Log performance-related messages
        /// </summary>
        Performance = 0x00000002

    }
}
