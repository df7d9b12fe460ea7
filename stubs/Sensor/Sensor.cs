// Stands in for a Calrira pulse power sensor (a device) speaking SCPI over TCP: it keeps the
// settings it is sent and computes its readings and its waveform from a small pulse model.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SensorStandIn
{
    /// <summary>
    /// One simulated sensor listening on 127.0.0.1; its settings and error queue are shared by all
    /// its connections. The pulse repeats every period: a linear rise lasting a twentieth of the
    /// width, a top drooping 5 % until the width has passed, then a fall as long as the rise.
    /// Times are in seconds relative to the trigger point, as on the waveform's time axis.
    /// </summary>
    public class Sensor : IDisposable
    {
        public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["port"] = "5025",
            ["model"] = "7100",
            ["serial"] = "1001",
            ["firmware"] = "1.0.0",
            ["hardware"] = "A",
            ["cal-date"] = "20260601",
            ["mfg-date"] = "20250601",
            ["freq-low"] = "1.8",
            ["freq-high"] = "1000",
            ["carrier"] = "13.56",
            ["level"] = "250",
            ["period"] = "0.001",
            ["width"] = "0.0001",
            ["reflected"] = "0.01"
        };

        private const double Droop = 0.05;
        private const double MinSampleInterval = 10e-9;
        private const int Steps = 20000;

        private class Setting
        {
            public string Pattern;
            public double Value;
            public double Min;
            public double Max;
            public bool Integer;
            public string[] Words;
        }

        private readonly Dictionary<string, string> _options = new Dictionary<string, string>(Defaults);
        private readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>();
        private readonly List<(string Pattern, Func<string> Query, Action<string> Write)> _commands;
        private readonly Queue<string> _errors = new Queue<string>();
        private readonly List<Socket> _clients = new List<Socket>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _lock = new object();
        private readonly double _level, _period, _width, _carrier;
        private TcpListener _listener;
        private string _echo = "";
        private int _acquisitions;
        private bool _measured;
        private long _readyAt;

        public Sensor(IDictionary<string, string> options = null)
        {
            foreach (var option in options ?? new Dictionary<string, string>())
                _options[option.Key] = option.Value;
            _level = Option("level");
            _period = Option("period");
            _width = Option("width");
            _carrier = Option("carrier");
            if (!(_level > 0 && _width > 0 && _width * 1.05 < _period))
                throw new ArgumentException("Needs level > 0 and 0 < width * 1.05 < period.");

            Add("CALCulate:AVERage:STATe", 0, 0, 1, true);
            Add("CALCulate:AVERage:COUNt", 16, 1, 65535, true);
            Add("SENSe:FREQuency:AUTO", 0, 0, 1, true);
            Add("SENSe:FREQuency", _carrier, Option("freq-low"), Option("freq-high"));
            Add("SENSe:REFLected:ENABle", 0, 0, 1, true);
            Add("SENSe:PERiod:AUTO", 1, 0, 1, true);
            Add("SENSe:PERiod", _period, 1e-6, 10);
            Add("TRIGger:SOURce", 0, 0, 1, true).Words = new[] { "INTernal", "EXTernal" };
            Add("TRIGger:SLOPe", 0, 0, 1, true).Words = new[] { "POSitive", "NEGative" };
            Add("TRIGger:LEVel", 100, 0, 1e6);
            Add("TRIGger:LEVel:AUTO", 0, 0, 1, true);
            Add("TRIGger:DELay", 0, -1, 1);
            foreach (string edge in new[] { "BEGin", "END" })
            {
                Add($"CALCulate:GATE:{edge}:LEVel:LOW", 10, 0, 100);
                Add($"CALCulate:GATE:{edge}:LEVel:HIGH", 90, 0, 100);
                Add($"CALCulate:GATE:{edge}:DELay", edge == "END" ? -2e-6 : 2e-6, -1, 1);
            }
            for (int n = 1; n <= 4; n++)
            {
                Add($"CALCulate:STATe{n}:ENABle", 0, 0, 1, true);
                Add($"CALCulate:STATe{n}:BEGin:DELay", 0, -1, 1);
                Add($"CALCulate:STATe{n}:END:DELay", _width, -1, 1);
            }
            Add("SENSe:SWEep:DELay", -5e-5, -1, 1);
            Add("SENSe:SWEep:TIME", 2e-4, 1e-7, 10);
            Add("SENSe:SWEep:TIME:AUTO", 0, 0, 1, true);
            Add("SENSe:SWEep:TIME:AUTO:PERiods", 4, 1, 100, true);
            Add("TRACe:TIME:POINts:MAXimum", 1000, 2, 4096, true);
            Add("SYSTem:COMMunicate:BRIDge:BYPass", 0, 0, 1, true);

            _commands = new List<(string, Func<string>, Action<string>)>
            {
                ("SYSTem:ERRor:COUNt", () => Text(_errors.Count), null),
                ("SYSTem:ERRor", () => _errors.Count > 0 ? _errors.Dequeue() : "0,\"No error;0\"", null),
                ("DIAGnostic:ECHO", () => _echo, argument => _echo = argument),
                ("SYSTem:IDENtify:MODel", () => _options["model"], null),
                ("SYSTem:IDENtify:SN", () => _options["serial"], null),
                ("SYSTem:IDENtify:FWR", () => _options["firmware"], null),
                ("SYSTem:IDENtify:HWR", () => _options["hardware"], null),
                ("SYSTem:IDENtify:CALD", () => _options["cal-date"], null),
                ("SYSTem:IDENtify:MFGD", () => _options["mfg-date"], null),
                ("SENSe:FREQuency:RANGe:LOWer", () => Text(Option("freq-low")), null),
                ("SENSe:FREQuency:RANGe:UPPer", () => Text(Option("freq-high")), null),
                ("INITiate", null, argument => Initiate()),
                ("CALCulate:AVERage:CLEar", null, argument => _acquisitions = 0),
                // The program's Configure button: the settings apply afresh, so averaging restarts.
                ("CONFigure", null, argument => _acquisitions = 0),
                ("STATus:QUEStionable:CONDition", () => Text(Questionable()), null),
                ("FETCh:FORWard:AVERage", () => Text(Forward()), null),
                ("FETCh:REFLected:AVERage", () => Text(V("SENS:REFL:ENAB") * Option("reflected") * Forward()), null),
                ("FETCh:GATE:MEAN", () => Text(Gate().Mean), null),
                ("FETCh:GATE:MINimum", () => Text(Gate().Min), null),
                ("FETCh:GATE:MAXimum", () => Text(Gate().Max), null),
                ("FETCh:GATE:COUNt", () => Text(Gate().Count), null),
                ("FETCh:PERiod", () => Text(_period * 1e6), null),
                ("FETCh:WIDTh", () => Text(MeasuredWidth() * 1e6), null),
                ("FETCh:DCYCle", () => Text(MeasuredWidth() / _period * 100), null),
                ("FETCh:PRF", () => Text(1 / _period), null),
                ("FETCh:FREQuency", () => Text(V("SENS:FREQ:AUTO") == 1 ? _carrier : V("SENS:FREQ")), null),
                ("FETCh:TEMPerature", () => Text(25 + 0.01 * Forward()), null)
            };
            for (int n = 1; n <= 4; n++)
            {
                int gate = n;
                _commands.Add(($"FETCh:STATe{n}", () => Text(TriggeredGate(gate).Mean), null));
                _commands.Add(($"FETCh:STATe{n}:MINimum", () => Text(TriggeredGate(gate).Min), null));
                _commands.Add(($"FETCh:STATe{n}:MAXimum", () => Text(TriggeredGate(gate).Max), null));
            }
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 picks a free port. Returns the bound port.
        /// </summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
                _clients.ForEach(client => client.Dispose());
        }

        public void Dispose() => Stop();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket client = _listener.AcceptSocket();
                    client.NoDelay = true;
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                // Stop ends the listener.
            }
        }

        /// <summary>
        /// Commands end in '\n' and may arrive split or several to a segment; each reply goes out
        /// whole in one Send.
        /// </summary>
        private void Serve(Socket client)
        {
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            try
            {
                int count;
                while ((count = client.Receive(buffer)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    int end;
                    while ((end = pending.ToString().IndexOf('\n')) >= 0)
                    {
                        string line = pending.ToString(0, end).Trim();
                        pending.Remove(0, end + 1);
                        byte[] reply = line.Length > 0 ? Handle(line) : null;
                        if (reply != null)
                            client.Send(reply);
                    }
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
            }
            finally
            {
                client.Dispose();
                lock (_clients)
                    _clients.Remove(client);
            }
        }

        /// <summary>
        /// A query waits until a measurement started by INIT is done.
        /// </summary>
        private byte[] Handle(string line)
        {
            if (line.Split(' ')[0].EndsWith("?"))
            {
                long wait;
                lock (_lock)
                    wait = _readyAt - _clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
            lock (_lock)
                return Execute(line);
        }

        private byte[] Execute(string line)
        {
            int space = line.IndexOf(' ');
            string header = (space < 0 ? line : line.Substring(0, space)).TrimStart(':').ToUpperInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            bool query = header.EndsWith("?");
            header = header.TrimEnd('?');

            if (header == "*CLS")
            {
                _errors.Clear();
                _measured = false;
                return null;
            }
            if (header == "*OPC" || header == "*STB")
                return query ? Reply(header == "*OPC" ? "1" : Text(StatusByte())) : null;
            foreach (var setting in _settings.Values.Where(s => Matches(header, s.Pattern)))
            {
                if (query)
                    return Reply(setting.Words != null ? Short(setting.Words[(int)setting.Value])
                        : setting.Integer ? Text((int)setting.Value) : Text(setting.Value));
                Store(setting, argument);
                return null;
            }
            if (query && Matches(header, "TRACe:TIME"))
                return Waveform();
            foreach (var command in _commands.Where(c => Matches(header, c.Pattern) && (query ? c.Query != null : c.Write != null)))
            {
                if (query)
                    return Reply(command.Query());
                command.Write(argument);
                return null;
            }
            AddError(-113, "Undefined header");
            return null;
        }

        /// <summary>
        /// Each keyword matches its short form (the capitals) or its long form, in any case; a
        /// numeric suffix must match, and a missing one stands for 1.
        /// </summary>
        private static bool Matches(string header, string pattern)
        {
            string[] words = header.Split(':'), nodes = pattern.Split(':');
            if (words.Length != nodes.Length)
                return false;
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i].TrimEnd("0123456789".ToCharArray()), node = nodes[i].TrimEnd("0123456789".ToCharArray());
                string wordSuffix = words[i].Substring(word.Length), nodeSuffix = nodes[i].Substring(node.Length);
                if (word != node.ToUpperInvariant() && word != Short(node))
                    return false;
                if (wordSuffix != nodeSuffix && !(wordSuffix == "" && nodeSuffix == "1"))
                    return false;
            }
            return true;
        }

        private static string Short(string pattern) => string.Concat(pattern.Where(c => !char.IsLower(c)));

        private Setting Add(string pattern, double value, double min, double max, bool integer = false)
        {
            var setting = new Setting { Pattern = pattern, Value = value, Min = min, Max = max, Integer = integer };
            _settings[Short(pattern)] = setting;
            return setting;
        }

        /// <summary>
        /// A value that does not parse or lies out of range is not stored and queues an error.
        /// </summary>
        private void Store(Setting setting, string argument)
        {
            double value;
            if (setting.Words != null)
                value = Array.FindIndex(setting.Words, word => Matches(argument.ToUpperInvariant(), word));
            else if (!double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                AddError(-104, "Data type error");
                return;
            }
            if (setting.Integer)
                value = Math.Round(value);
            if (!(value >= setting.Min && value <= setting.Max))
            {
                AddError(-222, "Data out of range");
                return;
            }
            setting.Value = value;
            // New settings restart the running average.
            _acquisitions = 0;
        }

        private void AddError(int code, string message) => _errors.Enqueue($"{code},\"{message};{_clock.ElapsedMilliseconds}\"");

        private double V(string key) => _settings[key].Value;

        private double Option(string name) => double.Parse(_options[name], NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string Text(double value) => value.ToString("G9", CultureInfo.InvariantCulture);

        private static byte[] Reply(string text) => Encoding.ASCII.GetBytes(text + "\n");

        /// <summary>
        /// One acquisition: it lasts the sweep (or one period at least), at most 10 s.
        /// </summary>
        private void Initiate()
        {
            double seconds = Math.Max(_period, Math.Abs(V("SENS:SWE:DEL")) + SweepTime() + Math.Abs(V("TRIG:DEL")));
            _readyAt = _clock.ElapsedMilliseconds + (long)Math.Clamp(seconds * 1000, 1, 10000);
            _acquisitions++;
            _measured = true;
        }

        private int StatusByte() => (_errors.Count > 0 ? 0x04 : 0) | (_measured ? 0x03 : 0) | (_measured && Questionable() != 0 ? 0x08 : 0);

        /// <summary>
        /// 8: the set frequency is over 10 % off the carrier, so the power correction is unverified;
        /// 512: no trigger (external source, which nothing drives here, or a level the pulse never
        /// crosses); 1024: fewer acquisitions than the average count since the last change.
        /// </summary>
        private int Questionable()
        {
            int bits = 0;
            if (V("SENS:FREQ:AUTO") == 0 && Math.Abs(V("SENS:FREQ") - _carrier) > 0.1 * _carrier)
                bits |= 8;
            if (double.IsNaN(TriggerPhase()))
                bits |= 512;
            if (V("CALC:AVER:STAT") == 1 && _acquisitions < V("CALC:AVER:COUN"))
                bits |= 1024;
            return bits;
        }

        /// <summary>
        /// Power (W) of the model at a time from the start of a pulse.
        /// </summary>
        private double Power(double time)
        {
            double rise = _width / 20, top = _level * (1 - Droop), phase = (time % _period + _period) % _period;
            if (phase < rise)
                return _level * phase / rise;
            if (phase < _width)
                return _level - (_level - top) * (phase - rise) / (_width - rise);
            if (phase < _width + rise)
                return top * (1 - (phase - _width) / rise);
            return 0;
        }

        /// <summary>
        /// First time within a period at which the power crosses the level, rising or falling; NaN
        /// if it never does.
        /// </summary>
        private double Crossing(double level, bool rising)
        {
            for (int i = 1; i <= Steps; i++)
            {
                double before = Power(_period * (i - 1) / Steps), after = Power(_period * i / Steps);
                if (rising ? before < level && after >= level : before >= level && after < level)
                    return _period * i / Steps;
            }
            return double.NaN;
        }

        private (double Mean, double Min, double Max) Stats(double from, double to)
        {
            if (!(to > from))
                return (0, 0, 0);
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i <= 10000; i++)
            {
                double power = Power(from + (to - from) * i / 10000);
                sum += power;
                min = Math.Min(min, power);
                max = Math.Max(max, power);
            }
            return (sum / 10001, min, max);
        }

        private double TriggerPhase()
        {
            if (V("TRIG:SOUR") == 1)
                return double.NaN;
            return Crossing(V("TRIG:LEV:AUTO") == 1 ? _level / 2 : V("TRIG:LEV"), V("TRIG:SLOP") == 0);
        }

        /// <summary>
        /// Pulse time at the waveform's time 0: the trigger point plus the trigger delay. Without
        /// a trigger the sweep runs free from the pulse start.
        /// </summary>
        private double Origin()
        {
            double trigger = TriggerPhase();
            return (double.IsNaN(trigger) ? 0 : trigger) + V("TRIG:DEL");
        }

        private double SweepTime()
        {
            if (V("SENS:SWE:TIME:AUTO") == 0)
                return V("SENS:SWE:TIME");
            return V("SENS:SWE:TIME:AUTO:PER") * (V("SENS:PER:AUTO") == 1 ? _period : V("SENS:PER"));
        }

        private double Forward() => Stats(0, _period).Mean;

        private double MeasuredWidth() => Crossing(_level / 2, false) - Crossing(_level / 2, true);

        /// <summary>
        /// The pulse gate opens where the rise crosses the begin high level (% of the peak) plus
        /// the begin delay and closes where the fall crosses the end high level plus the end delay;
        /// Count is the number of pulses whose gate lies wholly within the sweep.
        /// </summary>
        private (double Mean, double Min, double Max, int Count) Gate()
        {
            double begin = Crossing(_level * V("CALC:GATE:BEG:LEV:HIGH") / 100, true) + V("CALC:GATE:BEG:DEL");
            double end = Crossing(_level * V("CALC:GATE:END:LEV:HIGH") / 100, false) + V("CALC:GATE:END:DEL");
            if (!(end > begin))
                return (0, 0, 0, 0);
            double first = V("SENS:SWE:DEL") + Origin(), last = first + SweepTime();
            int count = (int)Math.Max(0, Math.Floor((last - end) / _period) - Math.Ceiling((first - begin) / _period) + 1);
            var stats = count > 0 ? Stats(begin, end) : (0, 0, 0);
            return (stats.Mean, stats.Min, stats.Max, count);
        }

        /// <summary>
        /// A triggered gate spans its begin to its end delay on the waveform's time axis.
        /// </summary>
        private (double Mean, double Min, double Max) TriggeredGate(int n)
        {
            if (V($"CALC:STAT{n}:ENAB") == 0)
                return (0, 0, 0);
            return Stats(Origin() + V($"CALC:STAT{n}:BEG:DEL"), Origin() + V($"CALC:STAT{n}:END:DEL"));
        }

        /// <summary>
        /// Definite-length block; big-endian payload: uint32 timestamp (ms), float first and last
        /// sample time, float sample interval, uint32 point count, then the samples (W).
        /// </summary>
        private byte[] Waveform()
        {
            double first = V("SENS:SWE:DEL"), span = SweepTime(), origin = Origin();
            int points = (int)Math.Max(2, Math.Min(V("TRAC:TIME:POIN:MAX"), Math.Floor(span / MinSampleInterval) + 1));
            double interval = span / (points - 1);
            var payload = new byte[20 + 4 * points];
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(0), (uint)Math.Max(_readyAt, 0));
            BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(4), (float)first);
            BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(8), (float)(first + span));
            BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(12), (float)interval);
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(16), (uint)points);
            for (int i = 0; i < points; i++)
                BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(20 + 4 * i), (float)Power(origin + first + i * interval));
            string length = payload.Length.ToString(CultureInfo.InvariantCulture);
            return Encoding.ASCII.GetBytes($"#{length.Length}{length}").Concat(payload).Append((byte)'\n').ToArray();
        }
    }
}
