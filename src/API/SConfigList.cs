/*
 * A list of configuration parameters for SET_CONFIG. Natively it is a 32-bit count followed by a
 * pointer to the SCONFIG array, aligned to the pointer size.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanromex.Jalrenor.Comms.J2534.API
{
    public class SConfigList {

        public SConfig[] Config;

        /// <summary>
        /// Returns the unmanaged SCONFIG_LIST. The SCONFIG array it points at is a separate block,
        /// handed back through additionalIntPtrs. The caller frees both.
        /// </summary>
        public static IntPtr MakePtrToSConfigList(SConfigList list, out IntPtr additionalIntPtrs) {
            int configSize = Marshal.SizeOf(typeof(SConfig));
            additionalIntPtrs = Marshal.AllocHGlobal(configSize * list.Config.Length);
            for (int i = 0; i < list.Config.Length; i++) {
                Marshal.StructureToPtr(list.Config[i], additionalIntPtrs + i * configSize, false);
            }

            IntPtr intPtrList = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteInt32(intPtrList, list.Config.Length);
            Marshal.WriteIntPtr(intPtrList, IntPtr.Size, additionalIntPtrs);
            return intPtrList;
        }
    }
}
