/*
 * One configuration parameter, laid out as the native SCONFIG: two 32-bit fields.
 */
using System.Runtime.InteropServices;

namespace Lanromex.Jalrenor.Comms.J2534.API
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SConfig {
        public SConfigId Parameter;
        public int Value;
    }
}
