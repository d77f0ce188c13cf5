/*
 * Drives the CMM IV over one TCP connection using the line protocol described below. Each public
 * method builds a request line; Transfer writes it and reads exactly one answer line, and Query
 * splits that answer into values and checks how many there are. Connect must succeed before any
 * command, and after Close every command fails with "Not connected." Calls share one stream and
 * reader without locking, so they must come one after another. ReadAllSettings and
 * WriteAllSettings chain the single getters and setters and move the result through an XML file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.masp1.Shared;

namespace RENDANOR.CmmIV.Shared.Commands
{
    /// <summary>
    /// Commands of the CMM IV on its TCP command port.
    /// </summary>
    /// <remarks>
    /// One ASCII line per request and per answer, ended by '\n'; numbers in invariant culture, bytes as hex text.
    /// Request: a four-letter command, followed by its values when it sets something (none when it reads).
    /// Answer:  "ok" followed by the values read (or set), or "err " followed by the device's error text.
    ///
    /// command  values (set and read)                      command  values (set and read)
    /// idn      -> hardware fwMajor fwMinor serial          rset     reset (answers before restarting)
    /// stat     -> key=value;... (raw statistics)           temp     -> degrees Celsius
    /// drop     -> voltage drop (V)                         cdef     restore default CAN settings
    /// cini     initialise CAN                              term     termination 0|1
    /// baud     nominal data (enum values)                  ffmt     TX frame format
    /// onof     on/off 0|1                                  mode     on/off mode
    /// cyid     extended 0|1, id                            cyin     cyclic interval (ms)
    /// tplo     extended 0|1, id (ISO-TP local)             tpre     extended 0|1, id (ISO-TP remote)
    /// mac      -> MAC (hex)                                ipcf     ip subnet gateway (hex) -> ... defaultIpActive 0|1
    /// port     command echo streaming                      cal      calibration bytes (hex)
    /// icur     samples source -> samples                   rcur     samples source -> samples, values...
    /// trig     software trigger                            fcur     -> values...
    /// mam      -> min mean max number                      mamr     -> min mean max number minRange maxRange
    /// mrng     minimum range                               rate     sample rate
    /// utxt     user text (the rest of the line after "utxt ", which may be empty)
    /// </remarks>
    public class CmmCommandsExtended
    {
        /// <summary>
        /// Used both as the connect wait and as the socket send and receive timeout, so a silent
        /// device makes a read fail after about 2 s with the socket's own IOException, not a
        /// MicrocontrollerException.
        /// </summary>
        private const int TimeoutMs = 2000;
        private TcpClient Client;
        /// <summary>
        /// Wraps Stream and buffers ahead, so all answers must be read through it; reading Stream
        /// directly would miss bytes already buffered here.
        /// </summary>
        private StreamReader Reader;
        private NetworkStream Stream;

        public void Connect(string remoteIp, int portCmd)
        {
            // Closing first means reconnecting always drops any earlier connection.
            Close();
            Client = new TcpClient { NoDelay = true, ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
            try
            {
                // Wait returns false when the 2 s run out. A refused connection arrives as an
                // AggregateException, which is why the message below prefers the InnerException.
                if (!Client.ConnectAsync(remoteIp, portCmd).Wait(TimeoutMs))
                {
                    throw new TimeoutException();
                }
            }
            catch (Exception exception)
            {
                // Client is left null so that later commands report "Not connected." instead of
                // using a half-open client.
                Client.Close();
                Client = null;
                throw new MicrocontrollerException(string.Format("Failed to connect to {0}:{1} ({2}).", remoteIp, portCmd, (exception.InnerException ?? exception).Message));
            }
            Stream = Client.GetStream();
            Reader = new StreamReader(Stream, Encoding.ASCII);
        }

        /// <summary>
        /// Only Client is reset; a null Client is what every command checks, so calling Close twice
        /// is harmless.
        /// </summary>
        public void Close()
        {
            if (Client != null)
            {
                Client.Close();
            }
            Client = null;
        }

        public SystemInformation Identify()
        {
            Identify(out int hardware, out int firmwareMajor, out int firmwareMinor, out string serial);
            return new SystemInformation(hardware, firmwareMajor, firmwareMinor, serial);
        }

        public void Identify(out int hardware, out int firmwareMajor, out int firmwareMinor, out string serial)
        {
            // The answer "ok 2 1 7 0042" gives hardware 2, firmware 1.7 and serial "0042". A
            // serial containing a space would yield five values and make Query throw.
            string[] values = Query("idn", 4);
            hardware = ToInt(values[0]);
            firmwareMajor = ToInt(values[1]);
            firmwareMinor = ToInt(values[2]);
            serial = values[3];
        }

        public string ReadStatistics(out CmmStatistics statistics)
        {
            // The whole key=value list must come as one token without spaces, because Query splits
            // on spaces and expects exactly one value.
            string raw = Query("stat", 1)[0];
            statistics = new CmmStatistics();
            foreach (string pair in raw.Split(';'))
            {
                string[] keyValue = pair.Split('=');
                // Pieces without exactly one '=' and unknown keys are skipped, and the raw text is
                // returned unchanged. For "OperatingSecondsCounter=3600;MaximumTemperature=45"
                // only those two fields are set, and the rest stay 0.
                if (keyValue.Length != 2)
                {
                    continue;
                }
                switch (keyValue[0])
                {
                    case "OperatingSecondsCounter": statistics.OperatingSecondsCounter = long.Parse(keyValue[1], CultureInfo.InvariantCulture); break;
                    case "MaximumTemperature": statistics.MaximumTemperature = ToInt(keyValue[1]); break;
                    case "Above70DegreesCounter": statistics.Above70DegreesCounter = long.Parse(keyValue[1], CultureInfo.InvariantCulture); break;
                    case "AboveRange0Counter": statistics.AboveRange0Counter = long.Parse(keyValue[1], CultureInfo.InvariantCulture); break;
                    case "InRange6Counter": statistics.InRange6Counter = long.Parse(keyValue[1], CultureInfo.InvariantCulture); break;
                }
            }
            return raw;
        }

        public void ReadAllSettings(out CmmSettings settings)
        {
            // Sends fifteen requests in a row; the first one that fails ends the method with its
            // exception.
            settings = new CmmSettings();
            GetOnOff(out settings.OnOff);
            GetOnOffMode(out settings.Mode);
            GetCanTermination(out settings.Termination);
            GetCanBaudrates(out settings.Nominal, out settings.Data);
            GetTxFrameFormat(out settings.FrameFormat);
            GetCanCyclicId(out settings.ExtendedCyclic, out settings.IdCyclic);
            GetCanCyclicInterval(out settings.Interval);
            GetCanIsoTpLocalId(out settings.ExtendedLocal, out settings.IdLocal);
            GetCanIsoTpRemoteId(out settings.ExtendedRemote, out settings.IdRemote);
            GetMacAddress(out settings.Mac);
            GetIpSettings(out settings.Ip, out settings.Subnet, out settings.Gateway, out settings.DefaultIpActive);
            GetTcpPorts(out settings.PortCommand, out settings.PortEcho, out settings.PortStreaming);
            GetMinimumRange(out settings.MinimumRange);
            GetSampleRate(out settings.SampleRate);
            GetUserText(out settings.UserText);
        }

        public void ReadAllSettings(string file)
        {
            ReadAllSettings(out CmmSettings settings);
            // Writes the collected settings to the given file as XML, in the same shape that
            // WriteAllSettings reads back.
            XmlSerializer<CmmSettings>.SerializeToFile(settings, file);
        }

        public void WriteAllSettings(string file)
        {
            // Settings are sent in this order, each in its own request, so a failure part way
            // leaves the earlier values already applied on the device.
            CmmSettings settings = XmlSerializer<CmmSettings>.DeserializeFromFile(file);
            SetOnOff(settings.OnOff);
            SetOnOffMode(settings.Mode);
            SetCanTermination(settings.Termination);
            SetCanBaudrates(settings.Nominal, settings.Data);
            SetTxFrameFormat(settings.FrameFormat);
            SetCanCyclicId(settings.ExtendedCyclic, settings.IdCyclic);
            SetCanCyclicInterval(settings.Interval);
            SetCanIsoTpLocalId(settings.ExtendedLocal, settings.IdLocal);
            SetCanIsoTpRemoteId(settings.ExtendedRemote, settings.IdRemote);
            SetIpSettings(settings.Ip, settings.Subnet, settings.Gateway);
            SetTcpPorts(settings.PortCommand, settings.PortEcho, settings.PortStreaming);
            SetMinimumRange(settings.MinimumRange);
            SetSampleRate(settings.SampleRate);
            SetUserText(settings.UserText);
        }

        /// <summary>
        /// The device answers before restarting, so a new Connect is needed once it has restarted.
        /// </summary>
        public void Reset() { Query("rset", 0); }
        public void GetTemperature(out int temperature) { temperature = ToInt(Query("temp", 1)[0]); }
        public void GetDropVoltage(out double voltageDrop) { voltageDrop = ToDouble(Query("drop", 1)[0]); }
        public void RestoreDefaultCanSettings() { Query("cdef", 0); }
        public void InitCan() { Query("cini", 0); }
        /// <summary>
        /// Only an exact "1" gives true; every other value gives false.
        /// </summary>
        public void GetCanTermination(out bool termination) { termination = Query("term", 1)[0] == "1"; }
        /// <summary>
        /// Setters expect the same number of values back as they send, because the device answers
        /// with the values it has set.
        /// </summary>
        public void SetCanTermination(bool termination) { Query("term " + ToBit(termination), 1); }

        public void GetCanBaudrates(out NominalBaudrate nominal, out DataBaudrate data)
        {
            string[] values = Query("baud", 2);
            nominal = (NominalBaudrate)ToInt(values[0]);
            data = (DataBaudrate)ToInt(values[1]);
        }

        /// <summary>
        /// Enumerations are sent as their ints; for example, kBit500 and MBit2 give "baud 2 1".
        /// </summary>
        public void SetCanBaudrates(NominalBaudrate nominal, DataBaudrate data) { Query(string.Format("baud {0} {1}", (int)nominal, (int)data), 2); }
        public void GetTxFrameFormat(out TxFrameFormat format) { format = (TxFrameFormat)ToInt(Query("ffmt", 1)[0]); }
        public void SetTxFrameFormat(TxFrameFormat format) { Query("ffmt " + (int)format, 1); }
        public void GetOnOff(out bool onOff) { onOff = Query("onof", 1)[0] == "1"; }
        public void SetOnOff(bool onOff) { Query("onof " + ToBit(onOff), 1); }
        public void GetOnOffMode(out OnOffMode mode) { mode = (OnOffMode)ToInt(Query("mode", 1)[0]); }
        public void SetOnOffMode(OnOffMode mode) { Query("mode " + (int)mode, 1); }
        /// <summary>
        /// The cyclic, ISO-TP local and ISO-TP remote ids share GetId and SetId, each sent as an
        /// extended bit followed by the id.
        /// </summary>
        public void GetCanCyclicId(out bool extended, out int id) { GetId("cyid", out extended, out id); }
        public void SetCanCyclicId(bool extended, int id) { SetId("cyid", extended, id); }
        public void GetCanCyclicInterval(out int milliseconds) { milliseconds = ToInt(Query("cyin", 1)[0]); }
        public void SetCanCyclicInterval(int milliseconds) { Query("cyin " + milliseconds, 1); }
        public void GetCanIsoTpLocalId(out bool extended, out int id) { GetId("tplo", out extended, out id); }
        public void SetCanIsoTpLocalId(bool extended, int id) { SetId("tplo", extended, id); }
        public void GetCanIsoTpRemoteId(out bool extended, out int id) { GetId("tpre", out extended, out id); }
        public void SetCanIsoTpRemoteId(bool extended, int id) { SetId("tpre", extended, id); }
        /// <summary>
        /// Each pair of hex digits in the answer becomes one byte.
        /// </summary>
        public void GetMacAddress(out byte[] mac) { mac = FromHex(Query("mac", 1)[0]); }

        public void GetIpSettings(out byte[] ip, out byte[] subnet, out byte[] gateway, out bool defaultIpActive)
        {
            string[] values = Query("ipcf", 4);
            ip = FromHex(values[0]);
            subnet = FromHex(values[1]);
            gateway = FromHex(values[2]);
            // Only an exact "1" marks the default IP as active.
            defaultIpActive = values[3] == "1";
        }

        public void SetIpSettings(byte[] ip, byte[] subnet, byte[] gateway)
        {
            // Three values are sent, but four are expected back: the device adds the default-IP
            // flag to its answer.
            Query(string.Format("ipcf {0} {1} {2}", ToHex(ip), ToHex(subnet), ToHex(gateway)), 4);
        }

        public void GetTcpPorts(out int portCommand, out int portEcho, out int portStreaming)
        {
            string[] values = Query("port", 3);
            portCommand = ToInt(values[0]);
            portEcho = ToInt(values[1]);
            portStreaming = ToInt(values[2]);
        }

        public void SetTcpPorts(int portCommand, int portEcho, int portStreaming) { Query(string.Format("port {0} {1} {2}", portCommand, portEcho, portStreaming), 3); }
        public void ReadCalibration(out byte[] data) { data = FromHex(Query("cal", 1)[0]); }
        /// <summary>
        /// An empty array is sent as "-", so the request still carries one value.
        /// </summary>
        public void WriteCalibration(byte[] data) { Query("cal " + ToHex(data), 1); }

        public int InitCurrent(int samples, TriggerSource triggerSource)
        {
            return ToInt(Query(string.Format("icur {0} {1}", samples, (int)triggerSource), 1)[0]);
        }

        public int ReadCurrent(int samples, TriggerSource triggerSource, out double[] values)
        {
            // The count is not fixed, so any number of values is accepted. The first value is the
            // sample count, and the rest are the samples: "ok 3 0.1 0.2 0.3" returns 3 with values
            // [0.1, 0.2, 0.3].
            string[] answer = Query(string.Format("rcur {0} {1}", samples, (int)triggerSource), -1);
            values = answer.Skip(1).Select(ToDouble).ToArray();
            return ToInt(answer[0]);
        }

        public void TriggerCurrent() { Query("trig", 0); }
        /// <summary>
        /// Here every value of the answer is a sample; there is no leading count.
        /// </summary>
        public void FetchCurrent(out double[] values) { values = Query("fcur", -1).Select(ToDouble).ToArray(); }

        public void ReadMinimumAverageMaximum(out double minimum, out double mean, out double maximum, out long number)
        {
            string[] values = Query("mam", 4);
            minimum = ToDouble(values[0]);
            mean = ToDouble(values[1]);
            maximum = ToDouble(values[2]);
            // The sample number is parsed as a long, not an int.
            number = long.Parse(values[3], CultureInfo.InvariantCulture);
        }

        public void ReadMinimumAverageMaximumAndRange(out double minimum, out double mean, out double maximum, out long number, out int minimumRange, out int maximumRange)
        {
            string[] values = Query("mamr", 6);
            minimum = ToDouble(values[0]);
            mean = ToDouble(values[1]);
            maximum = ToDouble(values[2]);
            number = long.Parse(values[3], CultureInfo.InvariantCulture);
            minimumRange = ToInt(values[4]);
            maximumRange = ToInt(values[5]);
        }

        public void GetMinimumRange(out int range) { range = ToInt(Query("mrng", 1)[0]); }
        public void SetMinimumRange(int range) { Query("mrng " + range, 1); }
        public void GetSampleRate(out SampleRate rate) { rate = (SampleRate)ToInt(Query("rate", 1)[0]); }
        public void SetSampleRate(SampleRate rate) { Query("rate " + (int)rate, 1); }

        public void GetUserText(out string userText)
        {
            // Uses Transfer instead of Query because the text may contain spaces that Query would
            // split. Substring(3) drops "ok ", so "ok hello world" gives "hello world", while a
            // bare "ok" gives an empty string.
            string answer = Transfer("utxt");
            userText = answer.Length > 3 ? answer.Substring(3) : string.Empty;
        }

        public void SetUserText(string userText)
        {
            // A CR or LF would end the request line early, and the device would treat the rest as
            // another command, so such text is rejected before anything is sent.
            if (userText.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("User text must be one line.");
            }
            Transfer("utxt " + userText);
        }

        private void GetId(string command, out bool extended, out int id)
        {
            string[] values = Query(command, 2);
            extended = values[0] == "1";
            id = ToInt(values[1]);
        }

        private void SetId(string command, bool extended, int id)
        {
            Query(string.Format("{0} {1} {2}", command, ToBit(extended), id), 2);
        }

        /// <summary>Sends a request and returns the values of the answer; expected &lt; 0 accepts any number of values.</summary>
        private string[] Query(string request, int expected)
        {
            // Skip(1) drops the leading "ok". RemoveEmptyEntries keeps doubled spaces from
            // creating empty values, so "ok 1  500" gives ["1", "500"].
            string[] values = Transfer(request).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            // A negative expected count accepts any number of values; otherwise the count must
            // match exactly.
            if (expected >= 0 && values.Length != expected)
            {
                throw new MicrocontrollerException(string.Format("Unexpected answer to '{0}' ({1} values, expected {2}).", request, values.Length, expected));
            }
            return values;
        }

        private string Transfer(string request)
        {
            if (Client == null)
            {
                throw new MicrocontrollerException("Not connected.");
            }
            // Encoding.ASCII turns characters outside ASCII into '?', which affects user text as
            // well.
            byte[] tx = Encoding.ASCII.GetBytes(request + "\n");
            Stream.Write(tx, 0, tx.Length);
            // Blocks until a full line arrives, the receive timeout runs out, or the device closes
            // the connection, which returns null.
            string answer = Reader.ReadLine();
            if (answer == null)
            {
                throw new MicrocontrollerException("Connection closed by the device.");
            }
            if (answer.StartsWith("err"))
            {
                // The message carries only the command word, never the values sent, followed by
                // the device's text after "err".
                throw new MicrocontrollerException(string.Format("Device error on '{0}': {1}", request.Split(' ')[0], answer.Substring(3).Trim()));
            }
            // Only an exact "ok" or "ok " followed by values passes; an answer such as "okay" is
            // rejected.
            if (answer != "ok" && !answer.StartsWith("ok "))
            {
                throw new MicrocontrollerException(string.Format("Invalid answer to '{0}'.", request.Split(' ')[0]));
            }
            return answer;
        }

        private static string ToBit(bool value) { return value ? "1" : "0"; }
        private static int ToInt(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }
        private static double ToDouble(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Digits are upper-case, two per byte, so {0x0A, 0xFF} becomes "0AFF"; an empty array
        /// becomes "-" so that it still fills one value.
        /// </summary>
        private static string ToHex(byte[] data) { return data.Length == 0 ? "-" : string.Concat(data.Select(b => b.ToString("X2"))); }

        private static byte[] FromHex(string text)
        {
            if (text == "-")
            {
                return new byte[0];
            }
            // Integer division ignores a trailing odd digit, so "ABC" gives {0xAB}; characters
            // that are not hex digits make Convert.ToByte throw.
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
