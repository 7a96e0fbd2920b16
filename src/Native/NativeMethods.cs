/*
 * Loads a vendor's J2534 04.04 function library with kernel32's LoadLibrary and binds its fourteen
 * PassThru exports as stdcall delegates. PassThruLibrary calls each one through the field named
 * after it. Ids and counts come back through an IntPtr slot, which also carries the count in for
 * reads and writes.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lanromex.Jalrenor.Comms.J2534.Native
{
    public class NativeMethods {

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruOpenFunction(IntPtr name, out IntPtr deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruCloseFunction(int deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruConnectFunction(int deviceId, int protocolId, int flags, int baudrate, out IntPtr channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruDisconnectFunction(int channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruReadWriteMsgsFunction(int channelId, IntPtr msg, out IntPtr numMsgs, int timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStartPeriodicMsgFunction(int channelId, IntPtr msg, IntPtr msgId, int timeInterval);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStopFunction(int channelId, int id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStartMsgFilterFunction(int channelId, int filterType, IntPtr mask, IntPtr pattern, IntPtr flowControl, out IntPtr filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruSetProgrammingVoltageFunction(int deviceId, int pinNumber, int voltage);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruReadVersionFunction(int deviceId, IntPtr firmwareVersion, IntPtr dllVersion, IntPtr apiVersion);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruGetLastErrorFunction(IntPtr errorDescription);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruIoctlFunction(int channelId, int ioctlId, IntPtr input, IntPtr output);

        public PassThruOpenFunction PassThruOpen;
        public PassThruCloseFunction PassThruClose;
        public PassThruConnectFunction PassThruConnect;
        public PassThruDisconnectFunction PassThruDisconnect;
        public PassThruReadWriteMsgsFunction PassThruReadMsgs;
        public PassThruReadWriteMsgsFunction PassThruWriteMsgs;
        public PassThruStartPeriodicMsgFunction PassThruStartPeriodicMsg;
        public PassThruStopFunction PassThruStopPeriodicMsg;
        public PassThruStartMsgFilterFunction PassThruStartMsgFilter;
        public PassThruStopFunction PassThruStopMsgFilter;
        public PassThruSetProgrammingVoltageFunction PassThruSetProgrammingVoltage;
        public PassThruReadVersionFunction PassThruReadVersion;
        public PassThruGetLastErrorFunction PassThruGetLastError;
        public PassThruIoctlFunction PassThruIoctl;

        /// <summary>
        /// Throws DllNotFoundException naming the path when the library does not load. An export
        /// that the library lacks throws when it is bound.
        /// </summary>
        public void loadPassThruFunctionLibrary(string functionLibraryPath) {
            IntPtr module = LoadLibrary(functionLibraryPath);
            if (module == IntPtr.Zero) {
                throw new DllNotFoundException("Cannot load pass-through function library " + functionLibraryPath + " (error " + Marshal.GetLastWin32Error() + ")");
            }

            // Each public field is bound to the export of its own name.
            foreach (FieldInfo field in GetType().GetFields()) {
                field.SetValue(this, Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, field.Name), field.FieldType));
            }
        }
    }
}
