/*
 * Runs each PassThruLibrary job against the loopback stand-in device of stubs/, loaded by its path.
 * Every test opens its own device and channel, and closing the device drops the channel.
 */
using System;
using System.IO;
using Lanromex.Jalrenor.Comms.J2534;
using Lanromex.Jalrenor.Comms.J2534.API;
using Xunit;

namespace Lanromex.Jalrenor.Comms.J2534.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so no device or
    /// channel state carries from one test to the next.
    /// </summary>
    public class PassThruLibraryTests : IDisposable {

        /// <summary>
        /// Resolved against the test output folder, where the built loopback library must lie.
        /// </summary>
        private static readonly string STUB_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpassthru_device.so");

        /// <summary>
        /// The field initializer runs before the constructor body, so the library is loaded before
        /// PassThruOpen is called.
        /// </summary>
        private PassThruLibrary library = new PassThruLibrary(STUB_PATH);
        private int deviceId;
        private int channelId;

        public PassThruLibraryTests() {
            ok(library.PassThruOpen(out deviceId));
            // A CAN channel with 29-bit ids at 500000 baud; the helper messages therefore begin
            // with four id bytes, as in 00 00 07 E8.
            ok(library.PassThruConnect(deviceId, ProtocolId.CAN, ConnectFlags.CAN_29BIT_ID, 500000, out channelId));
        }

        public void Dispose() {
            // The status is ignored because some tests close the device themselves, and a second
            // close returns ERR_INVALID_DEVICE_ID.
            library.PassThruClose(deviceId);
        }

        private static void ok(ReturnValue code) {
            Assert.Equal(ReturnValue.STATUS_NOERROR, code);
        }

        private static PassThruMsg message(ProtocolId protocolId, params byte[] bytes) {
            // Data always holds the 4128 bytes the layout needs, and DataSize marks the used ones:
            // can(0, 0, 7, 0xE8, 0x41) has DataSize 5.
            PassThruMsg msg = new PassThruMsg { ProtocolID = protocolId, DataSize = bytes.Length, Data = new byte[4128] };
            bytes.CopyTo(msg.Data, 0);
            return msg;
        }

        private static PassThruMsg can(params byte[] bytes) {
            return message(ProtocolId.CAN, bytes);
        }

        private ReturnValue write(PassThruMsg msg) {
            int numMsgs = 1;
            ReturnValue code = library.PassThruWriteMsgs(channelId, new PassThruMsg[] { msg }, ref numMsgs, 100);
            // The count comes back as 1 on success and 0 on any refusal, and the helper asserts
            // this for every write.
            Assert.Equal(code == ReturnValue.STATUS_NOERROR ? 1 : 0, numMsgs);
            return code;
        }

        /// <summary>
        /// numMsgs is passed by value here, so the returned count is dropped and the tests check
        /// msgs.Length instead.
        /// </summary>
        private ReturnValue read(out PassThruMsg[] msgs, int numMsgs) {
            return library.PassThruReadMsgs(channelId, out msgs, ref numMsgs, 100);
        }

        private int startFilter(FilterType filterType, PassThruMsg mask, PassThruMsg pattern) {
            int filterId;
            // Every filter type is given the same flow-control message, not only
            // FLOW_CONTROL_FILTER.
            ok(library.PassThruStartMsgFilter(channelId, filterType, mask, pattern, can(0, 0, 7, 0xE0), out filterId));
            return filterId;
        }

        [Fact]
        public void LoadsTheFunctionLibraryLaterOrRefusesAPathThatDoesNotLoad() {
            PassThruLibrary later = new PassThruLibrary();
            later.LoadPassThruFunctionLibrary(STUB_PATH);
            int otherDeviceId;
            ok(later.PassThruOpen(out otherDeviceId));
            ok(later.PassThruClose(otherDeviceId));

            DllNotFoundException e = Assert.Throws<DllNotFoundException>(() => new PassThruLibrary("/nonexistent/passthru.so"));
            Assert.Contains("/nonexistent/passthru.so", e.Message);
        }

        [Fact]
        public void RefusesUnknownDeviceAndChannelIdsAndTellsTheLastError() {
            int unused;
            Assert.Equal(ReturnValue.ERR_INVALID_DEVICE_ID, library.PassThruConnect(99, ProtocolId.CAN, ConnectFlags.NONE, 500000, out unused));
            ok(library.PassThruDisconnect(channelId));
            Assert.Equal(ReturnValue.ERR_INVALID_CHANNEL_ID, library.PassThruDisconnect(channelId));
            ok(library.PassThruClose(deviceId));
            Assert.Equal(ReturnValue.ERR_INVALID_DEVICE_ID, library.PassThruClose(deviceId));

            string error;
            ok(library.PassThruGetLastError(out error));
            Assert.Equal("PassThruClose refused device id " + deviceId, error);
        }

        [Fact]
        public void WritesMessagesThatAPassFilterLoopsBackToRead() {
            // A mask of FF FF FF FF with pattern 00 00 07 E8 passes id 7E8 only. The 7E9 write is
            // sent but never looped back, and the ISO9141 message is refused on this CAN channel.
            startFilter(FilterType.PASS_FILTER, can(0xFF, 0xFF, 0xFF, 0xFF), can(0, 0, 7, 0xE8));
            ok(write(can(0, 0, 7, 0xE8, 0x41, 0x0D)));
            ok(write(can(0, 0, 7, 0xE9, 0x41)));
            ok(write(can(0, 0, 7, 0xE8, 0x7F)));
            Assert.Equal(ReturnValue.ERR_MSG_PROTOCOL_ID, write(message(ProtocolId.ISO9141, 0, 0, 7, 0xE8)));

            PassThruMsg[] msgs;
            ok(read(out msgs, 10));
            // Two of the three CAN writes come back, in the order they were written.
            Assert.Equal(2, msgs.Length);
            Assert.Equal(6, msgs[0].DataSize);
            Assert.Equal(0x0D, msgs[0].Data[5]);
            Assert.Equal(0x7F, msgs[1].Data[4]);
            // The first read drained the queue, so a second read finds it empty.
            Assert.Equal(ReturnValue.ERR_BUFFER_EMPTY, read(out msgs, 10));
        }

        [Fact]
        public void BlockFilterDropsWhatAPassFilterLetsThroughUntilItIsStopped() {
            // Mask FF with pattern 00 tests only the first byte, which is 00 in every id used
            // here, so this pass filter admits everything.
            startFilter(FilterType.PASS_FILTER, can(0xFF), can(0));
            int blockId = startFilter(FilterType.BLOCK_FILTER, can(0xFF, 0xFF, 0xFF, 0xFF), can(0, 0, 7, 0xDF));
            int flowControlId = startFilter(FilterType.FLOW_CONTROL_FILTER, can(0xFF, 0xFF, 0xFF, 0xFF), can(0, 0, 7, 0xE8));
            ok(write(can(0, 0, 7, 0xDF, 0x01)));
            PassThruMsg[] msgs;
            // The block filter on 7DF outranks the pass filter, so the write is not looped back.
            Assert.Equal(ReturnValue.ERR_BUFFER_EMPTY, read(out msgs, 1));

            ok(library.PassThruStopMsgFilter(channelId, blockId));
            ok(library.PassThruStopMsgFilter(channelId, flowControlId));
            // A stopped filter id is no longer valid, so stopping it again is refused.
            Assert.Equal(ReturnValue.ERR_INVALID_FILTER_ID, library.PassThruStopMsgFilter(channelId, blockId));
            ok(write(can(0, 0, 7, 0xDF, 0x01)));
            // With the block filter gone, the pass-all filter lets the same message loop back.
            ok(read(out msgs, 1));
        }

        [Fact]
        public void StartsAndStopsAPeriodicMessage() {
            int msgId;
            // The last argument is the repeat interval handed to the driver, and the returned id
            // is what the stop call below takes.
            ok(library.PassThruStartPeriodicMsgs(channelId, can(0, 0, 7, 0xDF, 0x3E), out msgId, 2000));
            ok(library.PassThruStopPeriodicMsgs(channelId, msgId));
            // A stopped periodic id cannot be stopped twice.
            Assert.Equal(ReturnValue.ERR_INVALID_MSG_ID, library.PassThruStopPeriodicMsgs(channelId, msgId));
        }

        [Fact]
        public void SetsAndReadsBackTheProgrammingVoltageOnAValidPinOnly() {
            // Pin 12 accepts 18000 mV and pin 7 is refused. The refusal leaves the stored 18000 in
            // place, as the read-back shows.
            ok(library.PassThruSetProgrammingVoltage(deviceId, 12, 18000));
            Assert.Equal(ReturnValue.ERR_PIN_INVALID, library.PassThruSetProgrammingVoltage(deviceId, 7, 5000));
            int voltage;
            ok(library.PassThruReadProgrammingVoltage(deviceId, out voltage));
            Assert.Equal(18000, voltage);
        }

        [Fact]
        public void ReadsTheBatteryInVolts() {
            // The loopback library takes the battery reading in millivolts from this variable:
            // 12600 mV comes back as 12.6 V, compared to three decimal places.
            Environment.SetEnvironmentVariable("PASSTHRU_STUB_VBATT_MV", "12600");
            double voltage;
            ok(library.PassThruReadVbatt(deviceId, out voltage));
            Assert.Equal(12.6, voltage, 3);
            Assert.Equal(ReturnValue.ERR_INVALID_DEVICE_ID, library.PassThruReadVbatt(99, out voltage));
            // A refused read leaves voltage at 0.
            Assert.Equal(0, voltage);
        }

        [Fact]
        public void ReadsTheVersions() {
            string firmwareVersion, dllVersion, apiVersion;
            ok(library.PassThruReadVersion(deviceId, out firmwareVersion, out dllVersion, out apiVersion));
            Assert.Equal("loopback firmware 1.0", firmwareVersion);
            Assert.Equal("loopback library 1.0", dllVersion);
            Assert.Equal("04.04", apiVersion);
        }

        [Fact]
        public void IoctlSendsOnlyTheIdsItKnowsToTheDriver() {
            object output;
            // GET_CONFIG on unknown channel 99 still reports success with a null output, so it
            // never meets the driver's channel check, while CLEAR_FUNCT_MSG_LOOKUP_TABLE reaches
            // the driver and is refused.
            ok(library.PassThruIoctl(99, IoctlId.GET_CONFIG, null, out output));
            Assert.Null(output);
            Assert.Equal(ReturnValue.ERR_INVALID_CHANNEL_ID, library.PassThruIoctl(99, IoctlId.CLEAR_FUNCT_MSG_LOOKUP_TABLE, null, out output));
            ok(library.PassThruIoctl(channelId, IoctlId.CLEAR_FUNCT_MSG_LOOKUP_TABLE, null, out output));

            int msgId;
            ok(library.PassThruStartPeriodicMsgs(channelId, can(0, 0, 7, 0xDF, 0x3E), out msgId, 2000));
            // Clearing periodic messages drops the one just started, so stopping its id afterwards
            // fails.
            ok(library.PassThruIoctl(channelId, IoctlId.CLEAR_PERIODIC_MSGS, null, out output));
            Assert.Equal(ReturnValue.ERR_INVALID_MSG_ID, library.PassThruStopPeriodicMsgs(channelId, msgId));

            int filterId = startFilter(FilterType.PASS_FILTER, can(0), can(0));
            // Clearing filters invalidates every filter id, so stopping the one just started is
            // refused.
            ok(library.PassThruIoctl(channelId, IoctlId.CLEAR_MSG_FILTERS, null, out output));
            Assert.Equal(ReturnValue.ERR_INVALID_FILTER_ID, library.PassThruStopMsgFilter(channelId, filterId));
        }

        [Fact]
        public void SwitchesToTwoDifferentJ1962Pins() {
            // Two distinct pins are accepted; the same pin twice, or the pair 3 and 17, is
            // refused.
            ok(library.PassThruSwitchPins(channelId, 6, 14));
            Assert.Equal(ReturnValue.ERR_PIN_INVALID, library.PassThruSwitchPins(channelId, 6, 6));
            Assert.Equal(ReturnValue.ERR_PIN_INVALID, library.PassThruSwitchPins(channelId, 3, 17));
        }

        [Fact]
        public void ClearsTheTransmitAndReceiveBuffers() {
            startFilter(FilterType.PASS_FILTER, can(0), can(0));
            ok(write(can(0, 0, 7, 0xE8)));
            ok(library.PassThruClearTxBuffer(channelId));
            // Clearing the receive buffer removes the message the pass-all filter looped back, so
            // the read below finds nothing.
            ok(library.PassThruClearRxBuffer(channelId));
            PassThruMsg[] msgs;
            Assert.Equal(ReturnValue.ERR_BUFFER_EMPTY, read(out msgs, 1));
        }
    }
}
