/*
 * Drives the serial commands of CommandsMicrocontroller against microcontroller 4 of the shared
 * MesSyDevice. Each result is checked in the library's reply and in that device's Microcontroller
 * state. Each test gets a fresh CommunicationMesSy connection from the constructor, which also
 * switches the Serial2 transceiver on, and loses it in Dispose. The fixture's device state lives
 * on between the tests of the class. Several commands are called both through their positional
 * overload and through their request-object overload.
 */
using RENDANOR.MesSyII.Lib;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

/// <summary>
/// Joining the collection defined in MesSyTests.cs runs these tests in line with the other classes
/// of that collection, so no two device sets compete for the same fixed ports.
/// </summary>
[Collection("Fixed device ports")]
public class MesSySerialTests : IClassFixture<MesSyFixture>, IDisposable
{
    const byte Uc = 4;
    readonly Microcontroller uc;
    readonly CommunicationMesSy comm = new();

    public MesSySerialTests(MesSyFixture devices)
    {
        // Controller numbers in commands start at 1 while the device array starts at 0, so Uc 4 is
        // Controllers[3].
        uc = devices.MesSy.Controllers[Uc - 1];
        comm.Connect("127.0.0.1 -1 1 0 FALSE");
        // xUnit builds a new instance for every test, so this runs before each one.
        // ConfigureSendAndReadBack switches the transceiver off, and this call switches it back on
        // for the next test.
        CommandsMicrocontroller.SetSerialTransceiverState(comm, Uc, SerialController.Serial2, true);
    }

    public void Dispose() => comm.Disconnect();

    byte[] Read(SerialController serial)
    {
        // Asks for up to 200 bytes with the flag false and keeps only the data, dropping the
        // overflow and count fields of the reply.
        CommandsMicrocontroller.ReadSerialData(comm, Uc, new SerialReadMessageRequest(serial, false, 200), out SerialReadMessageResponse response);
        return response.Data;
    }

    /// <summary>
    /// Every scheduler entry in this class uses the same framing flags and a delay of 10, so only
    /// the identifier and the payload vary. An empty data list, as in Lin(0x11), gives an entry
    /// with no payload bytes.
    /// </summary>
    static SerialSchedulerMessage Lin(byte id, params byte[] data) => new() { AddSync = true, AddChecksum = true, CrcMode = LinChecksumMode.LinV20, AddParity = true, Delay = 10, MessageIdentifier = id, DataTx = data };

    [Fact]
    public void ConfigureSendAndReadBack()
    {
        CommandsMicrocontroller.ConfigureSerialInterface(comm, Uc, new SerialConfiguration
        {
            SerialController = SerialController.Serial2, Baudrate = 19200, WordLength = SerialWordLength.Bit9, Parity = SerialParity.Even, StopBit = SerialStopbit.Bit15, Mode = LinMode.Master,
        });
        var channel = uc.Serial[1];
        // The device keeps parity as the character 'e' and SerialStopbit.Bit15 as 15, so the tuple
        // compares against those rather than the enum values. Serial2 sits at Serial[1].
        Assert.Equal((19200u, (byte)9, (byte)'e', (byte)15, (byte)LinMode.Master), (channel.Baudrate, channel.WordLength, channel.Parity, channel.StopBits, channel.Mode));

        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [1, 2, 3]);
        CommandsMicrocontroller.SendSerialData(comm, Uc, new SerialSendMessage(SerialController.Serial2, [4, 5]));
        CommandsMicrocontroller.ReadSerialData(comm, Uc, SerialController.Serial2, false, 4, out byte overflow, out byte lin, out int requested, out int serialized, out int remaining, out byte[] data);
        // The two sends queued five bytes and four were requested, so four are serialized, one
        // remains and no overflow is flagged.
        Assert.Equal((0, (byte)LinMode.Master, 4, 4, 1), (overflow, lin, requested, serialized, remaining));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, data);
        // The byte left over by the four-byte read, 5, comes with the next read.
        Assert.Equal(new byte[] { 5 }, Read(SerialController.Serial2));

        CommandsMicrocontroller.SetSerialTransceiverState(comm, Uc, new SerialTransceiver(SerialController.Serial2, false));
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [9]);
        // With the transceiver off, the sent byte does not come back and the read is empty.
        Assert.Empty(Read(SerialController.Serial2));
        // Assert.Throws matches exactly the type Exception, not a subclass. A 65-byte payload is
        // expected to be refused.
        Assert.Throws<Exception>(() => CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, new byte[65]));

        CommandsMicrocontroller.ControlSerialStreaming(comm, Uc, SerialController.Serial3, true);
        // Serial3 maps to Serial[2], with the same offset of one as Serial2 to Serial[1].
        Assert.True(uc.Serial[2].Streaming);
    }

    [Fact]
    public void RepeaterAnswersMatchingData()
    {
        // As the assertions below expect, only the first byte must equal 0x3C under mask [0xFF,
        // 0x00]. So [0x3C, 0x12] matches, and the echo [0xAA, 0xBB] follows the sent bytes in the
        // read.
        CommandsMicrocontroller.ConfigureSerialRepeater(comm, Uc, new SerialRepeater { ObjectIndex = 1, Controller = SerialController.Serial2, ExpectedData = [0x3C, 0x00], Mask = [0xFF, 0x00], Echo = [0xAA, 0xBB] });
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [0x3C, 0x12]);
        Assert.Equal(new byte[] { 0x3C, 0x12, 0xAA, 0xBB }, Read(SerialController.Serial2)); // enabled as configured

        // With the global run state off, the sent bytes still come back but no echo follows them.
        CommandsMicrocontroller.SetRunStateSerialRepeater(comm, Uc, false);
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [0x3C, 0x12]);
        Assert.Equal(new byte[] { 0x3C, 0x12 }, Read(SerialController.Serial2));

        CommandsMicrocontroller.SetRunStateSerialRepeater(comm, Uc, true);
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [0x3C, 0x34]);
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [0x3D, 0x34]);
        // [0x3C, 0x34] matches despite its changed second byte. [0x3D, 0x34] differs in the masked
        // first byte and gets no echo.
        Assert.Equal(new byte[] { 0x3C, 0x34, 0xAA, 0xBB, 0x3D, 0x34 }, Read(SerialController.Serial2));

        // This overload carries a SerialObjectRunState that sets repeater 1 on Serial2 to false,
        // and the read below expects no echo.
        CommandsMicrocontroller.SetRunStateSerialRepeater(comm, Uc, false, false, new SerialObjectRunState(SerialController.Serial2, 1, false));
        CommandsMicrocontroller.SendSerialData(comm, Uc, SerialController.Serial2, [0x3C, 0x56]);
        Assert.Equal(new byte[] { 0x3C, 0x56 }, Read(SerialController.Serial2));
        // This test configures no repeater with object index 9, and the call is expected to throw.
        Assert.Throws<Exception>(() => CommandsMicrocontroller.SetRunStateSerialRepeater(comm, Uc, false, false, new SerialObjectRunState(SerialController.Serial2, 9, true)));
    }

    [Fact]
    public void SchedulerTablesRunAndReport()
    {
        CommandsMicrocontroller.SerialSetSchedulerTable(comm, Uc, SerialController.Serial1, 2, [Lin(0x10, 1, 2), Lin(0x11)]);
        // Writing a table does not start it. Before a state is set, reading its first message
        // fails with a reply the library calls invalid.
        var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, SerialController.Serial1, 2, 0, out _, out _));
        Assert.Contains("Response invalid", e.Message);

        CommandsMicrocontroller.SerialSetSchedulerTableAndState(comm, Uc, SerialController.Serial1, 2, SerialSchedulerState.StartAfterCompleted);
        // Once the table is started, message 0 reports new data and returns the payload given to
        // Lin, [1, 2].
        CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, SerialController.Serial1, 2, 0, out bool newData, out byte[] data);
        Assert.True(newData);
        Assert.Equal(new byte[] { 1, 2 }, data);
        CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, new SerialReadSchedulerMessageRequest { SerialController = SerialController.Serial1, TableIndex = 2, MessageIndex = 0 }, out SerialReadSchedulerMessageResponse response);
        // The next read of message 0 is expected to report NewData false.
        Assert.False(response.NewData);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, SerialController.Serial1, 2, 1, out _, out _)); // header only: no slave data

        // Modifying an entry of the running table replaces its payload, and the next read again
        // reports new data.
        CommandsMicrocontroller.SerialSchedulerModifyMessage(comm, Uc, SerialController.Serial1, 2, 0, Lin(0x10, 7, 7, 7));
        CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, SerialController.Serial1, 2, 0, out newData, out data);
        Assert.True(newData);
        Assert.Equal(new byte[] { 7, 7, 7 }, data);

        CommandsMicrocontroller.SerialSetSchedulerTable(comm, Uc, new SerialSchedulerTable { SerialController = SerialController.Serial1, TableIndex = 3, Messages = [Lin(0x20, 5)] });
        // Table 3 is stopped right after it is written, and then its only message is modified. The
        // read returns the new payload [6] while newData stays false.
        CommandsMicrocontroller.SerialSetSchedulerTableAndState(comm, Uc, new SerialSchedulerAndTableState { SerialController = SerialController.Serial1, TableIndex = 3, State = SerialSchedulerState.StopImmediately });
        CommandsMicrocontroller.SerialSchedulerModifyMessage(comm, Uc, new SerialSchedulerModifyMessage { SerialController = SerialController.Serial1, TableIndex = 3, MessageIndex = 0, Message = Lin(0x20, 6) });
        CommandsMicrocontroller.SerialSchedulerReadMessage(comm, Uc, SerialController.Serial1, 3, 0, out newData, out data);
        Assert.False(newData); // stopped: nothing sent since
        Assert.Equal(new byte[] { 6 }, data);
        // Table 3 holds a single message, so index 5 is expected to throw.
        Assert.Throws<Exception>(() => CommandsMicrocontroller.SerialSchedulerModifyMessage(comm, Uc, SerialController.Serial1, 3, 5, Lin(0x20, 6)));
    }
}
