/*
 * Builds request frames for microcontrollers addressed by an index byte, sends each through
 * ICommunication.SendReceive, then validates and parses the reply. Most public methods follow the
 * same path: check their arguments, append a command byte and big-endian parameters to a byte
 * list, exchange the list, and pass the reply to CheckAnswer. CheckAnswer requires the 0xA0
 * success status in byte 0 and an exact or minimum length before any field is read. The commands
 * cover CAN and CAN FD setup and traffic, ISO-TP and EOL transfers, signal checks under command
 * 0x2C, serial interfaces, GPIO, scratchpad, bootloader flash and diagnostics. Command 0xF0
 * (Debug) carries sub-commands for the file store and the message packer, and strips the status
 * byte so those callers parse a payload-only array. No state is kept between calls apart from the
 * constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;


namespace RENDANOR.MesSyII.Lib
{
	/// <summary>
	/// Every command is a static method that takes the channel and the target controller index and
	/// finishes after one exchange, except SsvReadResults, which loops. Callers sequence commands
	/// themselves; CanInit, for example, sets termination, then transceiver state, then baud rate.
	/// </summary>
	public class CommandsMicrocontroller
	{
		/// <summary>
		/// Passed as the first argument of every Error.Throw, so raised errors carry this class
		/// name.
		/// </summary>
		private const string Source = "CommandsMicrocontroller";

		/// <summary>
		/// Debug sub-command shared by the message-packer operations; the operation itself is
		/// chosen by the first payload byte (176 to 179) that the Serialize helpers below produce.
		/// </summary>
		private const byte MessagePackerSubCommand = 0xFF;
		/// <summary>
		/// Byte limit for one scratchpad write or read; 2048 bytes are 512 32-bit words, the
		/// largest count ReadScratchpad accepts.
		/// </summary>
		private const int EepromPageSize = 2048;

		/// <summary>
		/// Central reply validation, called after nearly every exchange and sometimes twice: first
		/// with a minimum length so header fields can be read, then with the exact length derived
		/// from those fields. It throws through Error.Throw and returns nothing, so the caller's
		/// parsing only runs on replies that passed.
		/// </summary>
		private static void CheckAnswer(byte[] data, int expectedLength, bool checkStatus = true)
		{
			int actualLength = data.Length;
			// An empty reply has no status byte, so it is rejected before data[0] is read; a reply
			// is therefore never accepted as empty, whatever expectedLength asks for.
			if (actualLength < 1)
			{
				Error.Throw(Source, "No user data status found.");
			}
			byte status = data[0];
			// checkStatus is false only where Debug has already removed the status byte, so byte 0
			// is payload and must not be compared with 0xA0.
			if (checkStatus && (status != 0xa0))
			{
				Error.Throw(Source, "Microcontroller reported error 0x{0:X2} ({1}).", status, GetCommandErrorText(status));
			}
			// A positive length must match exactly; zero or a negative number means at least its
			// absolute value, so -6 accepts 6 or more bytes and 0 accepts any non-empty reply.
			if (expectedLength > 0)
			{
				if (actualLength != expectedLength)
				{
					Error.Throw(Source, "User data length mismatch (expected: {0}, received: {1}).", expectedLength, actualLength);
				}
			}
			else
			{
				expectedLength = -expectedLength;
				if (actualLength < expectedLength)
				{
					Error.Throw(Source, "User data length mismatch (expected MINIMUM: {0}, received: {1}).", expectedLength, actualLength);
				}
			}
		}

		/// <summary>
		/// Turns a reply status byte into text for the error message in CheckAnswer; values not
		/// listed yield "Undefined error".
		/// </summary>
		private static string GetCommandErrorText(byte status)
		{
			// Any status whose high nibble is 0xD, for example 0xD3, is reported as a HAL error
			// with its hex value instead of a table entry.
			if ((status & 0xF0) == 0xD0)
			{
				return string.Format("HAL error (0x{0:X2})", status);
			}
			switch (status)
			{
			case 0xa0:
				return "COMMON: Success";
			case 0xa1:
				return "COMMON: Subsequencer (step prepared)";
			case 0xe0:
				return "SPI: RX timeout";
			case 0xe1:
				return "SPI: invalid signature";
			case 0xe2:
				return "SPI: unsupported protocol version";
			case 0xe3:
				return "SPI: too much data received";
			case 0xe4:
				return "SPI: busy";
			case 0xe5:
				return "SPI: wrong CRC";
			case 0xf0:
				return "COMMAND: wrong length";
			case 0xf1:
				return "COMMAND: parameter out of range";
			case 0xf2:
				return "COMMAND: unknown";
			case 0xf3:
				return "COMMAND: generic processing error";
			case 0xf4:
				return "COMMAND: out of of memory";
			case 0xf5:
				return "COMMAND: not supported";
			case 0xf6:
				return "COMMAND: busy";
			case 0xf7:
				return "COMMAND: generic SSV error";
			case 0xfa:
				return "COMMAND: generic SPI error";
			case 0xfd:
				return "COMMAND: subsequencer error";	
			case 0xfe:
				return "COMMAND: license missing";
			default:
				return "Undefined error";
			}
		}

		/// <summary>
		/// Accepts indexes 1 through 5 inclusive; 0 or 6 throws before anything is sent.
		/// </summary>
		private static void CheckControllerIndex(byte controller)
		{
			if (controller < 1 || controller > 5)
			{
				Error.Throw(Source, "Microcontroller index out of range (allowed: 1-5).");
			}
		}

		/// <summary>
		/// The key is hashed with Key.GetMd5Hash and compared with a fixed hash string, and only a
		/// matching key lets the request go out. The request is the single byte 0xDD, and the reply
		/// must be exactly the status byte.
		/// </summary>
		public static void BootloaderClearFlash(ICommunication comm, byte controller, string key)
		{
			if (Key.GetMd5Hash(key) != "82D020DB9AE2A8673804E77DCD87B283")
			{
				Error.Throw(Source, "Invalid key.");
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xdd);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void BootloaderWriteFlash(ICommunication comm, byte controller, ushort offset, byte[] data, string key)
		{
			if (Key.GetMd5Hash(key) != "82D020DB9AE2A8673804E77DCD87B283")
			{
				Error.Throw(Source, "Invalid key.");
			}
			// Flash is addressed in 32-bit words, so the byte count must divide by 4 and is sent
			// as a word count: 64 bytes give size 16. The frame is 0xDE, then size and offset as
			// big-endian 16-bit values, then the raw data.
			int dataLen = data.Length;
			if ((dataLen % 4) != 0)
			{
				Error.Throw(Source, "Input data length must be a multiple of 4.");
			}
			ushort size = (ushort)(dataLen / 4);
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xde);
			tx.AddRange(BigEndianBitConverter.GetBytes(size));
			tx.AddRange(BigEndianBitConverter.GetBytes(offset));
			tx.AddRange(data);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void BootloaderReadFlash(ICommunication comm, byte controller, ushort numberU32, ushort offset, string key, out byte[] data)
		{
			if (Key.GetMd5Hash(key) != "82D020DB9AE2A8673804E77DCD87B283")
			{
				Error.Throw(Source, "Invalid key.");
			}
			// The same key check guards the read; numberU32 and offset go out big-endian after
			// command 0xDF.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xdf);
			tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
			tx.AddRange(BigEndianBitConverter.GetBytes(offset));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// The reply holds the status plus four bytes per requested word, so numberU32 8 needs
			// exactly 33 bytes; data receives everything after the status.
			CheckAnswer(rx, 1 + 4 * numberU32);
			data = rx.Skip(1).ToArray();
		}

		public static void BootloaderReset(ICommunication comm, byte controller, string key)
		{
			if (Key.GetMd5Hash(key) != "82D020DB9AE2A8673804E77DCD87B283")
			{
				Error.Throw(Source, "Invalid key.");
			}
			// Sends 0xE0 after the same key check as the other bootloader commands.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xe0);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
		}

		public static void CanInit(ICommunication comm, byte controller, CanFdInit canFdInit)
		{
			// Termination and transceiver state are set before the baud rate. ForceClassicMode
			// picks the single-rate overload, which always sets the classic bit; otherwise the
			// nominal and data rates go out together.
			SetCanTermination(comm, controller, canFdInit.Controller, canFdInit.Termination);
			SetCanTransceiverState(comm, controller, canFdInit.Controller, canFdInit.TransceiverState);
			if (canFdInit.ForceClassicMode)
			{
				SetCanBaudrate(comm, controller, canFdInit.Controller, canFdInit.NominalBaudrate);
			}
			else
			{
				SetCanBaudrate(comm, controller, canFdInit.Controller, canFdInit.NominalBaudrate, canFdInit.DataBaudrate);
			}
		}

		public static void SetCanTermination(ICommunication comm, byte controller, CanController canController, TerminationResistorValue value)
		{
			List<byte> tx = new List<byte>();
			// The CAN controller enum goes into the high nibble and the termination value into the
			// low nibble, so enum values 1 and 3 give 0x13.
			int rxValue = ((int)canController << 4) | (int)value;
			CheckControllerIndex(controller);
			tx.Add(0x01);	// command
			tx.Add((byte)rxValue);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		/// <summary>
		/// Explicit-timing variant of command 0x02, which returns the prescaler and sample point
		/// actually used for both the nominal and the data phase.
		/// </summary>
		public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanFdTimingParameter nominalParameter, CanFdTimingParameter dataParameter, out CanFdTimingResult nominalResult, out CanFdTimingResult dataResult)
		{
			List<byte> tx = new List<byte>();
			// Bit 7 is set only in this overload, which separates a frame carrying serialized
			// timing parameters from the enum baud-rate forms; bit 4 selects Can2Onboard, as in
			// the other CAN commands.
			byte parameterFormat = 0x80;
			if (canController == CanController.Can2Onboard)
			{
				parameterFormat |= 0x10;
			}
			CheckControllerIndex(controller);
			tx.Add(0x02);	// command
			tx.Add(parameterFormat);
			tx.AddRange(CanFdTimingParameter.Serialize(nominalParameter));
			tx.AddRange(CanFdTimingParameter.Serialize(dataParameter));
			// The constant 40000000 follows the two parameter blocks as a 32-bit big-endian word,
			// then four zero bytes.
			tx.AddRange(BigEndianBitConverter.GetBytes((uint)40000000));
			tx.AddRange(new byte[4]);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// The reply is exactly 13 bytes: status, then for the nominal phase and then the data
			// phase a 32-bit prescaler and a 16-bit sample point in hundredths, so a raw 8750
			// becomes 87.5.
			CheckAnswer(rx, 13);
			int rxIndex = 1;
			uint preDiv = BigEndianBitConverter.ToUInt32(rx, rxIndex);
			rxIndex += 4;
			double samplePoint = (double)BigEndianBitConverter.ToUInt16(rx, rxIndex) / 100;
			rxIndex += 2;
			nominalResult = new CanFdTimingResult(preDiv, samplePoint);
			preDiv = BigEndianBitConverter.ToUInt32(rx, rxIndex);
			rxIndex += 4;
			samplePoint = (double)BigEndianBitConverter.ToUInt16(rx, rxIndex) / 100;
			rxIndex += 2;
			dataResult = new CanFdTimingResult(preDiv, samplePoint);
		}

		public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanBaudrateNominal baudrateNominal, CanBaudrateData baudrateData)
		{
			List<byte> tx = new List<byte>();
			// Controller enum in bits 4 to 7 and nominal rate enum in the low nibble, followed by
			// the data-rate byte; bit 6 stays clear here, unlike the classic-mode forms.
			int option = ((int)canController << 4) | (int)baudrateNominal;
			CheckControllerIndex(controller);
			tx.Add(0x02);	// command
			tx.Add((byte)option);
			tx.Add((byte)baudrateData);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, bool useClassicMode, CanBaudrateNominal baudrateNominal, CanBaudrateData baudrateData)
		{
			// Same three-byte frame as the previous overload, but bit 4 comes only from
			// Can2Onboard and bit 6 is added when useClassicMode is true. With Can2Onboard,
			// classic mode and nominal enum value 5, the option byte is 0x40 | 0x10 | 5 = 0x55.
			List<byte> tx = new List<byte>();
			byte options = 0;
			if (useClassicMode)
			{
				options |= 1 << 6;
			}
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			CheckControllerIndex(controller);
			tx.Add(0x02);	// command
			tx.Add((byte)(options | (byte)baudrateNominal));
			tx.Add((byte)baudrateData);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanBaudrateNominal baudrate)
		{
			List<byte> tx = new List<byte>();
			// Bit 6 is always set and no data-rate byte follows, so the request is only two bytes
			// long.
			int option = (1 << 6) | ((int)canController << 4) | (int)baudrate;
			CheckControllerIndex(controller);
			tx.Add(0x02);	// command
			tx.Add((byte)option);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetCanTransceiverState(ICommunication comm, byte controller, CanController canController, bool enable)
		{
			List<byte> tx = new List<byte>();
			// Controller enum in the high nibble, bit 0 set to enable the transceiver; a disabled
			// Can2Onboard call sends only the controller nibble.
			int value = (int)canController << 4;
			if (enable)
			{
				value |= 1;
			}
			CheckControllerIndex(controller);
			tx.Add(0x03);	// command
			tx.Add((byte)value);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetCanFilter(ICommunication comm, byte controller, CanFilter filter)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x05);	// command
			// The filter layout comes entirely from CanFilter.Serialize, after command 0x05.
			tx.AddRange(CanFilter.Serialize(filter));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SendCanMessage(ICommunication comm, byte controller, CanFdMessage message)
		{
			// Wraps the single message in a list so that all sending goes through the list
			// overload below, without extended mode.
			List<CanFdMessage> messages = new List<CanFdMessage>();
			messages.Add(message);
			SendCanMessage(comm, controller, messages);
		}

		public static void SendCanMessage(ICommunication comm, byte controller, List<CanFdMessage> messages, uint? rxIdForExtendedMode = null)
		{
			List<byte> tx = new List<byte>();
			int numberMessages = messages.Count;
			// The count is sent in one byte, so more than 255 messages are refused before anything
			// is sent; an empty list goes out with count 0.
			if (numberMessages > 255)
			{
				Error.Throw(Source, "Number of messages to send out of range.");
			}
			bool extendedMode = rxIdForExtendedMode != null;
			CheckControllerIndex(controller);
			tx.Add(0x06);	// command
			// The byte after the command flags extended mode in bit 7; the message count follows
			// it.
			tx.Add((extendedMode) ? (byte)(1 << 7) : (byte)0);
			tx.Add((byte)numberMessages);
			// In extended mode a format byte and the 32-bit receive id come before the messages.
			// Bit 7 marks ids above CanFdMessage.MaxStandardMessageId, and bit 4 is taken from the
			// first message's controller only.
			if (extendedMode)
			{
				byte extendedFormat = 0;
				if (rxIdForExtendedMode > CanFdMessage.MaxStandardMessageId)
				{
					extendedFormat |= 1 << 7;
				}
				if (messages[0].Controller == CanController.Can2Onboard)
				{
					extendedFormat |= 1 << 4;
				}
				tx.Add(extendedFormat);
				tx.AddRange(BigEndianBitConverter.GetBytes((uint)rxIdForExtendedMode));
			}
			// Messages are serialized back to back in list order; the receiver gets no separators
			// beyond what CanFdMessage.Serialize writes.
			foreach (CanFdMessage message in messages)
			{
				tx.AddRange(CanFdMessage.Serialize(message));
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void ClearCanTxRxBuffer(ICommunication comm, byte controller, CanController canController, bool clearTxBuffer, bool clearRxBuffer)
		{
			// Clears buffers without touching FIFO behaviour by passing false for the restore
			// flag.
			SetExtendedFlags(comm, controller, canController, clearTxBuffer, clearRxBuffer, false);
		}

		public static void RestoreFifoDefaultBehaviour(ICommunication comm, byte controller, CanController canController)
		{
			// Restores FIFO behaviour without clearing either buffer.
			SetExtendedFlags(comm, controller, canController, false, false, true);
		}

		/// <summary>
		/// Shared by the two wrappers above. It builds a command-0x06 frame laid out like
		/// SendCanMessage: command, clear-flag byte, message count 0, general flag byte, then a
		/// zero from the int overload of BigEndianBitConverter.GetBytes.
		/// </summary>
		private static void SetExtendedFlags(ICommunication comm, byte controller, CanController canController, bool clearTxBuffer, bool clearRxBuffer, bool restoreFifoDefaultBehaviour)
		{
			// Bit 7 is always set; Can2Onboard uses bits 3 (RX) and 2 (TX), the other controller
			// uses bits 1 (RX) and 0 (TX). Clearing both buffers gives 0x8C for Can2Onboard and
			// 0x83 otherwise.
			byte clearFlags = 0x80;	// mark clear bits as valid
			if (canController == CanController.Can2Onboard)
			{
				if (clearRxBuffer)
				{
					clearFlags |= (1 << 3);
				}
				if (clearTxBuffer)
				{
					clearFlags |= (1 << 2);
				}
			}
			else
			{
				if (clearRxBuffer)
				{
					clearFlags |= (1 << 1);
				}
				if (clearTxBuffer)
				{
					clearFlags |= (1 << 0);
				}
			}
			// Bit 4 selects Can2Onboard and bit 1 requests the FIFO restore; with neither set the
			// byte is 0.
			byte generalFlags = 0;
			if (canController == CanController.Can2Onboard)
			{
				generalFlags |= 1 << 4;
			}
			if (restoreFifoDefaultBehaviour)
			{
				generalFlags |= 1 << 1;
			}
			List<byte> tx = new List<byte>();
			tx.Add(0x06);	// command
			tx.Add(clearFlags);
			tx.Add(0x00);
			tx.Add(generalFlags);
			tx.AddRange(BigEndianBitConverter.GetBytes(0x0000));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static byte ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out List<CanFdMessage> messages)
		{
			// Runs the full overload and discards everything except the overflow byte, which it
			// returns; the messages still come back through the out list.
			byte overflow;
			bool containsRxTimestamp;
			int numberRequested, numberSerialized, numberRemaining;
			ReadCanMessages(comm, controller, canController, numberRequestedMessages, out overflow, out containsRxTimestamp, out numberRequested, out numberSerialized, out numberRemaining, out messages);
			return overflow;
		}

		public static void ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out CanReadMessagesResponse response)
		{
			// The response object is created first so that its fields can be passed directly as
			// out arguments.
			response = new CanReadMessagesResponse();
			ReadCanMessages(comm, controller, canController, numberRequestedMessages, out response.Overflow, out response.ContainsRxTimestamp, out response.NumberRequestedMessages, out response.NumberSerializedMessages, out response.NumberRemainingMessages, out response.Messages);
		}

		public static void ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out byte overflow, out bool containsRxTimestamp, out int numberRequestedMessagesOut, out int numberSerializedMessages, out int numberRemainingMessages, out List<CanFdMessage> messages, uint? idForExtendedMode = null)
		{
			// Requests up to numberRequestedMessages from one controller and decodes the header
			// and each message. The controller may report fewer serialized messages than
			// requested, plus a count of remaining ones.
			messages = new List<CanFdMessage>();
			List<byte> tx = new List<byte>();
			byte options = 0;
			// Options byte: bit 4 for Can2Onboard. It is followed by the extended-mode flag byte
			// (bit 7) and the requested count.
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			bool extendedMode = (idForExtendedMode != null);
			CheckControllerIndex(controller);
			tx.Add(0x07);	// command
			tx.Add(options);
			tx.Add((extendedMode) ? (byte)(1 << 7) : (byte)0);
			tx.Add(numberRequestedMessages);
			// In extended mode the request also carries a byte with bit 7 set for ids above the
			// standard maximum, then the 32-bit id.
			if (extendedMode)
			{
				tx.Add((idForExtendedMode > CanFdMessage.MaxStandardMessageId)? (byte)(1 << 7) : (byte)0);
				tx.AddRange(BigEndianBitConverter.GetBytes((uint)idForExtendedMode));
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// Only the status is guaranteed at this point; the header at offsets 1 to 8 is read
			// directly afterwards: overflow, flag byte, then requested, serialized and remaining
			// counts as 16-bit values.
			CheckAnswer(rx, -1);
			int rxIndex = 1;
			overflow = rx[rxIndex++];
			containsRxTimestamp = (rx[rxIndex++] & 0x01) > 0;	// reserved
			numberRequestedMessagesOut = BigEndianBitConverter.ToUInt16(rx, rxIndex);
			rxIndex += 2;
			numberSerializedMessages = BigEndianBitConverter.ToUInt16(rx, rxIndex);
			rxIndex += 2;
			numberRemainingMessages = BigEndianBitConverter.ToUInt16(rx, rxIndex);
			rxIndex += 2;
			// Each Deserialize call advances rxIndex past one message, so messages of different
			// lengths are walked in sequence, starting at offset 9.
			for (int index = 0; index < numberSerializedMessages; index++)
			{
				CanFdMessage message = CanFdMessage.Deserialize(rx, ref rxIndex);
				messages.Add(message);
			}
			// The reply must end exactly where the last message ended, so trailing bytes after the
			// parsed messages throw.
			CheckAnswer(rx, rxIndex);
		}

		public static void ControlCanStreaming(ICommunication comm, byte controller, CanController canController, bool globalEnable, bool applyFlags)
		{
			List<byte> tx = new List<byte>();
			// Bit 7 is the global enable, bit 6 applies the flags and bit 4 selects Can2Onboard;
			// with all three set the byte is 0xD0.
			byte value = 0;
			if (canController == CanController.Can2Onboard)
			{
				value |= 1 << 4;
			}
			if (globalEnable)
			{
				value |= 1 << 7;
			}
			if (applyFlags)
			{
				value |= 1 << 6;
			}
			CheckControllerIndex(controller);
			tx.Add(0x11);	// command
			tx.Add(value);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void IsoTpRequest(ICommunication comm, byte controller, CanIsoTpRequest request)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			// ISO-TP shares command 0x12 across several sub-commands; 0x00 here sends a request
			// serialized by CanIsoTpRequest.
			tx.Add(0x12);	// command
			tx.Add(0x00);
			tx.AddRange(CanIsoTpRequest.Serialize(request));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetTesterPresentMessage(ICommunication comm, byte controller, IsoTpTesterPresent isoTpTesterPresent)
		{
			// Unpacks the object into the explicit overload; note that the property is spelled
			// CyleTime.
			SetTesterPresentMessage(comm, controller, isoTpTesterPresent.Controller, isoTpTesterPresent.ObjectIndex, isoTpTesterPresent.Enabled, isoTpTesterPresent.CyleTime);
		}

		public static void SetTesterPresentMessage(ICommunication comm, byte controller, CanController canController, byte objectIndex, bool enable, uint cycleTime)
		{
			// The object index occupies the low bits of the same byte as the flags, so only 0 to 3
			// are allowed.
			if (objectIndex > 3)
			{
				Error.Throw(Source, "Object index out of range.");
			}
			// Index in the low bits, bit 7 enables and bit 4 selects Can2Onboard: index 2,
			// enabled, on Can2Onboard gives 0x92. The cycle time follows as a 32-bit big-endian
			// value.
			byte enableBits = objectIndex;
			if (enable)
			{
				enableBits |= 1 << 7;
			}
			if (canController == CanController.Can2Onboard)
			{
				enableBits |= 1 << 4;
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x12);	// command
			tx.Add(0x01);
			tx.Add(enableBits);
			tx.AddRange(BigEndianBitConverter.GetBytes(cycleTime));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void IsoTpRxTimeout(ICommunication comm, byte controller, IsoTpRxTimeout isoTpRxTimeout)
		{
			IsoTpRxTimeout(comm, controller, isoTpRxTimeout.Timeout);
		}

		public static void IsoTpRxTimeout(ICommunication comm, byte controller, ushort timeout)
		{
			// Sub-command 0x04, then a zero byte and the 16-bit timeout big-endian.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x12);	// command
			tx.Add(0x04);
			tx.Add(0x00);
			tx.AddRange(BigEndianBitConverter.GetBytes(timeout));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void IsoTpResponse(ICommunication comm, byte controller, CanController canController, byte objectIndex, out byte status, out byte[] data)
		{
			// Same 0 to 3 limit as for the tester-present objects, because the index is packed
			// with the Can2Onboard bit into one options byte.
			if (objectIndex > 3)
			{
				Error.Throw(Source, "Object index out of range.");
			}
			byte options = objectIndex;
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x13);	// command
			tx.Add(options);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// First a minimum of 6 bytes is required: status, ISO-TP status byte and 32-bit buffer
			// size. The exact length 6 + size is then enforced, so size 20 needs 26 bytes, and
			// data is taken from offset 6.
			CheckAnswer(rx, -6);
			int rxIndex = 1;
			status = rx[rxIndex++];
			uint bufferSize = BigEndianBitConverter.ToUInt32(rx, rxIndex);
			rxIndex += 4;
			CheckAnswer(rx, 6 + (int)bufferSize);
			data = rx.Skip(rxIndex).Take((int)bufferSize).ToArray();
		}

		public static void CanConfigureResidualBusObject(ICommunication comm, byte controller, CanResidualBusSimulation simulationObject)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x14);	// command
			// The object layout comes from CanResidualBusSimulation.Serialize, after command 0x14.
			tx.AddRange(CanResidualBusSimulation.Serialize(simulationObject));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void CanSetRunStateResidualBus(ICommunication comm, byte controller, bool resetCan, params CanObjectRunState[] runStates)
		{
			// resetCan is applied to both CAN controllers. Passing true together with any run
			// states throws in CanSetRunStateObject, because global and per-object changes cannot
			// share one frame.
			CanSetRunStateObject(comm, controller, 0x15, resetCan, resetCan, false, false, false, false, runStates);
		}

		public static void CanSetRunStateResidualBus(ICommunication comm, byte controller, bool resetAllTimings, bool enableAll)
		{
			// Global form: enableAll true sets both enable bits and false sets both disable bits,
			// so the run state is always changed one way or the other.
			CanSetRunStateObject(comm, controller, 0x15, resetAllTimings, resetAllTimings, enableAll, !enableAll, enableAll, !enableAll, new CanObjectRunState[0]);
		}

		/// <summary>
		/// Shared encoder for the run-state commands 0x15, 0x17 and 0x20. Bit 7 and bit 6 reset
		/// CAN1 and CAN2, bits 3 and 2 enable or disable CAN1, and bits 1 and 0 enable or disable
		/// CAN2. Reset plus enable all gives 0xCA; disable all without reset gives 0x05.
		/// </summary>
		private static void CanSetRunStateObject(ICommunication comm, byte controller, byte command, bool resetCan1, bool resetCan2, bool enableCan1, bool disableCan1, bool enableCan2, bool disableCan2, params CanObjectRunState[] runStates)
		{
			List<byte> tx = new List<byte>();
			byte applyTo = 0;
			if (resetCan1)
			{
				applyTo |= 1 << 7;
			}
			if (resetCan2)
			{
				applyTo |= 1 << 6;
			}
			if (enableCan1)
			{
				applyTo |= 1 << 3;
			}
			if (disableCan1)
			{
				applyTo |= 1 << 2;
			}
			if (enableCan2)
			{
				applyTo |= 1 << 1;
			}
			if (disableCan2)
			{
				applyTo |= 1 << 0;
			}
			// The object count is sent in one byte, hence the 255 limit.
			int numberObjects = runStates.Length;
			if (numberObjects > 255)
			{
				Error.Throw(Source, "Number of objects is limited to 255.");
			}
			// A frame carries either global flags or a list of per-object states; any set bit
			// together with at least one object is rejected.
			if (applyTo > 0 && numberObjects > 0)
			{
				Error.Throw(Source, "Cannot apply global states as well as specific states at one time.");
			}
			CheckControllerIndex(controller);
			tx.Add(command);
			tx.Add(applyTo);
			tx.Add((byte)numberObjects);
			foreach (CanObjectRunState cur in runStates)
			{
				tx.AddRange(CanObjectRunState.Serialize(cur));
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void CanConfigureMessageCounterObject(ICommunication comm, byte controller, CanMessageCounter counterObject)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x16);	// command
			// The counter object layout comes from CanMessageCounter.Serialize, after command
			// 0x16.
			tx.AddRange(CanMessageCounter.Serialize(counterObject));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void CanSetRunStateMessageCounter(ICommunication comm, byte controller, bool resetAllTimings, params CanObjectRunState[] runStates)
		{
			// Per-object form for the message counter; the reset flag goes to both CAN
			// controllers.
			CanSetRunStateObject(comm, controller, 0x17, resetAllTimings, resetAllTimings, false, false, false, false, runStates);
		}

		public static void CanSetRunStateMessageCounter(ICommunication comm, byte controller, bool resetAllValues, bool enableAll)
		{
			// Global form; enableAll picks between the two enable bits and the two disable bits,
			// as for the residual bus.
			CanSetRunStateObject(comm, controller, 0x17, resetAllValues, resetAllValues, enableAll, !enableAll, enableAll, !enableAll, new CanObjectRunState[0]);
		}

		public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, byte objectIndex, out CanMessageCounterResponse canMessageCounterResponse)
		{
			canMessageCounterResponse = new CanMessageCounterResponse();
			// Selects the counter by object index; the response fields are filled directly as out
			// arguments.
			CanReadMessageCounter(comm, controller, canController, false, objectIndex, false, (uint)0, out canMessageCounterResponse.ObjectEnabled, out canMessageCounterResponse.Counter, out canMessageCounterResponse.LastMessage);
		}

		public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, byte objectIndex, out bool objectEnabled, out uint counterValue, out CanFdMessage lastMessage)
		{
			// Index-based lookup; the id argument is passed as 0 and left unused.
			CanReadMessageCounter(comm, controller, canController, false, objectIndex, false, (uint)0, out objectEnabled, out counterValue, out lastMessage);
		}

		public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, bool isExtendedId, uint id, out CanMessageCounterResponse canMessageCounterResponse)
		{
			canMessageCounterResponse = new CanMessageCounterResponse();
			// Id-based lookup; the object index is passed as 0 and ignored because bit 6 selects
			// the id.
			CanReadMessageCounter(comm, controller, canController, true, (Byte)0, isExtendedId, id, out canMessageCounterResponse.ObjectEnabled, out canMessageCounterResponse.Counter, out canMessageCounterResponse.LastMessage);
		}

		public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, bool isExtendedId, uint id, out bool objectEnabled, out uint counterValue, out CanFdMessage lastMessage)
		{
			CanReadMessageCounter(comm, controller, canController, true, (Byte)0, isExtendedId, id, out objectEnabled, out counterValue, out lastMessage);
		}

		/// <summary>
		/// Builds command 0x18 and decodes the counter reply. Options: bit 7 extended id, bit 6
		/// select by id instead of index, bit 4 Can2Onboard.
		/// </summary>
		private static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, bool useIdInsteadIndex, byte objectIndex, bool isExtendedId, uint id, out bool objectEnabled, out uint counterValue, out CanFdMessage lastMessage)
		{
			List<byte> tx = new List<byte>();
			byte options = 0;
			if (isExtendedId)
			{
				options |= 1 << 7;
			}
			if (useIdInsteadIndex)
			{
				options |= 1 << 6;
			}
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			CheckControllerIndex(controller);
			tx.Add(0x18);	// command
			tx.Add(options);
			// The selector is always four bytes: the big-endian id, or three zero bytes followed
			// by the object index.
			if (useIdInsteadIndex)
			{
				tx.AddRange(BigEndianBitConverter.GetBytes(id));
			}
			else
			{
				tx.Add(0x00);
				tx.Add(0x00);
				tx.Add(0x00);
				tx.Add(objectIndex);
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// At least 6 bytes are needed before the enabled flag (offset 1), the 32-bit counter
			// (offsets 2 to 5) and the DLC at offset 6 are read.
			CheckAnswer(rx, -6);
			int rxIndex = 1;
			objectEnabled = (rx[rxIndex++] > 0);
			counterValue = BigEndianBitConverter.ToUInt32(rx, 2);
			rxIndex += 4;
			// The DLC is the low nibble at offset 6, the first byte of the stored message. Codes
			// up to 8 are treated as 8 payload bytes; higher codes are looked up in
			// CanFdMessage.DlcToBytes.
			byte dataLengthCode = (byte)(rx[rxIndex] & 0x0F);
			int numberPayloadDataBytes = 8;
			if (dataLengthCode > 8)
			{
				numberPayloadDataBytes = CanFdMessage.DlcToBytes[dataLengthCode];
			}
			// The expected length is the 6-byte header plus 9 message bytes plus the payload, so
			// DLC 5 gives 15 + 8 = 23 bytes before Deserialize reads the message from offset 6.
			CheckAnswer(rx, 15 + numberPayloadDataBytes);
			lastMessage = CanFdMessage.Deserialize(rx, ref rxIndex);
		}

		public static void CanConfigureRepeaterObject(ICommunication comm, byte controller, CanRepeater repeaterObject)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x19);	// command
			// The repeater layout comes from CanRepeater.Serialize, after command 0x19.
			tx.AddRange(CanRepeater.Serialize(repeaterObject));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void CanSetRunStateRepeater(ICommunication comm, byte controller, params CanObjectRunState[] runStates)
		{
			// Repeaters have no reset option, so both reset bits are always false.
			CanSetRunStateObject(comm, controller, 0x20, false, false, false, false, false, false, runStates);
		}

		public static void CanSetRunStateRepeater(ICommunication comm, byte controller, bool enableAll)
		{
			// Global enable or disable of all repeaters on both controllers, with no per-object
			// states.
			CanSetRunStateObject(comm, controller, 0x20, false, false, enableAll, !enableAll, enableAll, !enableAll, new CanObjectRunState[0]);
		}

		public static void CanConfigureMessageManipulationObject(ICommunication comm, byte controller, CanMessageManipulation manipulationObject)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x21);	// command
			// The manipulation object layout comes from CanMessageManipulation.Serialize, after
			// command 0x21.
			tx.AddRange(CanMessageManipulation.Serialize(manipulationObject));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void CanFdSetTxDelay(ICommunication comm, byte controller, CanTxDelay canTxDelay)
		{
			CanFdSetTxDelay(comm, controller, canTxDelay.Controller, canTxDelay.Delay);
		}

		public static void CanFdSetTxDelay(ICommunication comm, byte controller, CanController canController, byte txDelay)
		{
			// The delay shares its byte with the Can2Onboard bit 4, so it must fit in the low
			// nibble (0 to 15); delay 7 on Can2Onboard gives 0x17.
			if (txDelay > 0x0f)
			{
				Error.Throw(Source, "TX delay out of range.");
			}
			byte tx = 0;
			if (canController == CanController.Can2Onboard)
			{
				tx |= 1 << 4;
			}
			tx |= txDelay;
			List<byte> cmd = new List<byte>();
			CheckControllerIndex(controller);
			cmd.Add(0x2b);	// command
			cmd.Add(tx);
			byte[] rx;
			comm.SendReceive(cmd, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SsvAddSignal(ICommunication comm, byte controller, SsvHeader ssvHeader, SsvSignalFloatingPoint ssvSignalFloatingPoint)
		{
			// Adds a floating-point signal check with SSV sub-command 0. The request is the SSV
			// header, the 32-bit signal id, the data type and comparison mode bytes, the
			// big-endian start bit and two zero bytes.
			SsvDataType dataType = ssvSignalFloatingPoint.DataType;
			IEnumerable<byte> tx = SerializeSsvHeader(0, ssvHeader).Concat(BigEndianBitConverter.GetBytes(ssvSignalFloatingPoint.SignalId)).Concat(new byte[2] { (byte)dataType, (byte)ssvSignalFloatingPoint.ComparisonMode }).Concat(BigEndianBitConverter.GetBytes(ssvSignalFloatingPoint.StartBit)).Concat(new byte[2]);
			switch (dataType)
			{
				// Compare values use BitConverter and therefore the platform byte order, not
				// big-endian. A double fills its 8-byte slot, and a float is followed by 4 zero
				// bytes so each slot stays 8 bytes.
				case SsvDataType.DoublePrecision:
					tx = tx.Concat(BitConverter.GetBytes(ssvSignalFloatingPoint.CompareValueA)).Concat(BitConverter.GetBytes(ssvSignalFloatingPoint.CompareValueB));
					break;
				case SsvDataType.SinglePrecision:
					tx = tx.Concat(BitConverter.GetBytes((float)ssvSignalFloatingPoint.CompareValueA)).Concat(new byte[4]).Concat(BitConverter.GetBytes((float)ssvSignalFloatingPoint.CompareValueB)).Concat(new byte[4]);
					break;
				default:
					throw new ArgumentException("Invalid SSV data type.");
			}
			// Twelve zero bytes close the request. Expected length 0 means the reply only needs a
			// 0xA0 status, whatever its length.
			tx = tx.Concat(new byte[12]);
			byte[] rx;
			comm.SendReceive(tx.ToList(), out rx, controller);
			CheckAnswer(rx, 0);
		}

		public static void SsvAddSignal(ICommunication comm, byte controller, SsvHeader ssvHeader, SsvSignalInteger ssvSignalInteger)
		{
			SsvDataType dataType = ssvSignalInteger.DataType;
			// Integer variant: in place of the two zero bytes it sends the bit length and bit
			// order. The compare values are 32-bit big-endian, each padded with 4 zero bytes to 8
			// bytes.
			IEnumerable<byte> tx = SerializeSsvHeader(0, ssvHeader).Concat(BigEndianBitConverter.GetBytes(ssvSignalInteger.SignalId)).Concat(new byte[2] { (byte)dataType, (byte)ssvSignalInteger.ComparisonMode }).Concat(BigEndianBitConverter.GetBytes(ssvSignalInteger.StartBit)).Concat(new byte[2] { ssvSignalInteger.LengthBits, (byte)ssvSignalInteger.BitOrder });
			switch (dataType)
			{
				case SsvDataType.SignedInteger:
				case SsvDataType.UnsignedInteger:
					tx = tx.Concat(BigEndianBitConverter.GetBytes(ssvSignalInteger.CompareValueA)).Concat(new byte[4]).Concat(BigEndianBitConverter.GetBytes(ssvSignalInteger.CompareValueB)).Concat(new byte[4]);
					break;
				default:
					throw new ArgumentException("Invalid SSV data type.");
			}
			tx = tx.Concat(new byte[12]);
			byte[] rx;
			comm.SendReceive(tx.ToList(), out rx, controller);
			CheckAnswer(rx, 0);
		}

		public static void SsvManipulateFrame(ICommunication comm, byte controller, SsvHeader ssvHeader, SsvFrameManipulation frameManipulation, out int numberAffectedSignals)
		{
			// Sub-command 1 takes one byte from the SsvFrameManipulation enum. The 2-byte reply
			// holds the status and the number of affected signals.
			IEnumerable<byte> tx = SerializeSsvHeader(1, ssvHeader).Concat(new byte[1] { (byte)frameManipulation });
			byte[] rx;
			comm.SendReceive(tx.ToList(), out rx, controller);
			CheckAnswer(rx, 2);
			int rxIndex = 1;
			numberAffectedSignals = rx[rxIndex++];
		}

		public static void SsvReadResults(ICommunication comm, byte controller, SsvHeader ssvHeaderTx, out SsvHeader ssvHeaderRx, out List<SsvResult> results)
		{
			// Reads every stored result by repeating the same request. The first reply's count
			// sets how many iterations follow, so at least one result is always added, even if the
			// first reply reports zero available.
			ssvHeaderRx = null;
			int resultsAvailable = int.MaxValue;
			results = new List<SsvResult>();
			// The trailing byte is 0 in the first request and is set to 1 after the first reply,
			// so later requests differ from the first only in that byte.
			List<byte> tx = SerializeSsvHeader(2, ssvHeaderTx).Concat(new byte[1]).ToList();
			// resultsAvailable starts at int.MaxValue so the loop runs at least once; it is
			// lowered to the controller's count after the first reply. A count of 3 gives three
			// exchanges in total.
			for (int resultIndex = 0; resultIndex < resultsAvailable; resultIndex++)
			{
				byte[] rx;
				comm.SendReceive(tx, out rx, controller);
				CheckAnswer(rx, 65);
				if (resultIndex == 0)
				{
					tx[tx.Count - 1] = 1;
				}
				// Fixed layout of each 65-byte reply: controller byte, 32-bit header id, one
				// skipped byte at offset 6, available count, 32-bit read index, data type, then
				// signal id, timestamp, error count, branch flag and result as 32-bit values.
				int rxIndex = 1;
				byte headerController = rx[rxIndex++];
				uint headerId = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				rxIndex++;
				int resultsAvailableInner = rx[rxIndex++];
				uint readIndex = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				SsvDataType dataType = (SsvDataType)rx[rxIndex++];
				uint signalId = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				uint timestamp = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				uint errorCount = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				uint comparisonBranchAndFlag = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				uint comparisonResult = BigEndianBitConverter.ToUInt32(rx, rxIndex);
				rxIndex += 4;
				// Each 8-byte value slot is always skipped, but decoded only when the 32-bit field
				// tied to it is not 0xFFFFFFFF: errorCount for the actual value,
				// comparisonBranchAndFlag for A and comparisonResult for B. Otherwise the value
				// stays null.
				SsvValue actualValue = null;
				SsvValue comparisonValueA = null;
				SsvValue comparisonValueB = null;
				// Actual value:
				if (errorCount != 0xFFFFFFFF)
				{
					actualValue = DeserializeValue(dataType, rx, rxIndex);
				}
				rxIndex += 8;
				// Comparison value A:
				if (comparisonBranchAndFlag != 0xFFFFFFFF)
				{
					comparisonValueA = DeserializeValue(dataType, rx, rxIndex);
				}
				rxIndex += 8;
				// Comparison value B:
				if (comparisonResult != 0xFFFFFFFF)
				{
					comparisonValueB = DeserializeValue(dataType, rx, rxIndex);
				}
				// Only the first reply sets the count and the returned header: bit 7 of the
				// controller byte marks an extended id and bit 4 is cast to the CanController
				// enum.
				if (resultIndex == 0)
				{
					resultsAvailable = resultsAvailableInner;
					ssvHeaderRx = new SsvHeader((headerController & (1 << 7)) == (1 << 7), headerId, (CanController)((headerController & (1 << 4)) >> 4));
				}
				results.Add(new SsvResult(readIndex, signalId, timestamp, errorCount, comparisonBranchAndFlag, comparisonResult, actualValue, comparisonValueA, comparisonValueB));
			}
		}

		/// <summary>
		/// Common prefix for every 0x2C request: command, sub-command, controller byte (enum
		/// shifted to bit 4, bit 7 for an extended id), then the 32-bit receive id big-endian, 7
		/// bytes in all.
		/// </summary>
		private static IEnumerable<byte> SerializeSsvHeader(byte subCommand, SsvHeader ssvHeader)
		{
			int controller = (int)ssvHeader.Controller << 4;
			if (ssvHeader.IsExtendedId)
			{
				controller |= 1 << 7;
			}
			return new byte[3] { 0x2c, subCommand, (byte)controller }.Concat(BigEndianBitConverter.GetBytes(ssvHeader.RxId));
		}

		/// <summary>
		/// Integers are read big-endian, while float and double use BitConverter in platform order,
		/// matching how SsvAddSignal writes them. Any other data type yields null.
		/// </summary>
		private static SsvValue DeserializeValue(SsvDataType dataType, byte[] rx, int index)
		{
			if (dataType == SsvDataType.SignedInteger)
			{
				return new SsvValue(BigEndianBitConverter.ToInt32(rx, index));
			}
			if (dataType == SsvDataType.UnsignedInteger)
			{
				return new SsvValue(BigEndianBitConverter.ToUInt32(rx, index));
			}
			if (dataType == SsvDataType.SinglePrecision)
			{
				return new SsvValue(BitConverter.ToSingle(rx, index));
			}
			if (dataType == SsvDataType.DoublePrecision)
			{
				return new SsvValue(BitConverter.ToDouble(rx, index));
			}
			return null;
		}

		// A.1.6
		public static void WriteConfiguration(ICommunication comm, byte controller, ConfigurationData configuration)
		{
			// The configuration layout comes from ConfigurationData.Serialize, after command 0xDA;
			// the reply must be only the status byte.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xda);	// command
			tx.AddRange(ConfigurationData.Serialize(configuration));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// A.1.7
		public static void ReadConfiguration(ICommunication comm, byte controller, out ConfigurationData configuration)
		{
			// The reply must be exactly the status plus 180 bytes, and those 180 bytes are handed
			// to ConfigurationData.Deserialize.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xdb);	// command
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1 + 180);
			byte[] configurationRaw = rx.Skip(1).ToArray();
			configuration = ConfigurationData.Deserialize(configurationRaw);
		}

		#region  A.1.8
		// EOL
		public static void EolRequest(ICommunication comm, byte controller, EolRequest eolRequest)
		{
			// When SetRxTimeout is set, the timeout is applied first in a separate exchange and
			// the returned previous value is dropped; then the request itself is sent.
			if (eolRequest.SetRxTimeout)
			{
				ushort dummy;
				EolRxTimeout(comm, controller, eolRequest.RxTimeout, out dummy);
			}
			EolRequest(comm, controller, eolRequest.ObjectIndex, eolRequest.Controller, eolRequest.TxPadding, eolRequest.ExtendedTx, eolRequest.IdTx, eolRequest.ExtendedRx, eolRequest.IdRx, eolRequest.UseFdMode, eolRequest.UseBrs, eolRequest.MaxDlc, eolRequest.Data);
		}

		public static void EolRequest(ICommunication comm, byte controller, byte objectIndex, CanController canController, bool txPadding, bool extendedTx, uint idTx, bool extendedRx, uint idRx, bool useFdMode, bool useBrs, byte maxDlc, byte[] data)
		{
			// The data length is sent as a 16-bit value, so more than 65535 bytes is refused
			// before anything is built.
			int dataSize = data.Length;
			if (dataSize > 0xFFFF)
			{
				Error.Throw(Source, "Too much user data to send.");
			}
			List<byte> tx = new List<byte>();
			//common
			byte options = 0;
			// Options: bit 7 extended TX id, bit 6 FD mode, bit 5 bit-rate switch, bit 4
			// Can2Onboard, bit 3 extended RX id, bit 2 always set, bit 0 TX padding. FD with BRS
			// on Can2Onboard and padding gives 0x75.
			if (extendedTx)
			{
				options |= 1 << 7;
			}
			if (useFdMode)
			{
				options |= 1 << 6;
			}
			if (useBrs)
			{
				options |= 1 << 5;
			}
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			if (extendedRx)
			{
				options |= 1 << 3;
			}
			options |= 1 << 2;
			if (txPadding)
			{
				options |= 1 << 0;
			}
			tx.Add(0xEB);	// command
			tx.Add(0x00);	// mode
			tx.Add(objectIndex);
			tx.Add(options);
			// request-specific
			tx.Add(0x92);
			tx.Add(maxDlc);
			tx.AddRange(BigEndianBitConverter.GetBytes(idTx));
			tx.AddRange(BigEndianBitConverter.GetBytes(idRx));
			tx.AddRange(BigEndianBitConverter.GetBytes((UInt16)dataSize));
			tx.AddRange(data);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		//eol

		public static void EolResponse(ICommunication comm, byte controller, byte objectIndex, CanController canController, out byte result, out byte[] data)
		{
			// Mode 0x01 of command 0xEB fetches the EOL answer for one object; only the
			// Can2Onboard bit is used in the options.
			List<byte> tx = new List<byte>();
			//common
			byte options = 0;
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			//sideband
			tx.Add(0xEB);	// command
			tx.Add(0x01);	// mode
			tx.Add(objectIndex);
			tx.Add(options);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// At least the status and the EOL result byte are required. The data length is read
			// only when the result is 0xA0; for any other result data ends up empty.
			CheckAnswer(rx, -2);
			int rxIndex = 1;
			result = rx[rxIndex++];
			int responseDataLength = 0;
			if (result == 0xA0)
			{
				//Success
				CheckAnswer(rx, -4);

				responseDataLength = BigEndianBitConverter.ToUInt16(rx, rxIndex);
				rxIndex += 2;
				// On success the length field at offsets 2 and 3 sets the exact total 4 + length,
				// so 10 data bytes need a 14-byte reply.
				CheckAnswer(rx, 4 + responseDataLength);
			}
			data = rx.Skip(rxIndex).Take(responseDataLength).ToArray();
		}

		//eol
		public static void EolRxTimeout(ICommunication comm, byte controller, ushort timeout, out ushort previousTimeout)
		{
			List<byte> tx = new List<byte>();

			// Mode 0x03 with two zero bytes, then the new 16-bit timeout. The 3-byte reply holds
			// the status and the previous timeout.
			tx.Add(0xEB);	// command
			tx.Add(0x03);	// mode
			tx.Add(0x00);
			tx.Add(0x00);
			tx.AddRange(BigEndianBitConverter.GetBytes(timeout));

			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 3);
			int rxIndex = 1;
			previousTimeout = BigEndianBitConverter.ToUInt16(rx, rxIndex);
			rxIndex += 2;
		}
		#endregion

		public static void SfsReadFile(ICommunication comm, byte controller, string filename, out byte[] content)
		{
			// Debug sub-command 0xBB with the encoded name; an empty payload after the status is
			// treated as a missing file and raises FileNotFoundException.
			Debug(comm, controller, 0xbb, SerializeFilename(filename), out content);
			if (content.Length == 0)
			{
				throw new FileNotFoundException("File '" + filename + "' not found (SFS).");
			}
		}

		public static void SfsUpdateFile(ICommunication comm, byte controller, string filename, byte[] content)
		{
			// Despite the variable name, this is the outgoing payload: encoded name, content
			// length from BigEndianBitConverter.GetBytes, then the content, sent with sub-command
			// 0xBC.
			IEnumerable<byte> rx = SerializeFilename(filename).Concat(BigEndianBitConverter.GetBytes(content.Length)).Concat(content);
			Debug(comm, controller, 0xbc, rx.ToArray());
		}

		private static byte[] SerializeFilename(string filename)
		{
			// Names longer than 15 characters are refused. The output is a length byte counting
			// the terminator, the ASCII bytes and a zero byte, so "cfg.bin" (7 chars) becomes
			// 0x08, 7 bytes, 0x00.
			int length = filename.Length;
			if (length > 15)
			{
				throw new ArgumentException("File name length is limited to 15 bytes.");
			}
			return new byte[1] { (byte)(length + 1) }.Concat(Encoding.ASCII.GetBytes(filename)).Concat(new byte[1]).ToArray();
		}

		// C.1.1
		public static void ConfigureGpio(ICommunication comm, byte controller, IoPin ioPin, IoMode ioMode)
		{
			// Pin and mode enums are cast straight to bytes after command 0x80; the reply must be
			// the status alone.
			List<byte> tx = new List<byte>();
			tx.Add(0x80);	// command
			tx.Add((byte)ioPin);
			tx.Add((byte)ioMode);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// C.1.2
		public static void WriteGpioOutputBit(ICommunication comm, byte controller, IoPin ioPin, bool value)
		{
			List<byte> tx = new List<byte>();
			tx.Add(0x81);	// command
			tx.Add((byte)ioPin);
			// The output level is sent as 1 or 0 after the pin byte.
			tx.Add((byte)((value) ? 1 : 0));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// C.1.3
		public static void ReadGpioInputBit(ICommunication comm, byte controller, IoPin ioPin, out bool value)
		{
			List<byte> tx = new List<byte>();
			tx.Add(0x82);	// command
			tx.Add((byte)ioPin);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// The reply is exactly status plus one byte; any non-zero byte reads as a high input.
			CheckAnswer(rx, 2);
			value = (rx[1] > 0);
		}

		#region A.1.26
		public static void MessagePackerDisableHardwareFilter(ICommunication comm, byte controller)
		{
			byte[] rx;
			// Hardware filter through Debug sub-command 0xE2; the two settings send 3 or 131,
			// which differ only in bit 7.
			Debug(comm, controller, 0xe2, SerializeHardwareFilterConfiguration(true), out rx);
		}

		public static void MessagePackerEnableHardwareFilter(ICommunication comm, byte controller)
		{
			byte[] rx;
			Debug(comm, controller, 0xe2, SerializeHardwareFilterConfiguration(false), out rx);
		}

		public static void MessagePackerDisableMessageProcessing(ICommunication comm, byte controller)
		{
			int numberBoards, numberChannels, scratchpadSize;
			// Sends the enable request with enable false and extension 0, and discards the three
			// returned sizes.
			MessagePackerEnableMessageProcessing(comm, controller, false, 0, out numberBoards, out numberChannels, out scratchpadSize);
		}

		public static void MessagePackerEnableMessageProcessing(ICommunication comm, byte controller, MessagePackerConfigurationRequest request, out MessagePackerConfigurationResponse response)
		{
			int numberBoards, numberChannels, scratchpadSize;
			// Copies the request fields into the explicit overload and wraps the three returned
			// values into the response object.
			MessagePackerEnableMessageProcessing(comm, controller, request.Enable, request.ExtensionIdentifier, out numberBoards, out numberChannels, out scratchpadSize);
			response = new MessagePackerConfigurationResponse(numberBoards, numberChannels, scratchpadSize);
		}

		public static void MessagePackerEnableMessageProcessing(ICommunication comm, byte controller, bool enable, byte extensionIdentifier, out int numberBoards, out int numberChannels, out int scratchpadSize)
		{
			byte[] rx;
			Debug(comm, controller, MessagePackerSubCommand, SerializeEnableMessageProcessing(enable, extensionIdentifier), out rx);
			// Debug has removed the status byte, so status checking is off and the 8 remaining
			// bytes are all payload; the first three 16-bit values are boards, channels and
			// scratchpad size.
			CheckAnswer(rx, 8, false);
			DeserializeEnableMessageProcessing(rx, out numberBoards, out numberChannels, out scratchpadSize);
		}

		public static void MessagePackerReadScratchpad(ICommunication comm, byte controller, ushort startSlot, ushort numberSlots, ushort bytesPerSlot, out byte[] rx)
		{
			Debug(comm, controller, MessagePackerSubCommand, SerializeReadScratchpad(startSlot, numberSlots, bytesPerSlot), out rx);
			// The payload must be exactly numberSlots × bytesPerSlot bytes, for example 4 slots of
			// 16 bytes give 64. A product of 0 goes through the minimum branch, where only a
			// non-empty reply passes.
			CheckAnswer(rx, numberSlots * bytesPerSlot, false);
		}

		public static void MessagePackerReadCounters(ICommunication comm, byte controller, out int[] counters)
		{
			byte[] rx;
			Debug(comm, controller, MessagePackerSubCommand, SerializeReadCounters(), out rx);
			// The length passed is the reply's own, so any non-empty payload passes; its size then
			// fixes the counter count.
			CheckAnswer(rx, rx.Length, false);
			DeserializeReadCounters(rx, out counters);
		}

		public static void MessagePackerClearScratchpad(ICommunication comm, byte controller, ushort startSlot, ushort numberSlots, ushort offset, ushort bytesPerSlot)
		{
			// Fire-and-forget clear through Debug; no reply payload is inspected.
			Debug(comm, controller, MessagePackerSubCommand, SerializeClearScratchpad(startSlot, numberSlots, offset, bytesPerSlot));
		}

		private static byte[] SerializeHardwareFilterConfiguration(bool acceptAll)
		{
			return new byte[] { acceptAll ? (byte)3 : (byte)131 };
		}

		private static byte[] SerializeEnableMessageProcessing(bool enable, byte extensionIdentifier)
		{
			// Operation 176 (0xB0), the enable flag, the extension identifier and four zero bytes:
			// 7 bytes in all.
			return new byte[] { 176 }.Concat(new byte[] { enable ? (byte)1 : (byte)0, extensionIdentifier }.Concat(new byte[4])).ToArray();
		}

		private static byte[] SerializeReadScratchpad(ushort startSlot, ushort numberSlots, ushort bytesPerSlot)
		{
			// Operation 177 (0xB1), then start slot, slot count and bytes per slot as big-endian
			// 16-bit values.
			return new byte[] { 177 }.Concat(BigEndianBitConverter.GetBytes(startSlot)).Concat(BigEndianBitConverter.GetBytes(numberSlots)).Concat(BigEndianBitConverter.GetBytes(bytesPerSlot)).ToArray();
		}

		private static byte[] SerializeReadCounters()
		{
			return new byte[] { 178 };
		}

		private static byte[] SerializeClearScratchpad(ushort startSlot, ushort numberSlots, ushort offset, ushort bytesPerSlot)
		{
			// Operation 179 (0xB3), then start slot, slot count, offset and bytes per slot, each
			// 16-bit big-endian.
			return new byte[] { 179 }.Concat(BigEndianBitConverter.GetBytes(startSlot)).Concat(BigEndianBitConverter.GetBytes(numberSlots)).Concat(BigEndianBitConverter.GetBytes(offset)).Concat(BigEndianBitConverter.GetBytes(bytesPerSlot)).ToArray();
		}

		private static void DeserializeEnableMessageProcessing(byte[] rx, out int numberBoards, out int numberChannels, out int scratchpadSize)
		{
			// Offsets start at 0 because the status byte is already gone; bytes 6 and 7 of the
			// 8-byte payload are not read.
			numberBoards = BigEndianBitConverter.ToUInt16(rx, 0);
			numberChannels = BigEndianBitConverter.ToUInt16(rx, 2);
			scratchpadSize = BigEndianBitConverter.ToUInt16(rx, 4);
		}

		private static void DeserializeReadCounters(byte[] rx, out int[] counters)
		{
			// One 16-bit big-endian counter per byte pair; an odd trailing byte is ignored, so 11
			// bytes yield 5 counters.
			int numberCounters = rx.Length / 2;
			counters = new int[numberCounters];
			for (int counterIndex = 0; counterIndex < numberCounters; counterIndex++)
			{
				counters[counterIndex] = BigEndianBitConverter.ToUInt16(rx, 2 * counterIndex);
			}
		}
		#endregion

		public static void SetSerialTransceiverState(ICommunication comm, byte controller, SerialTransceiver state)
		{
			SetSerialTransceiverState(comm, controller, state.SerialController, state.Enable);
		}

		public static void SetSerialTransceiverState(ICommunication comm, byte controller, SerialController serialController, bool enable)
		{
			List<byte> tx = new List<byte>();
			// Controller index from SerialBase.GetControllerIndex, with bit 0 set to enable.
			byte value = SerialBase.GetControllerIndex(serialController);
			if (enable)
			{
				value |= 1 << 0;
			}
			CheckControllerIndex(controller);
			tx.Add(0x40);	// command
			tx.Add(value);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void ConfigureSerialInterface(ICommunication comm, byte controller, SerialConfiguration configuration)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x41);	// command
			// The interface settings come entirely from SerialConfiguration.Serialize, after
			// command 0x41.
			tx.AddRange(SerialConfiguration.Serialize(configuration));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SendSerialData(ICommunication comm, byte controller, SerialSendMessage serialMessage)
		{
			SendSerialData(comm, controller, serialMessage.SerialController, serialMessage.Data);
		}

		public static void SendSerialData(ICommunication comm, byte controller, SerialController serialController, byte[] data)
		{
			// At most 64 data bytes per frame; longer data throws before sending.
			int dataLen = data.Length;
			int maxDataLen = 64;
			if (dataLen > maxDataLen)
			{
				Error.Throw(Source, "Serial data length is limited to {0} bytes.", maxDataLen);
			}
			// Bit 3 is set on every send, next to the controller index and the three option bits
			// below. The 16-bit length and then the data follow the options byte.
			byte options = (byte)(SerialBase.GetControllerIndex(serialController) | (1 << 3));
			options |= 1 << 0;	// enable dynamic checksum
			options |= 1 << 1;	// enable dynamic length
			options |= 1 << 2;	// flush source buffer
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x42);	// command
			tx.Add(options);
			tx.AddRange(BigEndianBitConverter.GetBytes((ushort)dataLen));
			tx.AddRange(data);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void ReadSerialData(ICommunication comm, byte controller, SerialReadMessageRequest request, out SerialReadMessageResponse response)
		{
			response = new SerialReadMessageResponse();
			// The response object's fields are passed directly as out arguments to the explicit
			// overload.
			ReadSerialData(comm, controller, request.SerialController, request.ClearStoreUserRxFlag, request.NumberRequestedBytes, out response.Overflow, out response.Lin, out response.NumberRequestedBytesOut, out response.NumberSerializedBytes, out response.NumberRemainingBytes, out response.Data);
		}

		public static void ReadSerialData(ICommunication comm, byte controller, SerialController serialController, bool clearStoreUserRxFlag, ushort numberRequestedBytes, out byte overflow, out byte lin, out int numberRequestedBytesOut, out int numberSerializedBytes, out int numberRemainingBytes, out byte[] data)
		{
			// Bit 3 clears the stored user RX flag only when requested; bit 2 is always set. Both
			// are OR-ed with the controller index.
			byte settings = 0;
			if (clearStoreUserRxFlag)
			{
				settings |= 1 << 3;
			}
			settings |= (1 << 2);	// mark general settings as valid
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x43);	// command
			tx.Add((byte)(SerialBase.GetControllerIndex(serialController) | settings));
			tx.AddRange(BigEndianBitConverter.GetBytes(numberRequestedBytes));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// A 9-byte header (status, overflow, LIN byte, then requested, serialized and
			// remaining counts as 16-bit values) is read first. The exact length 9 + serialized is
			// then enforced, so data is exactly the serialized bytes.
			CheckAnswer(rx, -1);
			overflow = rx[1];
			lin = rx[2];
			numberRequestedBytesOut = BigEndianBitConverter.ToUInt16(rx, 3);
			numberSerializedBytes = BigEndianBitConverter.ToUInt16(rx, 5);
			numberRemainingBytes = BigEndianBitConverter.ToUInt16(rx, 7);
			CheckAnswer(rx, 9 + numberSerializedBytes);
			data = rx.Skip(9).ToArray();
		}

		public static void ConfigureSerialRepeater(ICommunication comm, byte controller, SerialRepeater repeaterObject)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x44);	// command
			// The object layout comes from SerialRepeater.Serialize, after command 0x44.
			tx.AddRange(SerialRepeater.Serialize(repeaterObject));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SetRunStateSerialRepeater(ICommunication comm, byte controller, bool enableAll)
		{
			// Global form: true enables every repeater and false disables them, with no per-object
			// states.
			SetRunStateSerialRepeater(comm, controller, enableAll, !enableAll, new SerialObjectRunState[0]);
		}

		public static void SetRunStateSerialRepeater(ICommunication comm, byte controller, bool enableAll, bool disableAll, params SerialObjectRunState[] runStates)
		{
			// The object count is sent in one byte, hence at most 255 entries.
			if (runStates.Length > 255)
			{
				Error.Throw(Source, "Number of objects is limited to {0}.", 255);
			}
			byte enable = 0;
			byte disable = 0;
			// 0x1F sets the low five bits in the enable or disable mask.
			if (enableAll)
			{
				enable |= 0x1F;
			}
			if (disableAll)
			{
				disable |= 0x1F;
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x45);	// command
			tx.Add(enable);
			tx.Add(disable);
			tx.Add((byte)runStates.Length);
			foreach (SerialObjectRunState cur in runStates)
			{
				tx.AddRange(SerialObjectRunState.Serialize(cur));
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SerialSetSchedulerTable(ICommunication comm, byte controller, SerialSchedulerTable table)
		{
			SerialSetSchedulerTable(comm, controller, table.SerialController, table.TableIndex, table.Messages);
		}

		public static void SerialSetSchedulerTable(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, List<SerialSchedulerMessage> messages)
		{
			// At most 64 scheduler messages per table; the count goes out as a single byte before
			// the serialized messages.
			int numberMessages = messages.Count;
			int maxNumberMessages = 64;
			if (numberMessages > maxNumberMessages)
			{
				Error.Throw(Source, "Serial data length is limited to {0} bytes.", numberMessages);
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x46);	// command
			// Serial controller and table index are packed into one byte by
			// SerialBase.GetControllerAndTableIndex, as in the other scheduler commands.
			tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
			tx.Add((byte)numberMessages);
			foreach (SerialSchedulerMessage cur in messages)
			{
				tx.AddRange(SerialSchedulerMessage.Serialize(cur));
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SerialSetSchedulerTableAndState(ICommunication comm, byte controller, SerialSchedulerAndTableState serialSchedulerAndTableState)
		{
			SerialSetSchedulerTableAndState(comm, controller, serialSchedulerAndTableState.SerialController, serialSchedulerAndTableState.TableIndex, serialSchedulerAndTableState.State);
		}

		public static void SerialSetSchedulerTableAndState(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, SerialSchedulerState state)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x47);	// command
			tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
			// The scheduler state enum is cast to a byte and sent after the controller/table byte.
			tx.Add((byte)state);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SerialSchedulerModifyMessage(ICommunication comm, byte controller, SerialSchedulerModifyMessage modify)
		{
			SerialSchedulerModifyMessage(comm, controller, modify.SerialController, modify.TableIndex, modify.MessageIndex, modify.Message);
		}

		public static void SerialSchedulerModifyMessage(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, byte messageIndex, SerialSchedulerMessage message)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			// Replaces one message in a table, addressed by controller/table byte and message
			// index; the new content comes from SerialSchedulerMessage.Serialize.
			tx.Add(0x48);	// command
			tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
			tx.Add(messageIndex);
			tx.AddRange(SerialSchedulerMessage.Serialize(message));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		public static void SerialSchedulerReadMessage(ICommunication comm, byte controller, SerialReadSchedulerMessageRequest request, out SerialReadSchedulerMessageResponse response)
		{
			response = new SerialReadSchedulerMessageResponse();
			// Request fields go to the explicit overload, and the response fields are filled as
			// out arguments.
			SerialSchedulerReadMessage(comm, controller, request.SerialController, request.TableIndex, request.MessageIndex, out response.NewData, out response.Data);
		}

		public static void SerialSchedulerReadMessage(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, byte messageIndex, out bool newData, out byte[] data)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0x49);	// command
			tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
			tx.Add(messageIndex);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, -1);
			// Flag byte at offset 1: bit 2 must be set for a valid response, bit 3 for a passed
			// LIN checksum, and bit 1 signals new data.
			if ((rx[1] & (1 << 2)) == 0)
			{
				Error.Throw(Source, "Response invalid (master task requested or no data received).");
			}
			if ((rx[1] & (1 << 3)) == 0)
			{
				Error.Throw(Source, "LIN checksum calculation failed.");
			}
			newData = ((rx[1] & (1 << 1)) > 0);
			// The size at offset 2 fixes the exact length as 4 header bytes, the data and one
			// extra byte, so 8 data bytes need 13; data is read from offset 4.
			byte dataSize = rx[2];
			CheckAnswer(rx, 4 + dataSize + 1);
			data = rx.Skip(4).Take(dataSize).ToArray();
		}

		public static void ControlSerialStreaming(ICommunication comm, byte controller, SerialController serialController, bool globalEnable)
		{
			List<byte> tx = new List<byte>();
			// The controller index and the enable flag (bit 7 or 0) are sent as two separate bytes
			// here, unlike the CAN streaming command.
			byte value = SerialBase.GetControllerIndex(serialController);
			byte enableBit = globalEnable ? (byte)(1 << 7) : (byte)0;
			CheckControllerIndex(controller);
			tx.Add(0x4C);	// command
			tx.Add(value);
			tx.Add(enableBit);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// A.1.12
		public static void WriteScratchpad(ICommunication comm, byte controller, byte[] data)
		{
			// The length must fit one 2048-byte page and be a multiple of 4, because it is sent as
			// a 16-bit word count: 100 bytes go out as 25.
			int dataLen = data.Length;
			if (dataLen > EepromPageSize)
			{
				Error.Throw(Source, "Requested EEPROM data length to write exceeds page size.");
			}
			if ((dataLen % 4) > 0)
			{
				Error.Throw(Source, "EEPROM data length must be a multiple of 4.");
			}
			ushort dataLenInU32 = (ushort)(dataLen / 4);
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xc0);	// command
			tx.AddRange(BigEndianBitConverter.GetBytes(dataLenInU32));
			tx.AddRange(data);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// A.1.13
		public static void ReadScratchpad(ICommunication comm, byte controller, int numberU32Words,  out byte[] data)
		{
			// 4 × numberU32Words may not exceed 2048, so at most 512 words. The reply must be
			// exactly the status plus 4 bytes per word.
			if ((4 * numberU32Words) > EepromPageSize)
			{
				Error.Throw(Source, "Requested EEPROM data length to read exceeds page size.");
			}
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xc1);	// command
			tx.AddRange(BigEndianBitConverter.GetBytes((UInt16)numberU32Words));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1 + 4 * numberU32Words);
			data = rx.Skip(1).ToArray();
		}

		// D.1.1
		public static void GetCpuLoad(ICommunication comm, byte controller, out int counter, out int percent, out decimal mainLoopDuration)
		{
			// The 15-byte reply holds a 16-bit loop counter and three 32-bit words; the size of
			// timerValueMax chooses which formula applies. In the older branch integer division is
			// used: counter 1000 gives 100000 / 2001 = 49 and percent 51.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xCD);	// command
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 15);	// status, words (1x 16Bit, 3x 32Bit)
			counter = BigEndianBitConverter.ToUInt16(rx, 1);
			// long format (new mode)
			uint counterMax = BigEndianBitConverter.ToUInt32(rx, 3);
			uint indexLast = BigEndianBitConverter.ToUInt32(rx, 7);
			uint timerValueMax = BigEndianBitConverter.ToUInt32(rx, 11);
			if (timerValueMax > 16777215) // power of two, log2^24=16777216
			{
				// firmware version 1.59 up
				if (counter == UInt16.MaxValue)
				{
					Error.Throw(Source, "'LastLoopCounter' overflow.");
				}
				// Load is 100 minus the counter as a percentage of counterMax: counter 250 with
				// counterMax 1000 gives 25.0, so percent is 75. The duration is indexLast divided
				// by timerValueMax.
				double loadFloat = 100.0 * counter / counterMax;
				percent = (int)Math.Round(100 - loadFloat);

				mainLoopDuration = (decimal)indexLast * (1.0m / timerValueMax);
			}
			else
			{
				// firmware version 1.58 down

				//  2001 = 1000*2,0016=0,53sec for 30*85+8=2000+1 Loops
				int counterMaxValue = 1000 * (2) + 1; // 0,53 sec
												      // calculate relative load
				int loadFloat = 100 * counter / counterMaxValue;
				// Is Load in Percent= 100-%
				percent = 100 - loadFloat;
				// planAdrLast=wert and planAdrCurr=0 second Overflow, planAdrCurr must be changed
				uint mainLoopTicks;
				// If counterMax is not above indexLast, the timer is taken to have wrapped and the
				// span is counted through timerValueMax + 1. With timerValueMax 999, indexLast 900
				// and counterMax 100, that gives 1000 − 900 + 100 = 200 ticks.
				if (counterMax > indexLast)
				{
					mainLoopTicks = counterMax - indexLast;
				}
				else
				{
					// wert<null=0, second half
					mainLoopTicks = timerValueMax + 1 - indexLast + counterMax;
				}
				// Ticks are turned into the duration by dividing by 72000000.
				mainLoopDuration = (decimal)mainLoopTicks * (1m / 72000000m);
			}
		}

		// D.1.2
		public static void SetInterruptLineHost2Uc(ICommunication comm, byte controller, Host2UcFunction function)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			// The function enum is cast to one byte after command 0xC3.
			tx.Add(0xc3);	// command
			tx.Add((byte)function);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.3
		public static void SetInterruptLineUc2HostNone(ICommunication comm, byte controller)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			// Command 0xC4 selects the interrupt source with its first parameter byte; 0x00
			// removes any configured source.
			tx.Add(0xc4);	// command
			tx.Add(0x00);	// none - deconfigure
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.4
		public static void SetInterruptLineUc2HostErrorDetected(ICommunication comm, byte controller)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xc4);	// command
			tx.Add(0x01);	// error detection option
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.5
		public static void SetInterruptLineUc2HostNumberCanMessagesHit(ICommunication comm, byte controller, CanController canController, bool isEnabled, bool isExtendedId, uint id, ushort numberMessages)
		{
			// Options: bit 7 extended id, bit 6 enabled, bit 4 Can2Onboard. The 32-bit id and the
			// 16-bit message threshold follow the 0x02 option byte.
			List<byte> tx = new List<byte>();
			byte options = 0;
			if (isExtendedId)
			{
				options |= 1 << 7;
			}
			if (isEnabled)
			{
				options |= 1 << 6;
			}
			if (canController == CanController.Can2Onboard)
			{
				options |= 1 << 4;
			}
			CheckControllerIndex(controller);
			tx.Add(0xc4);	// command
			tx.Add(0x02);	// option: number CAN messages
			tx.Add(options);
			tx.AddRange(BigEndianBitConverter.GetBytes(id));
			tx.AddRange(BigEndianBitConverter.GetBytes(numberMessages));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.6
		public static void ReadRegister(ICommunication comm, byte controller, byte registerId, out ushort freeTx, out ushort freeRx)
		{
			// Splits the 32-bit register value: the upper 16 bits go to freeTx and the lower to
			// freeRx, so 0x00200010 gives 32 and 16.
			uint result;
			ReadRegister(comm, controller, registerId, out result);
			freeTx = (ushort)(result >> 16);
			freeRx = (ushort)result;
		}

		// D.1.6
		public static void ReadRegister(ICommunication comm, byte controller, byte registerId, out uint value)
		{
			// Read mode 0x00 still needs a 4-byte value field, which is sent as zero.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xcf);	// command
			tx.Add(0x00);	// read mode
			tx.Add(registerId);
			tx.AddRange(BigEndianBitConverter.GetBytes(0u));	// mandatory value
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// The reply is 6 bytes; the value is taken from offsets 2 to 5 and byte 1 is not read.
			CheckAnswer(rx, 3 * 2);
			int rxIndex = 2;
			value = BigEndianBitConverter.ToUInt32(rx, rxIndex);
			rxIndex += 2;
		}

		// D.1.6
		public static void WriteRegister(ICommunication comm, byte controller, byte registerId, uint value)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xcf);	// command
			tx.Add(0x01);	// write mode
			tx.Add(registerId);
			// Write mode 0x01 sends the value big-endian; the reply has the same 6-byte length as
			// a read, but none of it is parsed.
			tx.AddRange(BigEndianBitConverter.GetBytes(value));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 3 * 2);
		}

		// D.1.8
		public static void Mirror(ICommunication comm, byte controller, int number, bool random)
		{
			// Loopback test: sends number bytes and expects the status 0xA0 followed by each byte
			// inverted (255 − b), so 0x05 must come back as 0xFA. Sequential bytes are index cast
			// to byte, so they wrap after 255.
			Random rnd = new Random();
			List<byte> tx = new List<byte>();
			byte[] checkRaw = new byte[1 + number];
			CheckControllerIndex(controller);
			tx.Add(0xD1);	// command
			checkRaw[0] = 0xa0;	// status
			byte dataByte;
			for(int index=0; index<number; index++)
			{
				if (random)
				{
					dataByte = (byte)rnd.Next(0, 256);
				}
				else
				{
					dataByte = (byte)index;
				}
				tx.Add(dataByte);
				checkRaw[1 + index] = (byte)(255 - dataByte);
			}
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// Compared byte for byte against the expected array instead of going through
			// CheckAnswer, so a non-0xA0 status shows up as a mismatch at index 0 or as a length
			// mismatch.
			CompareArrays(checkRaw, rx);
		}

		// D.1.9
		public static void ReadSystemInfo(ICommunication comm, byte controller, bool clearStatus, out SystemInformation sysInfo)
		{
			uint sysTickCounter, status;
			byte firmwareMajor, firmwareMinor, compatibility, hardwareVersion;
			// Runs the explicit overload and packs its six values into a SystemInformation object.
			ReadSystemInfo(comm, controller, clearStatus, out sysTickCounter, out status, out firmwareMajor, out firmwareMinor, out compatibility, out hardwareVersion);
			sysInfo = new SystemInformation(sysTickCounter, status, firmwareMajor, firmwareMinor, compatibility, hardwareVersion);
		}

		// D.1.9
		public static void ReadSystemInfo(ICommunication comm, byte controller, bool clearStatus, out uint sysTickCounter, out uint status, out byte firmwareMajor, out byte firmwareMinor, out byte compatibility, out byte hardwareVersion)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xD2);	// command
			// clearStatus goes out as 1 or 0. The 13-byte reply holds the 32-bit tick counter, the
			// 32-bit status, then four single-byte version fields at offsets 9 to 12.
			tx.Add((byte)((clearStatus) ? 1 : 0));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 13);	// 1+4+4+1+1+1+1
			sysTickCounter = BigEndianBitConverter.ToUInt32(rx, 1);
			status = BigEndianBitConverter.ToUInt32(rx, 5);
			firmwareMajor = rx[9];
			firmwareMinor = rx[10];
			compatibility = rx[11];
			hardwareVersion = rx[12];
		}

		// D.1.10
		public static void ReadBufferSizes(ICommunication comm, byte controller, out List<BufferSize> buffers)
		{
			buffers = new List<BufferSize>();
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xD3);	// command
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			// Exactly 29 bytes means the status plus 14 big-endian 16-bit sizes, so the loop
			// yields entries 0 to 13, and each position takes its label from the switch below.
			CheckAnswer(rx, 29);
			int answerLength = rx.Length;
			int count = 0;
			int prefix = 1;
			string name = string.Empty;
			while (prefix < answerLength)
			{
				switch (count)
				{
					case 0:
						name = "Host communication            (both directions)    (bytes)   ";
						break;
					case 1:
						name = "Log                                                (entries) ";
						break;
					case 2:
						name = "CAN TX                        (per CAN controller) (messages)";
						break;
					case 3:
						name = "CAN RX                        (per CAN controller) (messages)";
						break;
					case 4:
						name = "CAN streaming                 (per CAN controller) (messages)";
						break;
					case 5:
						name = "CAN residual bus simulation   (per CAN controller) (objects) ";
						break;
					case 6:
						name = "CAN message counter           (per CAN controller) (objects) ";
						break;
					case 7:
						name = "CAN repeater                  (per CAN controller) (objects) ";
						break;
					case 8:
						name = "CAN message manipulation      (per CAN controller) (objects) ";
						break;
					case 9:
						name = "Serial (both directions)      (per interface)      (bytes)   ";
						break;
					case 10:
						name = "Serial reapeater              (per interface)      (objects) ";
						break;
					case 11:
						name = "Serial scheduler tables       (per interface)      (objects) ";
						break;
					case 12:
						name = "Serial scheduler message      (per table)          (objects) ";
						break;
					case 13:
						name = "Serial scheduler message size (per message)        (bytes) ";
						break;
					default:
						Error.Throw(Source, "Unkown buffer index detected.");
						break;
				}
				// The label is picked before the size is read, so label and size stay paired by
				// position.
				int size = BigEndianBitConverter.ToUInt16(rx, prefix);
				prefix += 2;
				count++;
				buffers.Add(new BufferSize(name, size));
			}
		}

		// D.1.11
		public static void ChangeSpiSpeed(ICommunication comm, byte controller, SpiPrescaler prescaler)
		{
			List<byte> tx = new List<byte>();
			ushort prescalerRaw = (ushort)prescaler;
			CheckControllerIndex(controller);
			tx.Add(0xD4);	// command
			tx.AddRange(BigEndianBitConverter.GetBytes(prescalerRaw));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.12
		public static void ReadLog(ICommunication comm, byte controller, bool clearStatus, out bool logFull, out List<Log> log)
		{
			log = new List<Log>();
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xD5);	// command
			// clearStatus goes out as 1 or 0; offset 1 of the reply is the full flag and offset 2
			// is the entry count.
			tx.Add((byte)((clearStatus) ? 1 : 0));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, -1);
			int index = 3;
			int rxLength = rx.Length;
			logFull = rx[1] > 0;
			// The length must be exactly 3 + 6 × count, for example 2 entries need 15 bytes. Each
			// entry is a valid flag, a 32-bit tick and a code byte, and invalid entries are
			// skipped.
			CheckAnswer(rx, 3 + rx[2] * 6);
			while (index < rxLength)
			{
				byte isValid = rx[index++];
				uint sysTick = BigEndianBitConverter.ToUInt32(rx, index);
				index += 4;
				byte code = rx[index++];
				if (isValid > 0)
				{
					log.Add(new Log(sysTick, code, GetStatusErrorText(code)));
				}
			}
		}

		// D.1.13
		public static void Reset(ICommunication comm, byte controller, bool completeReset, bool resetCan1, bool resetCan2, bool resetSerial1, bool resetSerial2, bool resetSerial3, bool resetSerial4, bool resetSerial5)
		{
			List<byte> tx = new List<byte>();
			// Bits 0 and 1 clear CAN1 and CAN2, and bits 2 to 6 clear serial 1 to 5; resetting
			// CAN1 and serial 2 gives 0x0009.
			ushort bufferFlags = 0;
			if (resetCan1)
			{
				bufferFlags |= 1 << 0;
			}
			if (resetCan2)
			{
				bufferFlags |= 1 << 1;
			}
			if (resetSerial1)
			{
				bufferFlags |= 1 << 2;
			}
			if (resetSerial2)
			{
				bufferFlags |= 1 << 3;
			}
			if (resetSerial3)
			{
				bufferFlags |= 1 << 4;
			}
			if (resetSerial4)
			{
				bufferFlags |= 1 << 5;
			}
			if (resetSerial5)
			{
				bufferFlags |= 1 << 6;
			}
			// A complete reset (bit 15) must be requested alone; combining it with any buffer flag
			// throws before anything is sent.
			if (bufferFlags > 0 && completeReset)
			{
				Error.Throw(Source, "A controller reset cannot be performed if other components should be cleared too.");
			}
			if (completeReset)
			{
				bufferFlags |= 1 << 15;
			}
			CheckControllerIndex(controller);
			tx.Add(0xD6);	// command
			tx.AddRange(BigEndianBitConverter.GetBytes(bufferFlags));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.14
		public static void SetLedFunction(ICommunication comm, byte controller, GreenLedFunction functionGreen, OrangeLedFunction functionOrange)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xD7);	// command
			// The green and orange function enums are each cast to one byte after command 0xD7.
			tx.Add((byte)functionGreen);
			tx.Add((byte)functionOrange);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.15
		public static void LogToCan(ICommunication comm, byte controller)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			// Command 0xD8 carries no parameters; only the status is checked.
			tx.Add(0xD8);	// command
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 1);
		}

		// D.1.16
		public static void SetTimeout(ICommunication comm, byte controller, ushort timeoutMs, out ushort previousTimeout)
		{
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xD9);	// command
			// The new timeout goes out as a big-endian 16-bit value, and the previous one comes
			// back at offsets 1 and 2 of a 3-byte reply.
			tx.AddRange(BigEndianBitConverter.GetBytes(timeoutMs));
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, 3);
			previousTimeout = BigEndianBitConverter.ToUInt16(rx, 1);
		}

		#region F.1
		/// <summary>
		/// The three short overloads fill in an empty payload or drop the output, so every debug
		/// call ends in the four-argument form below.
		/// </summary>
		public static void Debug(ICommunication comm, byte controller, byte debugCommand)
		{
			byte[] dataOut;
			Debug(comm, controller, debugCommand, new byte[0], out dataOut);
		}

		public static void Debug(ICommunication comm, byte controller, byte debugCommand, byte[] dataIn)
		{
			byte[] dataOut;
			Debug(comm, controller, debugCommand, dataIn, out dataOut);
		}

		public static void Debug(ICommunication comm, byte controller, byte debugCommand, out byte[] dataOut)
		{
			Debug(comm, controller, debugCommand, new byte[0], out dataOut);
		}

		public static void Debug(ICommunication comm, byte controller, byte debugCommand, byte[] dataIn, out byte[] dataOut)
		{
			// Command 0xF0, the debug sub-command byte and the raw payload. The reply needs a 0xA0
			// status, and dataOut is everything after it, which is why message-packer callers
			// check with status checking turned off.
			List<byte> tx = new List<byte>();
			CheckControllerIndex(controller);
			tx.Add(0xf0);	// command
			tx.Add(debugCommand);
			tx.AddRange(dataIn);
			byte[] rx;
			comm.SendReceive(tx, out rx, controller);
			CheckAnswer(rx, -1);
			dataOut = rx.Skip(1).ToArray();
		}
		#endregion

		/// <summary>
		/// Checks length first, then bytes in order, and throws at the first difference. A one-byte
		/// b is treated as a bare status and its hex value is added to the length message.
		/// </summary>
		private static void CompareArrays(byte[] a, byte[] b)
		{
			int lenA = a.Length;
			int lenB = b.Length;
			if (lenA != lenB)
			{
				string extra = string.Empty;
				if (lenB == 1)
				{
					extra = string.Format(" (status 0x{0:X2})", b[0]);
				}
				Error.Throw(Source, "List length mismatch (a={0} b={1}){2}.", lenA, lenB, extra);
			}
			for (int index = 0; index < lenA; index++)
			{
				if (a[index] != b[index])
				{
					Error.Throw(Source, "List data mismatch at index {0}.", index);
				}
			}
		}

		/// <summary>
		/// Maps a log code to text by bit number; codes without an entry produce a message that
		/// names the bit.
		/// </summary>
		private static string GetStatusErrorText(byte bit)
		{
			switch (bit)
			{
				case 0:
					return "SPI TX overflow";
				case 1:
					return "SPI RX overflow";
				case 2:
					return "Command TX overflow";
				case 3:
					return "Log buffer full";
				case 4:
					return "CAN buffer full";
				case 5:
					return "Serial FIFO full";
				case 7:
					return "Generic FIFO full";
				case 8:
					return "SPI busy";
				case 9:
					return "Generic communication error";
				case 24:
					return "CAN controller index out of range";
				case 25:
					return "Serial controller index out of range";
				case 31:
					return "Assert failed";
				default:
					return string.Format("No entry found for bit {0}.", bit);
			}
		}
	}
}
