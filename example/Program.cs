/*
 * Lists the installed pass-through interfaces, then echoes one message through the named one:
 *   PassThruExample.exe <device name> "<hex bytes>"
 * It opens the device, reads its versions and battery voltage, connects a channel on the first
 * protocol it supports, sets a pass filter that lets every message through, writes the message
 * and reads back what arrives.
 */
using System;
using System.Linq;
using Lanromex.Jalrenor.Comms.J2534;
using Lanromex.Jalrenor.Comms.J2534.API;
using Lanromex.Jalrenor.Comms.J2534.WinRegistry;

namespace Lanromex.Jalrenor.Comms.J2534.Example
{
    /// <summary>
    /// Every status is logged through report, and only a failed open ends the run early; other
    /// failures are printed and the sequence goes on.
    /// </summary>
    public class Program {

        /// <summary>
        /// Prints the call name with its status and hands the status back, so one expression can
        /// both log a call and test its result.
        /// </summary>
        private static ReturnValue report(string call, ReturnValue code) {
            Console.WriteLine(call + ": " + code);
            return code;
        }

        public static int Main(string[] args) {
            // The list is printed before the argument check, so running with no arguments still
            // shows the names that can be given as the first argument.
            foreach (InstalledPassThruDevice installed in InstalledPassThruDevice.InstalledPassThruDevices) {
                Console.WriteLine("Installed: " + installed.Name + " (" + installed.Vendor + "), protocols " + string.Join(", ", installed.SupportedProtocols));
            }
            if (args.Length < 2) {
                Console.WriteLine("Usage: PassThruExample.exe <device name> \"<hex bytes>\"");
                return 1;
            }

            // The tests show this lookup ignores case and returns null for an unknown name rather
            // than throwing.
            InstalledPassThruDevice device = InstalledPassThruDevice.GetPassThruDeviceByName(args[0]);
            if (device == null) {
                Console.WriteLine("No installed pass-through device is named " + args[0]);
                return 1;
            }
            // Splits on spaces and parses each token as base 16, so "02 01 0D" gives {0x02, 0x01,
            // 0x0D}; a token that is not hex, or is above FF such as "7E0", makes Convert.ToByte
            // throw.
            byte[] bytes = args[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(hex => Convert.ToByte(hex, 16)).ToArray();

            // Constructing the library loads and binds the vendor's function library, so a path
            // that does not load throws DllNotFoundException here, before any device is opened.
            PassThruLibrary library = new PassThruLibrary(device.FunctionLibrary);
            int deviceId;
            if (report("PassThruOpen", library.PassThruOpen(out deviceId)) != ReturnValue.STATUS_NOERROR) {
                return 1;
            }

            string firmwareVersion, dllVersion, apiVersion;
            report("PassThruReadVersion", library.PassThruReadVersion(deviceId, out firmwareVersion, out dllVersion, out apiVersion));
            device.FirmwareVersion = firmwareVersion;
            device.DllVersion = dllVersion;
            device.ApiVersion = apiVersion;
            Console.WriteLine("Firmware " + device.FirmwareVersion + ", library " + device.DllVersion + ", API " + device.ApiVersion);

            double voltage;
            report("PassThruReadVbatt", library.PassThruReadVbatt(deviceId, out voltage));
            Console.WriteLine("Battery " + voltage + " V");

            // Takes the first protocol the device lists; an empty list makes this index throw.
            ProtocolId protocolId = device.SupportedProtocols[0];
            // CAN and ISO15765 connect at 500000 baud and every other protocol at 10400, so an
            // ISO9141 first entry gives 10400.
            int baudrate = protocolId == ProtocolId.CAN || protocolId == ProtocolId.ISO15765 ? 500000 : 10400;
            int channelId;
            if (report("PassThruConnect " + protocolId, library.PassThruConnect(deviceId, protocolId, ConnectFlags.NONE, baudrate, out channelId)) == ReturnValue.STATUS_NOERROR) {
                // Data must be the full 4128 bytes that the marshalled layout declares. With
                // DataSize 1 and a zero mask byte, any first byte matches the zero pattern, so the
                // filter passes every message. The same message also fills the flow-control slot.
                PassThruMsg any = new PassThruMsg { ProtocolID = protocolId, DataSize = 1, Data = new byte[4128] };
                int filterId;
                report("PassThruStartMsgFilter", library.PassThruStartMsgFilter(channelId, FilterType.PASS_FILTER, any, any, any, out filterId));

                // DataSize tells the driver how many of the 4128 bytes are the message; more than
                // 4128 input bytes make the CopyTo below throw.
                PassThruMsg msg = new PassThruMsg { ProtocolID = protocolId, DataSize = bytes.Length, Data = new byte[4128] };
                bytes.CopyTo(msg.Data, 0);
                // The count goes in as the number of messages offered and comes back as the number
                // written.
                int numMsgs = 1;
                report("PassThruWriteMsgs", library.PassThruWriteMsgs(channelId, new PassThruMsg[] { msg }, ref numMsgs, 100));
                Console.WriteLine("Written " + numMsgs + " message(s)");

                PassThruMsg[] received;
                // Asks for up to ten messages; numMsgs comes back as the number received and
                // bounds the print loop.
                numMsgs = 10;
                report("PassThruReadMsgs", library.PassThruReadMsgs(channelId, out received, ref numMsgs, 100));
                for (int i = 0; i < numMsgs; i++) {
                    // BitConverter separates bytes with dashes, as in 00-00-07-E8, so they are
                    // swapped for spaces to match the input format.
                    Console.WriteLine("Read: " + BitConverter.ToString(received[i].Data, 0, received[i].DataSize).Replace('-', ' '));
                }
                // Disconnect runs only after a successful connect, while the close below runs
                // whether or not the channel was opened.
                report("PassThruDisconnect", library.PassThruDisconnect(channelId));
            }
            report("PassThruClose", library.PassThruClose(deviceId));
            return 0;
        }
    }
}
