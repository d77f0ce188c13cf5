/*
 * Drives the CAN commands of CommandsMicrocontroller against controller 5 of the MesSy device held
 * by MesSyFixture, through a CommunicationMesSy connection on the loopback address. Frames sent on
 * Can1 are received back on Can1, so most checks send frames and then read them with Read.
 * Settings without a read-back command are checked on the fixture's Microcontroller object, uc.
 * The class belongs to the "Fixed device ports" collection so it does not run alongside other
 * tests on those ports. The last test switches to a CommunicationCANny connection to check its
 * frame size limit.
 */
using RENDANOR.MesSyII.Lib;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

[Collection("Fixed device ports")]
public class MesSyCanTests : IClassFixture<MesSyFixture>, IDisposable
{
    /// <summary>
    /// Uc is the 1-based controller number used in commands; the fixture's Controllers list is
    /// 0-based, hence Uc - 1 below.
    /// </summary>
    const byte Uc = 5;
    /// <summary>
    /// On the device object, Can1 is uc.Can[0] and Can2 is uc.Can[1].
    /// </summary>
    const CanController Can1 = CanController.Can1External, Can2 = CanController.Can2Onboard;
    readonly MesSyFixture devices;
    readonly Microcontroller uc;
    readonly CommunicationMesSy comm = new();

    public MesSyCanTests(MesSyFixture devices)
    {
        this.devices = devices;
        uc = devices.MesSy.Controllers[Uc - 1];
        comm.Connect("127.0.0.1 -1 1 0 FALSE");
        // The fixture and its device live for the whole class, so the controller is reset before
        // every test to stop filters, running objects and buffered frames from carrying over.
        CommandsMicrocontroller.Reset(comm, Uc, true, false, false, false, false, false, false, false);
    }

    public void Dispose() => comm.Disconnect();

    /// <summary>
    /// Reads up to count frames, 50 unless given, from the controller's receive buffer, and drops
    /// the overflow value the call returns.
    /// </summary>
    List<CanFdMessage> Read(CanController controller, byte count = 50)
    {
        CommandsMicrocontroller.ReadCanMessages(comm, Uc, controller, count, out List<CanFdMessage> messages);
        return messages;
    }

    /// <summary>
    /// Every frame built here targets Can1. It is marked extended only when the id is above
    /// MaxStandardMessageId, so 0x123 is standard and 0x18DAF110 extended.
    /// </summary>
    static CanFdMessage Message(uint id, params byte[] data) => new(Can1, id > CanFdMessage.MaxStandardMessageId, id, data);

    [Fact]
    public void CanSetUp()
    {
        // The device stores termination values as numbers: Ohm60 shows as 1 on Can2, and Ohm120 as
        // 2 on Can1.
        CommandsMicrocontroller.CanInit(comm, Uc, new CanFdInit { Controller = Can2, Termination = TerminationResistorValue.Ohm60 });
        Assert.Equal(1, uc.Can[1].Termination);
        CommandsMicrocontroller.SetCanTermination(comm, Uc, Can1, TerminationResistorValue.Ohm120);
        Assert.Equal(2, uc.Can[0].Termination);

        // The two timing sets give back the bitrate and sample point the device computes: 500
        // kbit/s nominal and 4 Mbit/s data, both sampled at 80%.
        CommandsMicrocontroller.SetCanBaudrate(comm, Uc, Can1, new CanFdTimingParameter(1, 16, 63, 16), new CanFdTimingParameter(1, 2, 7, 2), out CanFdTimingResult nominal, out CanFdTimingResult data);
        Assert.Equal((500000u, 80.0), (nominal.Bitrate, nominal.SamplePoint));
        Assert.Equal((4000000u, 80.0), (data.Bitrate, data.SamplePoint));
        // The overload with named rates stores the data rate as its enum value in DataBaudrate.
        CommandsMicrocontroller.SetCanBaudrate(comm, Uc, Can1, CanBaudrateNominal.KBit250, CanBaudrateData.KBit2000);
        Assert.Equal((byte)CanBaudrateData.KBit2000, uc.Can[0].DataBaudrate);
        // Both this overload with true and the nominal-only overload below store the nominal rate
        // with bit 0x40 added.
        CommandsMicrocontroller.SetCanBaudrate(comm, Uc, Can2, true, CanBaudrateNominal.KBit500, CanBaudrateData.KBit1000);
        Assert.Equal(0x40 | (byte)CanBaudrateNominal.KBit500, uc.Can[1].Baudrate);
        CommandsMicrocontroller.SetCanBaudrate(comm, Uc, Can1, CanBaudrateNominal.KBit125);
        Assert.Equal(0x40 | (byte)CanBaudrateNominal.KBit125, uc.Can[0].Baudrate);

        CommandsMicrocontroller.CanFdSetTxDelay(comm, Uc, new CanTxDelay { Controller = Can2, Delay = 7 });
        Assert.Equal(7, uc.Can[1].TxDelay);
        // The device refuses a delay of 0x10, and the refusal reaches the caller as a plain
        // Exception.
        Assert.Throws<Exception>(() => CommandsMicrocontroller.CanFdSetTxDelay(comm, Uc, Can1, 0x10));

        // With the transceiver off, a sent frame is not received back, so the read is empty; the
        // transceiver is switched on again before the filter checks.
        CommandsMicrocontroller.SetCanTransceiverState(comm, Uc, Can1, false);
        CommandsMicrocontroller.SendCanMessage(comm, Uc, Message(0x100, 1));
        Assert.Empty(Read(Can1));
        CommandsMicrocontroller.SetCanTransceiverState(comm, Uc, Can1, true);

        // This filter passes the listed standard id 0x123 and extended id 0x18DAF110, so 0x100 is
        // dropped.
        CommandsMicrocontroller.SetCanFilter(comm, Uc, new CanFilter(false, Can1, [0x123], [0x18DAF110]));
        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x100, 1), Message(0x123, 2), Message(0x18DAF110, 3)]);
        Assert.Equal(new uint[] { 0x123, 0x18DAF110 }, Read(Can1).Select(m => m.Id));
        var masks = Enumerable.Repeat(new uint[] { 0x18DAF100, 0x1FFFFF00 }, 14).SelectMany(pair => pair).ToList(); // all 14 filter banks of a controller
        // Each pair is id and mask: 0x18DAF1F1 & 0x1FFFFF00 = 0x18DAF100 matches and passes, while
        // 0x100 has no match and is dropped.
        CommandsMicrocontroller.SetCanFilter(comm, Uc, new CanFilter(false, Can1, masks, [], [], [], [], [], [], []));
        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x100, 1), Message(0x18DAF1F1, 2)]);
        Assert.Equal(new uint[] { 0x18DAF1F1 }, Read(Can1).Select(m => m.Id));
        // The filter set with true and empty lists lets 0x7E0 through later, an id neither earlier
        // filter passed.
        CommandsMicrocontroller.SetCanFilter(comm, Uc, new CanFilter(true, Can1, [], []));

        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x10, 1), Message(0x11, 2)]);
        // Clearing both transmit and receive buffers drops the two frames just sent, so nothing is
        // left to read.
        CommandsMicrocontroller.ClearCanTxRxBuffer(comm, Uc, Can1, true, true);
        Assert.Empty(Read(Can1));

        // Extended FIFO mode keeps only the answer identifier until the default behaviour is restored.
        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x7E0, 0x22), Message(0x7E8, 0x62)], 0x7E8);
        Assert.Equal(new uint[] { 0x7E8 }, Read(Can1).Select(m => m.Id));
        CommandsMicrocontroller.RestoreFifoDefaultBehaviour(comm, Uc, Can1);
        // After RestoreFifoDefaultBehaviour, the request id 0x7E0 is received again.
        CommandsMicrocontroller.SendCanMessage(comm, Uc, Message(0x7E0, 0x22));
        Assert.Single(Read(Can1));
    }

    [Fact]
    public void CanTrafficLoopsBack()
    {
        // A 24-byte frame with the extended, FD and bit-rate-switch flags set; the read-back
        // checks all three and the data.
        var fd = new CanFdMessage(Can1, true, true, true, 0x1ABCDEF0, Enumerable.Range(0, 24).Select(i => (byte)i).ToArray());
        CommandsMicrocontroller.SendCanMessage(comm, Uc, Message(0x321, 9, 8, 7));
        CommandsMicrocontroller.SendCanMessage(comm, Uc, [fd, Message(0x10, 1)]);

        // Asking for one frame returns the oldest, 0x321 with its three data bytes; the return
        // value is the overflow count, 0 here.
        byte overflow = CommandsMicrocontroller.ReadCanMessages(comm, Uc, Can1, 1, out List<CanFdMessage> first);
        Assert.Equal(0, overflow);
        Assert.Equal((0x321u, false), (first[0].Id, first[0].IsExtendedId));
        Assert.Equal(new byte[] { 9, 8, 7 }, first[0].Data);

        // This overload reports counts as well: one asked, one delivered, one frame still waiting.
        CommandsMicrocontroller.ReadCanMessages(comm, Uc, Can1, 1, out CanReadMessagesResponse response);
        Assert.Equal((1, 1, 1), (response.NumberRequestedMessages, response.NumberSerializedMessages, response.NumberRemainingMessages));
        Assert.True(response.Messages[0].IsExtendedId && response.Messages[0].FdMode && response.Messages[0].Brs);
        Assert.Equal(fd.Data, response.Messages[0].Data);
        Assert.True(response.ContainsRxTimestamp);

        // Asking for five when only 0x10 is left delivers one frame and reports nothing remaining.
        CommandsMicrocontroller.ReadCanMessages(comm, Uc, Can1, 5, out _, out _, out _, out int serialized, out int remaining, out List<CanFdMessage> rest, 0x10);
        Assert.Equal((1, 0, 0x10u), (serialized, remaining, rest[0].Id));
        // Every frame went to Can1, so Can2's buffer is empty.
        Assert.Empty(Read(Can2));

        CommandsMicrocontroller.SendCanMessage(comm, Uc, new CanFdMessage(Can1, false, 0x7DF, (byte)8)); // a remote frame
        var remote = Read(Can1).Single();
        Assert.Equal((true, false), (remote.Rtr, remote.Esi));

        // Streaming has no read-back command here and is checked on the device object.
        CommandsMicrocontroller.ControlCanStreaming(comm, Uc, Can2, true, true);
        Assert.True(uc.Can[1].Streaming);
    }

    [Fact]
    public void IsoTpAndEolRequestsGetResponses()
    {
        var request = new CanIsoTpRequest { Controller = Can1, ObjectIndex = 2, IdTx = 0x7E0, IdRx = 0x7E8, Data = [0x22, 0xF1, 0x90] };
        // The request is stored under object index 2 on Can1, and the answer is collected by
        // polling that same index.
        CommandsMicrocontroller.IsoTpRequest(comm, Uc, request);
        CommandsMicrocontroller.IsoTpResponse(comm, Uc, Can1, 2, out byte status, out byte[] data);
        Assert.Equal(0xA0, status);
        Assert.Equal(new byte[] { 0x62, 0xF1, 0x90 }, data);
        // A second poll of the same index returns status 0xE0 instead of the 0xA0 of the first;
        // polling index 4, which holds no request, throws.
        CommandsMicrocontroller.IsoTpResponse(comm, Uc, Can1, 2, out status, out data);
        Assert.Equal(0xE0, status);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.IsoTpResponse(comm, Uc, Can1, 4, out _, out _));

        // The device stores tester-present settings under a key combining object index 1 with 4;
        // for Can2 that key is 1 | 4 = 5. CyleTime is the property's own name.
        CommandsMicrocontroller.SetTesterPresentMessage(comm, Uc, new IsoTpTesterPresent { Controller = Can2, ObjectIndex = 1, Enabled = true, CyleTime = 2000 });
        Assert.Equal((true, 2000u), uc.TesterPresent[1 | 4]);
        CommandsMicrocontroller.IsoTpRxTimeout(comm, Uc, new IsoTpRxTimeout { Timeout = 300 });
        Assert.Equal(300, uc.IsoTpTimeout);

        // EolRxTimeout sets 400 and hands back the previous value; the request with SetRxTimeout
        // true then replaces it with 500.
        CommandsMicrocontroller.EolRxTimeout(comm, Uc, 400, out ushort previous);
        CommandsMicrocontroller.EolRequest(comm, Uc, new EolRequest { ObjectIndex = 1, Controller = Can1, IdTx = 0x6F0, IdRx = 0x6F8, MaxDlc = 8, Data = [0x31, 0x01], SetRxTimeout = true, RxTimeout = 500 });
        Assert.Equal(500, uc.EolTimeout);
        // Positional overload queuing a second request as object 0 on Can2.
        CommandsMicrocontroller.EolRequest(comm, Uc, 0, Can2, true, false, 0x6F1, false, 0x6F9, false, false, 8, [0x10, 0x03]);
        CommandsMicrocontroller.EolResponse(comm, Uc, 1, Can1, out byte result, out data);
        Assert.Equal(0xA0, result);
        Assert.Equal(new byte[] { 0x71, 0x01 }, data);
        // Object 0 on Can2 answers once; the next poll gives result 0xE0 and empty data.
        CommandsMicrocontroller.EolResponse(comm, Uc, 0, Can2, out result, out data);
        Assert.Equal(new byte[] { 0x50, 0x03 }, data);
        CommandsMicrocontroller.EolResponse(comm, Uc, 0, Can2, out result, out data);
        Assert.Equal(0xE0, result);
        Assert.Empty(data);
    }

    [Fact]
    public void BusObjectsCountRepeatAndSimulate()
    {
        // All four objects sit at index 0 on Can1. The manipulation object is tied to residual-bus
        // object 0 and counts in a 4-wide field starting at byte 0.
        CommandsMicrocontroller.CanConfigureMessageCounterObject(comm, Uc, new CanMessageCounter { ObjectIndex = 0, Controller = Can1, Id = 0x200 });
        CommandsMicrocontroller.CanConfigureRepeaterObject(comm, Uc, new CanRepeater
        {
            ObjectIndex = 0, Controller = Can1, IdRx = 0x300, IdEcho = 0x301, Mask = [0xFF, 0x00], ExpectedData = [0x10, 0x00], Echo = [0xAA],
        });
        CommandsMicrocontroller.CanConfigureResidualBusObject(comm, Uc, new CanResidualBusSimulation(0, 20, 0, Message(0x200, 0, 5)));
        CommandsMicrocontroller.CanConfigureMessageManipulationObject(comm, Uc, new CanMessageManipulation { ObjectIndex = 0, ObjectIndexResidualBus = 0, Controller = Can1, Mode = CanMessageManipulationMode.Counter, FieldLength = 4, StartByte = 0 });

        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x200, 1), Message(0x300, 0x10, 0x55)]);
        CommandsMicrocontroller.CanReadMessageCounter(comm, Uc, Can1, 0, out CanMessageCounterResponse counter);
        Assert.Equal((false, 0u), (counter.ObjectEnabled, counter.Counter));
        Assert.Equal(new uint[] { 0x200, 0x300 }, Read(Can1).Select(m => m.Id)); // repeater and counter not running yet

        // The counter object is started for Can1 object 0, and the repeater with its own call.
        CommandsMicrocontroller.CanSetRunStateMessageCounter(comm, Uc, false, new CanObjectRunState(Can1, 0, true, true));
        CommandsMicrocontroller.CanSetRunStateRepeater(comm, Uc, true);
        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x200, 1), Message(0x300, 0x10, 0x55), Message(0x300, 0x11, 0x55)]);
        // The repeater masks data with FF 00 and compares with 10 00. The frame 10 55 masks to 10
        // 00 and matches, so echo 0x301 follows it. 11 55 masks to 11 00 and gets no echo.
        Assert.Equal(new uint[] { 0x200, 0x300, 0x301, 0x300 }, Read(Can1).Select(m => m.Id));
        // The id-based overload finds the counter for 0x200: one frame counted since start, whose
        // first data byte was 1.
        CommandsMicrocontroller.CanReadMessageCounter(comm, Uc, Can1, false, 0x200, out bool enabled, out uint count, out CanFdMessage last);
        Assert.Equal((true, 1u, (byte)1), (enabled, count, last.Data[0]));

        CommandsMicrocontroller.CanSetRunStateResidualBus(comm, Uc, false, new CanObjectRunState(Can1, 0, false, true));
        // The residual bus runs for about 150 ms; the 5 to 12 range allows for timing variation in
        // the number of frames sent.
        Thread.Sleep(150);
        CommandsMicrocontroller.CanSetRunStateResidualBus(comm, Uc, false, false);
        var simulated = Read(Can1, 100);
        Assert.InRange(simulated.Count, 5, 12);
        Assert.All(simulated, m => Assert.Equal(0x200u, m.Id));
        Assert.Equal(new byte[] { 0, 1, 2 }, simulated.Take(3).Select(m => m.Data[0])); // the manipulation counts up
        CommandsMicrocontroller.CanReadMessageCounter(comm, Uc, Can1, 0, out counter);
        // The counter counts the one 0x200 frame sent by hand plus every simulated 0x200 frame.
        Assert.Equal(1 + simulated.Count, (int)counter.Counter);
        // After this stop call, the counter reads as disabled with a count of 0.
        CommandsMicrocontroller.CanSetRunStateMessageCounter(comm, Uc, true, false);
        CommandsMicrocontroller.CanReadMessageCounter(comm, Uc, Can1, 0, out counter);
        Assert.Equal((false, 0u), (counter.ObjectEnabled, counter.Counter));
        Assert.Throws<Exception>(() => CommandsMicrocontroller.CanSetRunStateResidualBus(comm, Uc, true, new CanObjectRunState(Can1, 0, false, true)));
    }

    [Fact]
    public void SsvSignalsAreEvaluated()
    {
        var header = new SsvHeader(false, 0x400, Can1);
        // Signal 7 is an unsigned value read from bits 0 to 7, LSB first, valid inside [10, 20];
        // signal 8 is a single-precision float starting at offset 8, valid inside the open
        // interval (0, 2).
        CommandsMicrocontroller.SsvAddSignal(comm, Uc, header, new SsvSignalInteger(SsvDataType.UnsignedInteger, 7, SsvComparisonMode.InWindowClosedInterval, 0, 8, SsvBitOrder.LsbFirst, 10u, 20u));
        CommandsMicrocontroller.SsvAddSignal(comm, Uc, header, new SsvSignalFloatingPoint(SsvDataType.SinglePrecision, 8, SsvComparisonMode.InWindowOpenInterval, 8, 0.0f, 2.0f));
        // Each frame is one byte followed by that byte divided by 10 as a 4-byte float, so 12, 25
        // and 15 pair with 1.2, 2.5 and 1.5.
        foreach (byte value in new byte[] { 12, 25, 15 })
            CommandsMicrocontroller.SendCanMessage(comm, Uc, Message(0x400, new[] { value }.Concat(BitConverter.GetBytes(value / 10f)).ToArray()));

        CommandsMicrocontroller.SsvReadResults(comm, Uc, header, out SsvHeader rxHeader, out List<SsvResult> results);
        Assert.Equal(0x400u, rxHeader.RxId);
        Assert.Equal(2, results.Count);
        SsvResult integer = results[0], single = results[1];
        // Only 25 is outside [10, 20], giving one violation in the frame counted as 1. The minimum
        // is 12. Among the floats only 2.5 is outside (0, 2), and it is the maximum.
        Assert.Equal((7u, 3u, 1u, 1u), (integer.SignalId, integer.NumberReceivedMessages, integer.NumberOfLimitViolations, integer.FrameNumberOfFirstViolation));
        Assert.Equal(new SsvValue(12u), integer.Minimum);
        Assert.Equal(new SsvValue(25u), integer.FirstLimitViolation);
        Assert.Equal((8u, 1u), (single.SignalId, single.NumberOfLimitViolations));
        Assert.Equal(new SsvValue(2.5f), single.Maximum);

        // Reset clears the results of both signals on this frame, so two are affected, the
        // received count goes to 0 and Minimum becomes null.
        CommandsMicrocontroller.SsvManipulateFrame(comm, Uc, header, SsvFrameManipulation.Reset, out int affected);
        Assert.Equal(2, affected);
        CommandsMicrocontroller.SsvReadResults(comm, Uc, header, out _, out results);
        Assert.Equal(0u, results[0].NumberReceivedMessages);
        Assert.Null(results[0].Minimum);
        Assert.True(results[0].Equals(results[0]));
        Assert.False(results[0].Equals(null));
        CommandsMicrocontroller.SsvManipulateFrame(comm, Uc, header, SsvFrameManipulation.Delete, out affected);
        // The first Delete removes both signals; the second finds none and reports 0.
        CommandsMicrocontroller.SsvManipulateFrame(comm, Uc, header, SsvFrameManipulation.Delete, out int none);
        Assert.Equal((2, 0), (affected, none));

        // Even for a frame with no signals, the returned header repeats the extended flag, id and
        // controller asked for.
        CommandsMicrocontroller.SsvReadResults(comm, Uc, new SsvHeader(true, 0x18DAF110, Can2), out rxHeader, out _);
        Assert.Equal((true, 0x18DAF110u, Can2), (rxHeader.IsExtendedId, rxHeader.RxId, rxHeader.Controller));

        var built = new SsvTest { Id = 0x400, Messages = ["double: 0,1.5", "uint: le,0,8,12"] }.BuildMessages();
        Assert.Equal(new[] { 8, 1 }, built.Select(m => m.Data.Length)); // each message as long as its own signals
    }

    [Fact]
    public void MessagePackerFillsScratchpad()
    {
        // With the hardware filter off the packer accepts every frame; enabling it clears the flag
        // again.
        CommandsMicrocontroller.MessagePackerDisableHardwareFilter(comm, Uc);
        Assert.True(uc.PackerAcceptAll);
        CommandsMicrocontroller.MessagePackerEnableHardwareFilter(comm, Uc);
        Assert.False(uc.PackerAcceptAll);
        // Enabling processing returns the packer's layout: 4 boards, 16 channels and a 4096-byte
        // scratchpad.
        CommandsMicrocontroller.MessagePackerEnableMessageProcessing(comm, Uc, new MessagePackerConfigurationRequest { Enable = true, ExtensionIdentifier = 3 }, out MessagePackerConfigurationResponse configuration);
        Assert.Equal((4, 16, 4096), (configuration.NumberBoards, configuration.NumberChannels, configuration.ScratchpadSize));
        CommandsMicrocontroller.MessagePackerClearScratchpad(comm, Uc, 0, 64, 0, 64);

        CommandsMicrocontroller.SendCanMessage(comm, Uc, [Message(0x101, 1, 2, 3), Message(0x102, 4), Message(0x101, 5, 6, 7)]);
        // Two 4-byte slots are read starting at slot 1. The second 0x101 frame has overwritten the
        // first, giving 5 6 7 0, and the next slot holds 4 0 0 0 from 0x102.
        CommandsMicrocontroller.MessagePackerReadScratchpad(comm, Uc, 1, 2, 4, out byte[] scratchpad);
        Assert.Equal(new byte[] { 5, 6, 7, 0, 4, 0, 0, 0 }, scratchpad);
        CommandsMicrocontroller.MessagePackerReadCounters(comm, Uc, out int[] packerCounters);
        // Counters cover 64 slots: slot 1 received two frames, slot 2 one.
        Assert.Equal((64, 2, 1), (packerCounters.Length, packerCounters[1], packerCounters[2]));
        // Clearing slot 1 also zeroes its counter.
        CommandsMicrocontroller.MessagePackerClearScratchpad(comm, Uc, 1, 1, 0, 64);
        CommandsMicrocontroller.MessagePackerReadCounters(comm, Uc, out packerCounters);
        Assert.Equal(0, packerCounters[1]);

        // Reading beyond the 64 slots gives a shorter answer than asked for.
        var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.MessagePackerReadScratchpad(comm, Uc, 60, 8, 64, out _));
        // The short answer is reported through the exception text.
        Assert.Contains("User data length mismatch", e.Message);
        CommandsMicrocontroller.MessagePackerDisableMessageProcessing(comm, Uc);
        // Disabling processing clears PackerEnabled on the device object.
        Assert.False(uc.PackerEnabled);
    }

    [Fact]
    public void CannyFrameSizeIsLimited()
    {
        var canny = new CommunicationCANny();
        canny.Connect("127.0.0.1 1000");
        try
        {
            // 120 frames in one call exceed the 1448-byte user data limit, and the call throws. A
            // single frame afterwards still goes through and comes back.
            var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.SendCanMessage(canny, 1, Enumerable.Range(0, 120).Select(i => Message((uint)i, 1)).ToList()));
            Assert.Contains("Maximum user data length limited to 1448 bytes.", e.Message);
            CommandsMicrocontroller.SendCanMessage(canny, 1, Message(0x55, 1));
            CommandsMicrocontroller.ReadCanMessages(canny, 1, Can1, 10, out List<CanFdMessage> messages);
            Assert.Equal(0x55u, messages.Single().Id);

            // An answer longer than one TCP segment.
            for (uint i = 0; i < 100; i += 50)
                CommandsMicrocontroller.SendCanMessage(canny, 1, Enumerable.Range((int)i, 50).Select(id => Message((uint)id, 1, 2, 3, 4, 5, 6, 7, 8)).ToList());
            CommandsMicrocontroller.ReadCanMessages(canny, 1, Can1, 100, out messages);
            Assert.Equal(Enumerable.Range(0, 100).Select(id => (uint)id), messages.Select(m => m.Id));
        }
        finally
        {
            // The CANny connection is closed even when an assertion fails.
            canny.Disconnect();
        }
    }
}
