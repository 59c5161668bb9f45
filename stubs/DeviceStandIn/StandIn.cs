// STAND-IN, not the real thing: a stand-in for the handheld spectrum analyzer and the remote serial
// server (telnet) it sits behind, so that the program and its tests run without hardware.
// It listens on 127.0.0.1 only, asks for the login that ComServer gives for COMServerType.Olimex,
// and answers the device commands TelnoZa sends, in the form TelnoZa parses. Sweeps are computed
// from the state last set: start/stop, points, RBW step, attenuation and gain, over a noise floor
// with one carrier. The level offset is kept and reported; TelnoZa adds it to the levels itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class StandIn : IDisposable
    {
        public string Family = "V2";            // V2, Sub3 or V1: decides the version, range and sweep commands
        public long FminKhz, FmaxKhz;           // 0 = the family's range
        public long CarrierKhz = 2450000;
        public int CarrierLevel = -30;          // dBm at the input
        public string Product = "SC2-8", Serial = "000123";
        public string User = "admin", Password = "admin";

        public int Port { get; private set; }

        // Device state, shared by all connections like one device behind one server.
        internal int Rbw = 1000, Att, Gain, Offset, Lna, IdMode, DetMode;
        internal TimeSpan ClockOffset = TimeSpan.Zero;
        readonly List<string> _commands = new List<string>();
        readonly List<Session> _sessions = new List<Session>();
        TcpListener _listener;
        readonly Random _random = new Random(1);

        /// <summary>Command lines received so far, in order.</summary>
        public string[] Commands { get { lock (_commands) return _commands.ToArray(); } }

        public void Start(int port = 0)
        {
            if (FminKhz == 0)
                FminKhz = Family == "Sub3" ? 300000 : Family == "V1" ? 5924000 : 2000000;
            if (FmaxKhz == 0)
                FmaxKhz = Family == "Sub3" ? 3000000 : Family == "V1" ? 12000000 : 8000000;
            Rbw = Family == "Sub3" ? 300 : 1000;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            try { _listener.Stop(); } catch { }
            lock (_sessions)
                foreach (Session s in _sessions.ToArray())
                    s.Close();
        }

        public void Dispose() { Stop(); }

        void accept()
        {
            try
            {
                while (true)
                {
                    Session s = new Session(this, _listener.AcceptTcpClient());
                    lock (_sessions) _sessions.Add(s);
                    new Thread(s.Run) { IsBackground = true }.Start();
                }
            }
            catch { }
        }

        internal void record(string command) { lock (_commands) _commands.Add(command); }
        internal void forget(Session s) { lock (_sessions) _sessions.Remove(s); }

        internal DateTime Now { get { return DateTime.Now + ClockOffset; } }

        /// <summary>Step in kHz that TelnoZa uses for a continuous sweep at the current RBW.</summary>
        internal int step()
        {
            if (Family == "Sub3")
                return Rbw == 10 ? 2 : Rbw == 30 ? 7 : Rbw == 100 ? 25 : 75;
            return Rbw == 10 ? 2 : Rbw == 30 ? 10 : Rbw == 100 ? 25 : Rbw == 300 ? 75 : 250;
        }

        /// <summary>Level the detector reads at one frequency: noise plus the carrier seen through the RBW.</summary>
        internal int level(long khz, int stepKhz)
        {
            double width = Math.Max(Rbw, stepKhz);
            double d = (khz - CarrierKhz) / width;
            double noise, carrier = CarrierLevel - 12 * d * d;
            lock (_random) noise = -95 + _random.NextDouble() * 2;
            double p = 10 * Math.Log10(Math.Pow(10, noise / 10) + Math.Pow(10, carrier / 10));
            return (int)Math.Round(p - Att + Gain);
        }

        public static int Main(string[] args)
        {
            StandIn dev = new StandIn();
            int port = 2323;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--family": dev.Family = v; break;
                    case "--fmin": dev.FminKhz = (long)(double.Parse(v, CultureInfo.InvariantCulture) * 1000); break;
                    case "--fmax": dev.FmaxKhz = (long)(double.Parse(v, CultureInfo.InvariantCulture) * 1000); break;
                    case "--carrier": dev.CarrierKhz = (long)(double.Parse(v, CultureInfo.InvariantCulture) * 1000); break;
                    case "--level": dev.CarrierLevel = int.Parse(v); break;
                    case "--product": dev.Product = v; break;
                    case "--serial": dev.Serial = v; break;
                    case "--user": dev.User = v; break;
                    case "--password": dev.Password = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            dev.Start(port);
            Console.WriteLine("Stand-in " + dev.Family + " device listening on 127.0.0.1:" + dev.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>One client of the serial server: the login, then the device's command line.</summary>
    class Session
    {
        readonly StandIn _dev;
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        int _sweep;                       // raised to end the sweep that is streaming
        DateTime _lastCommand = DateTime.MinValue;

        public Session(StandIn dev, TcpClient client)
        {
            _dev = dev;
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public void Close()
        {
            Interlocked.Increment(ref _sweep);
            try { _client.Close(); } catch { }
            _dev.forget(this);
        }

        void write(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            lock (_stream) _stream.Write(b, 0, b.Length);
        }

        string readLine()
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = _stream.ReadByte()) >= 0)
            {
                if (c == '\n' && line.Length == 0)
                    continue;
                if (c == '\r' || c == '\n')
                    return line.ToString();
                line.Append((char)c);
            }
            return null;
        }

        public void Run()
        {
            try
            {
                write("login: ");
                string user = readLine();
                write("password: ");
                string password = readLine();
                if (user != _dev.User || password != _dev.Password)
                {
                    write("Login incorrect\r\n");
                    return;
                }
                write("Login OK\r\n");
                string line;
                while ((line = readLine()) != null)
                    command(line.Trim());
            }
            catch { }
            finally { Close(); }
        }

        void command(string line)
        {
            if (line.Length == 0)
            {
                // The blank half of a doubled terminator is no command; a lone CR after a pause asks for the prompt.
                if ((DateTime.Now - _lastCommand).TotalMilliseconds > 200)
                    write("\r\n->");
                return;
            }
            _lastCommand = DateTime.Now;
            // lcdoff can come without a terminator, glued to the next command.
            if (line.StartsWith("lcdoff") && line.Length > 8 && char.IsDigit(line[7]))
            {
                command(line.Substring(0, 8));
                command(line.Substring(8).Trim());
                return;
            }
            _dev.record(line);
            string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string reply = "";
            switch (t[0].ToLowerInvariant())
            {
                case "stop":
                    Interlocked.Increment(ref _sweep);
                    reply = "\r\n";
                    break;
                case "ver":
                    reply = "Spectrum Compact hardware 1.11, firmware " + (_dev.Family == "V2" ? "5.02" : "4.05") + " 2020-01-15 SC\r\n";
                    break;
                case "freq":
                    reply = "Fmin " + _dev.FminKhz + " kHz\r\nFmax " + _dev.FmaxKhz + " kHz\r\n";
                    break;
                case "set":
                    reply = "SerialNumber : " + _dev.Product + "_" + _dev.Serial + "\r\nOverLoadLevel : -25.0\r\n";
                    break;
                case "time":
                    if (t.Length >= 4)
                        _dev.ClockOffset += new DateTime(_dev.Now.Year, _dev.Now.Month, _dev.Now.Day, int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3])) - _dev.Now;
                    reply = _dev.Now.ToString("HH:mm:ss") + "\r\n" + _dev.Now.ToString("yyyy.MM.dd") + "\r\n";
                    break;
                case "date":
                    if (t.Length >= 4)
                        _dev.ClockOffset += new DateTime(int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3]), _dev.Now.Hour, _dev.Now.Minute, _dev.Now.Second) - _dev.Now;
                    reply = _dev.Now.ToString("yyyy.MM.dd") + "\r\n";
                    break;
                case "offset":
                    if (t.Length > 1) _dev.Offset = int.Parse(t[1]);
                    reply = "LevOffset " + _dev.Offset + " dB\r\n";
                    break;
                case "bwidth":
                    if (t.Length > 1) _dev.Rbw = int.Parse(t[1]);
                    break;
                case "att": _dev.Att = int.Parse(t[1]); break;
                case "gain": _dev.Gain = int.Parse(t[1]); break;
                case "lna": _dev.Lna = int.Parse(t[1]); break;
                case "idmode": _dev.IdMode = int.Parse(t[1]); break;
                case "dtmode": _dev.DetMode = int.Parse(t[1]); break;
                case "sweepc":
                    startSweep(long.Parse(t[1]), long.Parse(t[2]), _dev.step(), true);
                    return;
                case "sweepu":
                    startSweep(long.Parse(t[1]), long.Parse(t[2]), int.Parse(t[3]), false);
                    return;
                case "swip":
                    startSweep(long.Parse(t[1]) * 1000, long.Parse(t[2]) * 1000, int.Parse(t[3]), false);
                    return;
            }
            write(reply + "->");
        }

        void startSweep(long start, long end, int step, bool continuous)
        {
            int id = Interlocked.Increment(ref _sweep);
            new Thread(() => stream(id, start, end, step, continuous)) { IsBackground = true }.Start();
        }

        /// <summary>Streams '#' and one two-hex-digit level per line; again and again for sweepc, once (then the prompt) otherwise.</summary>
        void stream(int id, long start, long end, int step, bool continuous)
        {
            try
            {
                // The host resets its position once the whole command is written; data comes a little later.
                Thread.Sleep(40);
                long n = (end - start) / step + 1;
                do
                {
                    StringBuilder b = new StringBuilder("#");
                    for (long i = 0; i < n; i++)
                    {
                        if (_sweep != id)
                            return;
                        int level = _dev.level(start + i * step, step);
                        // V2 and Sub3 send the level negated and unsigned, V1 as a signed byte; '^' marks overload.
                        int raw = _dev.Family == "V1" ? (byte)(sbyte)Math.Max(-128, Math.Min(127, level)) : Math.Max(0, Math.Min(255, -level));
                        b.Append(raw.ToString("X2")).Append(level > -25 ? "^\n" : "\n");
                        if (b.Length > 300)
                        {
                            write(b.ToString());
                            b.Clear();
                            Thread.Sleep(10);
                        }
                    }
                    if (_sweep != id)
                        return;
                    write(b.ToString());
                    Thread.Sleep(50);
                } while (continuous);
                write("->");
            }
            catch { }
        }
    }
}
