/*
 * Wraps a native pass-through function library held by one NativeMethods instance and turns each
 * call's integer status into a ReturnValue. It also moves ids, messages and strings between
 * managed values and unmanaged memory. The usual sequence is to load the library, open a device to
 * get a device id, and connect a channel on that device to get a channel id. Reads, writes,
 * periodic messages, filters and ioctl calls then take that channel id. PassThruIoctl dispatches
 * on the ioctl id, and the pin-switch, battery, programming-voltage and buffer-clear helpers all
 * go through it.
 */
using System;
using System.Runtime.InteropServices;
using Lanromex.Jalrenor.Comms.J2534.API;
using Lanromex.Jalrenor.Comms.J2534.Native;

namespace Lanromex.Jalrenor.Comms.J2534
{
    public class PassThruLibrary 
    {
        /// <summary>
        /// The parameterless constructor loads nothing, so a library has to be loaded later through
        /// LoadPassThruFunctionLibrary before the PassThru methods are called.
        /// </summary>
        private NativeMethods nativeMethods = new NativeMethods();

        public PassThruLibrary()
        {
        }

        public PassThruLibrary(string functionLibraryPath)
        {
            nativeMethods.loadPassThruFunctionLibrary(functionLibraryPath);
        }

        public void LoadPassThruFunctionLibrary(string functionLibraryPath)
        {
            nativeMethods.loadPassThruFunctionLibrary(functionLibraryPath);
        }

        /// <summary>
        /// IntPtr.Zero is passed as the first argument to the native open. deviceId stays 0 unless
        /// the status is STATUS_NOERROR.
        /// </summary>
        public ReturnValue PassThruOpen(out int deviceId) {
            deviceId = 0;
            IntPtr intPtrDeviceId = new IntPtr(deviceId);

            // The driver returns the device id through an IntPtr out slot, which is narrowed to
            // int.
            ReturnValue returnValue = (ReturnValue)this.nativeMethods.PassThruOpen(IntPtr.Zero, out intPtrDeviceId);
            if(returnValue == ReturnValue.STATUS_NOERROR) {
                deviceId = (int)intPtrDeviceId; 
            }
            return returnValue;
        }
        public ReturnValue PassThruClose(int deviceId) {
            return (ReturnValue)this.nativeMethods.PassThruClose(deviceId);
        }

        /// <summary>
        /// The protocol and flag enums are passed as their int values. channelId stays 0 on any
        /// status other than STATUS_NOERROR.
        /// </summary>
        public ReturnValue PassThruConnect(int deviceId, ProtocolId protocolId, ConnectFlags flag, int baudrate, out int channelId) {
            channelId = 0;

            IntPtr intPtrChannelId = new IntPtr(channelId);

            ReturnValue returnValue = (ReturnValue)this.nativeMethods.PassThruConnect(deviceId, (int)protocolId, (int)flag, baudrate, out intPtrChannelId);
            if (returnValue == ReturnValue.STATUS_NOERROR) {
                channelId = (int)intPtrChannelId; 
            }
            return returnValue;

        }
        public ReturnValue PassThruDisconnect(int channelId) {
            return (ReturnValue)this.nativeMethods.PassThruDisconnect(channelId);
        }
         

        /// <summary>
        /// The message array is sized from the incoming numMsgs and marshalled to unmanaged memory
        /// for the driver to fill. For example, numMsgs 10 in and 3 reported back yields a
        /// 3-element msg. A reported count of 0 leaves msg as the 10 default elements allocated
        /// first.
        /// </summary>
        public ReturnValue PassThruReadMsgs(int channelId, out PassThruMsg[] msg, ref int numMsgs, int timeout) {
            msg = new PassThruMsg[numMsgs];
            IntPtr intPtrNumMsgs = new IntPtr(numMsgs);
   
            IntPtr intPtrMsg =  PassThruMsg.MakePtrToPassThruMsgArray(msg);
            int returnValue = this.nativeMethods.PassThruReadMsgs(channelId, intPtrMsg, out intPtrNumMsgs, timeout);

            // numMsgs is overwritten with the driver's count whatever the status, so callers
            // should check the return value before trusting it.
            numMsgs = (int)intPtrNumMsgs;
            if(numMsgs > 0) { 
                msg = PassThruMsg.MakePassThruMsgArrayFromPtr(intPtrMsg, numMsgs);
            }

            Marshal.FreeHGlobal(intPtrMsg);

            return (ReturnValue)returnValue;
        }


        /// <summary>
        /// On entry numMsgs is the number of messages to send. On return it holds the count the
        /// driver reports, set regardless of status.
        /// </summary>
        public ReturnValue PassThruWriteMsgs(int channelId, PassThruMsg[] msg, ref int numMsgs, int timeout) {

            IntPtr intPtrNumMsgs = new IntPtr(numMsgs);

            IntPtr intPtrMsg = PassThruMsg.MakePtrToPassThruMsgArray(msg);
            int returnValue = this.nativeMethods.PassThruWriteMsgs(channelId, intPtrMsg, out intPtrNumMsgs, timeout);

            numMsgs = (int)intPtrNumMsgs;
            Marshal.FreeHGlobal(intPtrMsg);

            return (ReturnValue)returnValue;
        }


        /// <summary>
        /// The single message is wrapped in a one-element array so the shared array marshaller can
        /// be reused.
        /// </summary>
        public ReturnValue PassThruStartPeriodicMsgs(int channelId, PassThruMsg msg, out int msgId, int timeInterval) {
            msgId = 0;

            PassThruMsg[] messages = { msg };
            IntPtr intPtrMsg = PassThruMsg.MakePtrToPassThruMsgArray(messages);

            // The driver writes the new message id into this 4-byte buffer. It is read as an Int32
            // only on STATUS_NOERROR.
            IntPtr intPtrMsgId = Marshal.AllocHGlobal(4);


            ReturnValue returnValue = (ReturnValue)this.nativeMethods.PassThruStartPeriodicMsg(channelId, intPtrMsg, intPtrMsgId, timeInterval);
            if(returnValue == ReturnValue.STATUS_NOERROR) {
                msgId = Marshal.ReadInt32(intPtrMsgId);
            }

            Marshal.FreeHGlobal(intPtrMsg);
            Marshal.FreeHGlobal(intPtrMsgId);

            return returnValue;
        }
        public ReturnValue PassThruStopPeriodicMsgs(int channelId, int msgId) {
            return (ReturnValue)this.nativeMethods.PassThruStopPeriodicMsg(channelId, msgId);
        }
        /// <summary>
        /// Mask and pattern are always marshalled. The flowControl argument is only used for
        /// FLOW_CONTROL_FILTER.
        /// </summary>
        public ReturnValue PassThruStartMsgFilter(int channelId, FilterType filterType, PassThruMsg mask, PassThruMsg pattern, PassThruMsg flowControl, out int filterId) {

            filterId = 0;
            IntPtr intPtrFilterId = new IntPtr(filterId);

            PassThruMsg[] _mask = new PassThruMsg[1] { mask };
            PassThruMsg[] _pattern = new PassThruMsg[1] { pattern };

            IntPtr intPtrMask =  PassThruMsg.MakePtrToPassThruMsgArray(_mask);
            IntPtr intPtrPattern = PassThruMsg.MakePtrToPassThruMsgArray(_pattern);

            // For every other filter type a null pointer goes to the driver in place of a
            // flow-control message.
            IntPtr intPtrFlowControl = IntPtr.Zero;
            if (FilterType.FLOW_CONTROL_FILTER == filterType)
            {
                PassThruMsg[] _flowControl = new PassThruMsg[1] { flowControl };
                intPtrFlowControl = PassThruMsg.MakePtrToPassThruMsgArray(_flowControl);
            }


            ReturnValue returnValue = (ReturnValue)this.nativeMethods.PassThruStartMsgFilter(channelId, (int)filterType, intPtrMask, intPtrPattern, intPtrFlowControl, out intPtrFilterId);
            if(returnValue == ReturnValue.STATUS_NOERROR) {
                filterId = (int)intPtrFilterId;
            }
            
            Marshal.FreeHGlobal(intPtrMask);
            Marshal.FreeHGlobal(intPtrPattern);
            Marshal.FreeHGlobal(intPtrFlowControl);

            return returnValue;

        }
        public ReturnValue PassThruStopMsgFilter(int channelId, int filterId) {
            return (ReturnValue)this.nativeMethods.PassThruStopMsgFilter(channelId, filterId);
        }

        public ReturnValue PassThruSetProgrammingVoltage(int deviceId, int pinNumber, int voltage) {
            
            return (ReturnValue)this.nativeMethods.PassThruSetProgrammingVoltage(deviceId, pinNumber, voltage);
        }

        /// <summary>
        /// Three zeroed 80-byte unmanaged ANSI buffers are created for the driver to write version
        /// text into. All three are read back whatever the returned status.
        /// </summary>
        public ReturnValue PassThruReadVersion(int deviceId, out string firmwareVersion, out string dllVersion, out string apiVersion) {
            firmwareVersion = "";
            dllVersion = "";
            apiVersion = "";

            IntPtr intPtrFirmwareVersion = Marshal.StringToHGlobalAnsi(new string('\0', 80));
            IntPtr intPtrDllVersion = Marshal.StringToHGlobalAnsi(new string('\0', 80));
            IntPtr intPtrApiVersion = Marshal.StringToHGlobalAnsi(new string('\0', 80));

            int returnValue = this.nativeMethods.PassThruReadVersion(deviceId, intPtrFirmwareVersion, intPtrDllVersion, intPtrApiVersion);

            firmwareVersion = Marshal.PtrToStringAnsi(intPtrFirmwareVersion);
            dllVersion = Marshal.PtrToStringAnsi(intPtrDllVersion);
            apiVersion = Marshal.PtrToStringAnsi(intPtrApiVersion);

            Marshal.FreeHGlobal(intPtrFirmwareVersion);
            Marshal.FreeHGlobal(intPtrDllVersion);
            Marshal.FreeHGlobal(intPtrApiVersion);

            return (ReturnValue)returnValue;
        }

        /// <summary>
        /// The driver writes its error text into a zeroed 80-byte unmanaged buffer, which is read
        /// back as ANSI text and then freed.
        /// </summary>
        public ReturnValue PassThruGetLastError(out string errorDescription) {
            errorDescription = "";
            IntPtr intPtrErrorDescription = Marshal.StringToHGlobalAnsi(new string('\0', 80));

            int returnValue = this.nativeMethods.PassThruGetLastError(intPtrErrorDescription);

            errorDescription = Marshal.PtrToStringAnsi(intPtrErrorDescription);

            Marshal.FreeHGlobal(intPtrErrorDescription);

            return (ReturnValue)returnValue;
        }

        /// <summary>
        /// Only SET_CONFIG, the two voltage reads and the five clear ids reach the driver. Any
        /// other id returns STATUS_NOERROR with output null and no native call.
        /// </summary>
        public ReturnValue PassThruIoctl(int channelId, IoctlId ioctlId, Object input, out Object output) {
            output = null;

            IntPtr inputStruct = IntPtr.Zero;
            IntPtr outputStruct = IntPtr.Zero;

            ReturnValue returnValue = ReturnValue.STATUS_NOERROR;
            if(IoctlId.SET_CONFIG == ioctlId) {
                IntPtr additionalIntPtrs;
                // input is cast to SConfigList, so any other non-null type throws
                // InvalidCastException before the driver is called. The extra pointer produced
                // while building the list is freed right after the call.
                returnValue = (ReturnValue)this.nativeMethods.PassThruIoctl(channelId, (int)ioctlId, inputStruct = SConfigList.MakePtrToSConfigList((API.SConfigList)input, out additionalIntPtrs), outputStruct);
                Marshal.FreeHGlobal(additionalIntPtrs);
            } else if (IoctlId.READ_VBATT == ioctlId || IoctlId.READ_PROG_VOLTAGE == ioctlId) {

                // The reading lands in an 8-byte buffer. Its first four bytes are read as an Int32
                // and boxed into output even when the status reports failure.
                outputStruct = Marshal.AllocHGlobal(8);
                returnValue = (ReturnValue)this.nativeMethods.PassThruIoctl(channelId, (int)ioctlId, inputStruct, outputStruct);
                output = Marshal.ReadInt32(outputStruct);

            } else if(IoctlId.CLEAR_TX_BUFFER == ioctlId || IoctlId.CLEAR_RX_BUFFER == ioctlId || IoctlId.CLEAR_PERIODIC_MSGS == ioctlId || IoctlId.CLEAR_MSG_FILTERS == ioctlId || IoctlId.CLEAR_FUNCT_MSG_LOOKUP_TABLE == ioctlId) {
                returnValue = (ReturnValue)this.nativeMethods.PassThruIoctl(channelId, (int)ioctlId, inputStruct, outputStruct);
            }

            Marshal.FreeHGlobal(inputStruct);
            Marshal.FreeHGlobal(outputStruct);

            return returnValue;
        }


        /// <summary>
        /// Packs pp into the high byte and ss into the low byte as hex text. For example, pp 6 and
        /// ss 14 give "06"+"0E", parsed as 0x060E = 1550, which equals pp*256+ss while ss is 0–255.
        /// </summary>
        public ReturnValue PassThruSwitchPins(int channelId, int pp, int ss) {

            int pins = Convert.ToInt32(pp.ToString("X2") + ss.ToString("X2"), 16);
            SConfig sConfig = new SConfig {
                Parameter = SConfigId.J1962_PINS,
                Value = pins
            };

            SConfigList sConfigList = new SConfigList {
                Config = new SConfig[] { sConfig }
            };

            Object output = null;
            // The packed pins go to the driver as a single J1962_PINS SET_CONFIG parameter on the
            // given channel.
            return this.PassThruIoctl(channelId, IoctlId.SET_CONFIG, sConfigList, out output);
        }

        /// <summary>
        /// deviceId is passed where PassThruIoctl expects a channel id. The millivolt reading is
        /// divided by 1000, so 12600 becomes 12.6, and voltage stays 0 on failure.
        /// </summary>
        public ReturnValue PassThruReadVbatt(int deviceId, out double voltage) {

            Object output = Double.NaN;
            voltage = 0;

            ReturnValue code = this.PassThruIoctl(deviceId, IoctlId.READ_VBATT, null, out output);
            
            if (code == ReturnValue.STATUS_NOERROR) {                
                voltage = Convert.ToDouble(output) / 1000;
            }

            return code;
        }

        public ReturnValue PassThruReadProgrammingVoltage(int deviceId, out int voltage) {

            Object output = 0;

            ReturnValue code = this.PassThruIoctl(deviceId, IoctlId.READ_PROG_VOLTAGE, null, out output);
            // Unboxed without checking the status. For this ioctl id PassThruIoctl always stores a
            // boxed Int32 in output, so the cast holds, and the raw value is returned unscaled.
            voltage = (int)output;

            return code;
        }

        /// <summary>
        /// Both clear helpers send no input and ignore output, returning only the driver's status.
        /// </summary>
        public ReturnValue PassThruClearTxBuffer(int channelId) {

            Object output = null;

            return this.PassThruIoctl(channelId, IoctlId.CLEAR_TX_BUFFER, null, out output);
        }

        public ReturnValue PassThruClearRxBuffer(int channelId) {
            Object output = null;

            return this.PassThruIoctl(channelId, IoctlId.CLEAR_RX_BUFFER, null, out output);
        }
    }
}
