/*
 * One message, laid out as the native PASSTHRU_MSG: six 32-bit fields and 4128 data bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanromex.Jalrenor.Comms.J2534.API
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PassThruMsg {
        public ProtocolId ProtocolID;
        public int RxStatus;
        public int TxFlags;
        public int Timestamp;
        public int DataSize;
        public int ExtraDataIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        public byte[] Data;

        /// <summary>
        /// Writes the messages end to end into one unmanaged block, which the caller frees.
        /// </summary>
        public static IntPtr MakePtrToPassThruMsgArray(PassThruMsg[] msgs) {
            int msgSize = Marshal.SizeOf(typeof(PassThruMsg));
            IntPtr intPtrMsgs = Marshal.AllocHGlobal(msgSize * msgs.Length);
            for (int i = 0; i < msgs.Length; i++) {
                Marshal.StructureToPtr(msgs[i], intPtrMsgs + i * msgSize, false);
            }
            return intPtrMsgs;
        }

        public static PassThruMsg[] MakePassThruMsgArrayFromPtr(IntPtr intPtrMsgs, int count) {
            int msgSize = Marshal.SizeOf(typeof(PassThruMsg));
            PassThruMsg[] msgs = new PassThruMsg[count];
            for (int i = 0; i < count; i++) {
                msgs[i] = (PassThruMsg)Marshal.PtrToStructure(intPtrMsgs + i * msgSize, typeof(PassThruMsg));
            }
            return msgs;
        }
    }
}
