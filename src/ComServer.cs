using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Plain TCP client to the remote serial server the analyzer sits behind. open() connects and
    /// logs in when not connected; after that the link carries the device's command line.
    /// Received text gathers in answerString until the caller clears it.
    /// </summary>
    public class ComServer
    {
        /// <summary>Pause between characters written over the link, in ms.</summary>
        public static int CHAR_TIMEOUT = 2;
        const int CONNECT_TIMEOUT = 3000;
        const int LOGIN_TIMEOUT = 5000;

        public string ipAddress;
        public string user;
        public string password;
        public int port;
        public COMServerType type;
        /// <summary>Connections made after the first one.</summary>
        public int reconnects = 0;
        /// <summary>Time from the last write to the first data after it, in ms.</summary>
        public long latency = 0;

        TelnoZa _sa;
        TcpClient _client;
        NetworkStream _stream;
        bool _connectedOnce = false;
        readonly object _lock = new object();
        string _answer = "";
        Stopwatch _sinceSend = new Stopwatch();

        public ComServer(string ipAddress, TelnoZa sa, string user, string password, COMServerType type, int port)
        {
            this.ipAddress = ipAddress;
            this._sa = sa;
            this.user = user;
            this.password = password;
            this.type = type;
            this.port = port;
        }

        public string Prompt
        {
            get { return "->"; }
        }

        public string answerString
        {
            get { lock (_lock) return _answer; }
            set { lock (_lock) _answer = value; }
        }

        bool connected
        {
            get { return _client != null && _client.Connected && _stream != null; }
        }

        /// <summary>
        /// Connects and logs in unless already connected. The dialogue runs on the new connection
        /// alone, which is handed to the readers only once the login is accepted. A refused
        /// connection or login reports "Device not found" to the analyzer and throws.
        /// </summary>
        public void open()
        {
            lock (this)
            {
                if (connected)
                    return;
                close();
                TcpClient client = new TcpClient();
                try
                {
                    IAsyncResult ar = client.BeginConnect(ipAddress, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT))
                        throw new Exception("Connection timed out");
                    client.EndConnect(ar);
                    client.NoDelay = true;
                    NetworkStream stream = client.GetStream();
                    // Olimex dialogue: "login: ", user, "password: ", password, then the verdict.
                    expect(stream, "login:");
                    write(stream, user + "\r\n");
                    expect(stream, "password:");
                    write(stream, password + "\r\n");
                    string verdict = expect(stream, "\n");
                    if (!verdict.Contains("Login OK"))
                        throw new Exception("Login refused: " + verdict.Trim());
                    answerString = "";
                    _client = client;
                    _stream = stream;
                    _sa.successfullRead = DateTime.Now;
                }
                catch (Exception ex)
                {
                    client.Close();
                    _sa.TelnetEvent("Connection to " + ToString() + " failed: " + ex.Message);
                    _sa.SAError = "Device not found on : " + ToString();
                    throw;
                }
                if (_connectedOnce)
                    reconnects++;
                _connectedOnce = true;
                _sa.TelnetEvent("Connected to " + ToString());
            }
        }

        static void write(NetworkStream stream, string s)
        {
            byte[] data = Encoding.ASCII.GetBytes(s);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>Reads the login dialogue until the text holds until; throws after LOGIN_TIMEOUT.</summary>
        static string expect(NetworkStream stream, string until)
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[256];
            Stopwatch watch = Stopwatch.StartNew();
            while (!text.ToString().Contains(until))
            {
                if (watch.ElapsedMilliseconds > LOGIN_TIMEOUT)
                    throw new Exception("No \"" + until.Trim() + "\" from server, got: " + text.ToString().Trim());
                if (stream.DataAvailable)
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                        throw new Exception("Connection closed by server");
                    text.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                else
                    Thread.Sleep(10);
            }
            return text.ToString();
        }

        public void close()
        {
            lock (this)
            {
                try
                {
                    if (_client != null)
                        _client.Close();
                }
                catch { }
                _client = null;
                _stream = null;
            }
        }

        /// <summary>
        /// Writes the text one character at a time, charDelay ms apart (all at once for 0); false when
        /// not connected.
        /// </summary>
        public bool sendString(string s, int charDelay)
        {
            NetworkStream stream = _stream;
            if (stream == null)
                return false;
            byte[] data = Encoding.ASCII.GetBytes(s);
            if (charDelay <= 0)
                stream.Write(data, 0, data.Length);
            else
            {
                for (int i = 0; i < data.Length; i++)
                {
                    stream.Write(data, i, 1);
                    Thread.Sleep(charDelay);
                }
            }
            _sinceSend.Restart();
            return true;
        }

        /// <summary>
        /// Adds whatever has arrived to answerString without waiting. A link the server has closed
        /// is closed here too and reported by an exception.
        /// </summary>
        public void readBuffer()
        {
            NetworkStream stream = _stream;
            TcpClient client = _client;
            if (stream == null || client == null)
                return;
            StringBuilder text = new StringBuilder();
            try
            {
                byte[] buffer = new byte[4096];
                while (stream.DataAvailable)
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                        break;
                    text.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                // A readable socket with no data means the server closed the connection.
                if (text.Length == 0 && client.Client.Poll(0, SelectMode.SelectRead) && !stream.DataAvailable)
                    throw new Exception("Connection closed by " + ToString());
            }
            catch
            {
                close();
                throw;
            }
            if (text.Length > 0)
            {
                if (_sinceSend.IsRunning)
                {
                    latency = _sinceSend.ElapsedMilliseconds;
                    _sinceSend.Reset();
                }
                lock (_lock)
                    _answer += text.ToString();
            }
        }

        /// <summary>Reads every step ms until answerString contains until (true) or timeout ms pass (false).</summary>
        public bool readUntil(string until, int timeout, int step)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                readBuffer();
                if (answerString.Contains(until))
                    return true;
                if (watch.ElapsedMilliseconds >= timeout)
                    return false;
                Thread.Sleep(step);
            }
        }

        public override string ToString()
        {
            return ipAddress + ":" + port;
        }
    }
}
