/*
 * The flags passed to PassThruConnect.
 */
using System;

namespace Lanromex.Jalrenor.Comms.J2534.API
{
    /// <summary>
    /// Flags combine by bitwise OR, so CAN_29BIT_ID | ISO9141_NO_CHECKSUM gives 0x300.
    /// </summary>
    [Flags]
    public enum ConnectFlags {
        NONE = 0,
        CAN_29BIT_ID = 0x100,
        ISO9141_NO_CHECKSUM = 0x200,
        CAN_ID_BOTH = 0x800,
        ISO9141_K_LINE_ONLY = 0x1000
    }
}
