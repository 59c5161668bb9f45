using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace SpectrumAnalyzerControl.Tests
{
    public class TelnoZaTests
    {
        /// <summary>
        /// Version reply for a firmware 5.x compact unit; the detection and sweep-stream cases that
        /// use it expect the V2 reading of replies.
        /// </summary>
        const string VerV2 = "Spectrum Compact hardware 1.11, firmware 5.02 2020-01-15 SC";

        /// <summary>
        /// Every client reaches its device at this loopback address with user admin; only the port
        /// and the password vary, so a wrong password can be tried.
        /// </summary>
        static TelnoZa server(int port, string password = "admin")
        {
            return new TelnoZa(null, "127.0.0.1", "admin", password, COMServerType.Olimex, port);
        }

        /// <summary>
        /// OrderByDescending is stable, so when several points share the top level the one with the
        /// lowest index, and so the lowest frequency, is returned.
        /// </summary>
        static Point peak(Point[] sweep)
        {
            return sweep.OrderByDescending(p => p.Y).First();
        }

        [Fact]
        public void Detect_ReadsIdentityOverServer()
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                TelnoZa sa = server(dev.Port);
                sa.openDetect();
                Assert.True(sa.IsDetected, sa.SAError);
                Assert.Equal("SC2-8", sa.ProductCode);
                Assert.Equal("000123", sa.SerialNumber);
                Assert.Equal("5.02 (2020-01-15)", sa.Version);
                Assert.Equal("V2", sa.Family);
                Assert.Equal(SC_Device.SC_2_8_V2, sa.CurrentDevice);
                Assert.Equal(-25f, sa.OverloadLevel);
                sa.close();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrongPasswordOrStoppedServer_NotDetected(bool stopServer)
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                if (stopServer)
                    dev.Stop();
                TelnoZa sa = server(dev.Port, stopServer ? "admin" : "wrong");
                sa.openDetect();
                Assert.False(sa.IsDetected);
                Assert.StartsWith("Device not found on", sa.SAError);
                Assert.DoesNotContain("ver", dev.Commands);
            }
        }

        [Fact]
        public void LiveSweeps_ShowTheCarrier()
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                TelnoZa sa = DeviceFixture.Connect(dev);
                Point[] sweep = DeviceFixture.NextSweep(sa);
                // 24001 points over 2000000 to 8000000 kHz give a spacing of 6000000 / 24000 = 250
                // kHz, so the carrier at 2450000 falls on index 1800.
                Assert.Equal(24001, sweep.Length);
                Assert.Equal(2000000, sweep[0].X);
                Assert.Equal(8000000, sweep[sweep.Length - 1].X);
                Assert.Equal(new Point(2450000, -30), peak(sweep));
                sa.close();
            }
        }

        // Start Realtime pressed after the start-up dialog has waited longer than the no-response time.
        [Fact]
        public void LiveReading_StartedAfterALongWait_SweepsWithoutReconnect()
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                TelnoZa sa = server(dev.Port);
                sa.openDetect();
                Assert.True(sa.IsDetected, sa.SAError);
                // Waiting past NO_RESPONSE_TIMEOUT leaves the detected link idle for longer than
                // the no-response time before realtime reading starts.
                Thread.Sleep(TelnoZa.NO_RESPONSE_TIMEOUT + 2000);
                sa.startSCRealtimeThread();
                sa.reset(true, true);
                // The first sweep after reset is discarded; the carrier is checked on the next
                // one.
                DeviceFixture.NextSweep(sa);
                Assert.Equal(new Point(2450000, -30), peak(DeviceFixture.NextSweep(sa)));
                // A reconnect count of zero shows the sweeps came over the link opened by
                // openDetect, even after the long idle time.
                Assert.Equal(0, sa.server.reconnects);
                sa.close();
            }
        }

        // The point count follows the RBW; the level the device reads through attenuation and gain
        // comes back with them added and the offset on top.
        [Fact]
        public void Sweep_PointsFollowTheRbw_AndTheLevelTakesAttGainAndOffset()
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                TelnoZa sa = DeviceFixture.Connect(dev);
                // The next sweep once the device has the settings and the sweep is asked for again.
                Func<Action, string, Point[]> apply = (change, expected) =>
                {
                    // Only commands logged after this snapshot count, so an earlier sweep request
                    // cannot satisfy the wait.
                    int before = dev.Commands.Length;
                    change();
                    // The sweep range is the center 2450000 minus and plus half the 60000 span,
                    // which gives 2420000 to 2480000; both that and the expected command must
                    // arrive within 15000 ms.
                    Assert.True(DeviceFixture.WaitFor(() => dev.Commands.Skip(before).Contains(expected) && dev.Commands.Skip(before).Contains("sweepc 2420000 2480000"), 15000), "no " + expected);
                    return DeviceFixture.NextSweep(sa);
                };
                Point[] s = apply(() => { sa.Span = 60000; sa.CenterFrequency = 2450000; }, "stop");
                // 241 points over 60000 kHz means 250 kHz between points.
                Assert.Equal(241, s.Length);
                s = apply(() => sa.ResolutionBandwidth = 300, "bwidth 300 100");
                // With an RBW of 300 there are 801 points, so 60000 / 800 = 75 kHz apart, and the
                // second point lies at 2420000 + 75 = 2420075.
                Assert.Equal(801, s.Length);
                Assert.Equal(2420075, s[1].X);
                s = apply(() => { sa.Attenuation = 10; sa.Gain = 6; sa.RefOffset = 5; }, "offset 5");
                // The carrier still reads -30 dBm once attenuation and gain cancel out; the offset
                // of 5 moves it to -25.
                Assert.Equal(new Point(2450000, -25), peak(s));
                sa.close();
            }
        }

        [Fact]
        public void Unit_ChangesTheFrequencyTexts_WithoutNotification()
        {
            using (StandIn dev = DeviceFixture.StartDevice())
            {
                TelnoZa sa = server(dev.Port);
                sa.openDetect();
                List<string> raised = new List<string>();
                sa.PropertyChanged += (o, e) => raised.Add(e.PropertyName);
                // Setting Unit must change the formatted text but must not raise PropertyChanged,
                // which the empty list checks.
                sa.Unit = FrequencyUnit.MHz;
                // 2412345 kHz is 2412.345 MHz; the MHz text keeps two decimals and, when asked,
                // appends the unit.
                Assert.Equal("2412.34 MHz", sa.getFreqString(2412345f, true));
                Assert.Equal("2412.34", sa.getFreqString(2412345f));
                sa.Unit = FrequencyUnit.GHz;
                Assert.Equal("2.41234", sa.getFreqString(2412345f));
                // Only the start is checked, so any text after the GHz label does not fail the
                // test.
                Assert.StartsWith("2.41234 GHz", sa.getFreqString(2412345f, true));
                Assert.Empty(raised);
                sa.close();
            }
        }

        [Theory]
        [InlineData("Spectrum Core hardware 1.14, firmware 5.02 2020-01-15 SC", "Fmin 10000 kHz\r\nFmax 3000000 kHz", "Sub3", 14, "5.02 (2020-01-15)", SC_Device.SC_CORE)]
        [InlineData("Garveren Spectrum firmware 4.05 2019-10-01", "Fmin 5924 MHz\r\nFmax 12000 MHz", "V1", 11, "4.05 (2019-10-01)", SC_Device.SC_6_12)]
        [InlineData("Spectrum Compact hardware 1.10, firmware 4.10 2018-03-02 SC", "Fmin 71000 MHz\r\nFmax 76000 MHz", "Eband", 11, "4.10 (2018-03-02)", SC_Device.None)]
        [InlineData("Unknown command", "Fmin 2000 MHz\r\nFmax 8000 MHz", null, 0, "Device not found on", SC_Device.None)]
        [InlineData(VerV2, "Fmax 8000 MHz", null, 0, "Device not found on", SC_Device.None)]
        [InlineData("garveren", "Fmin 2000 MHz\r\nFmax 8000 MHz", null, 0, null, SC_Device.None)]
        public void Detect_ParsesVersionAndFrequencyReplies(string ver, string freq, string family, int deviceC, string version, SC_Device device)
        {
            // The frame is empty because these cases never ask for a sweep.
            using (ScriptedPeer peer = new ScriptedPeer(ver, freq, ""))
            {
                TelnoZa sa = server(peer.Port);
                sa.openDetect();
                Assert.Equal(family != null, sa.IsDetected);
                if (family == null)
                {
                    // A null expected version with a null family leaves the error text unchecked.
                    if (version != null)
                        Assert.StartsWith(version, sa.SAError);
                    return;
                }
                Assert.Equal(family, sa.Family);
                Assert.Equal(deviceC, sa.DeviceC);
                Assert.Equal(version, sa.Version);
                Assert.Equal(device, sa.CurrentDevice);
                // The peer answers "set" with "SerialNumber : P1_S1", and the client is expected
                // to take P1 from it as the product code.
                Assert.Equal("P1", sa.ProductCode);
                sa.close();
            }
        }

        [Theory]
        // Levels are clamped to -120..-20 dBm; X = start + step * index.
        [InlineData(VerV2, "Fmin 2400000 kHz\r\nFmax 2401000 kHz", "#05\n43\n4A\n51\nFF\n", new[] { -20, -67, -74, -81, -120 }, false)]
        // Text before '#' is dropped, a 4-char line is two values, '^' marks overload.
        [InlineData(VerV2, "Fmin 2400000 kHz\r\nFmax 2401000 kHz", "xx->#3C43\n4A\n51\n58^\n", new[] { -60, -67, -74, -81, -88 }, true)]
        // V1 sends signed bytes and ends each sweep with the prompt.
        [InlineData("Spectrum Compact hardware 1.11, firmware 4.05 2020-01-15 SC", "Fmin 2400 MHz\r\nFmax 2401 MHz", "#C4\nBA\nB0\n->", new[] { -60, -70, -80 }, false)]
        public void SweepStream_IsParsedIntoTheTrace(string ver, string freq, string frame, int[] levels, bool overload)
        {
            using (ScriptedPeer peer = new ScriptedPeer(ver, freq, frame))
            {
                TelnoZa sa = server(peer.Port);
                sa.openDetect();
                // Realtime reading has to be started and then reset before the peer receives any
                // sweep command.
                sa.startSCRealtimeThread();
                sa.reset(true, true);
                // The first sweep command gets a stray line only: 2 s on, the sweep is asked for
                // again on the same link.
                Assert.True(DeviceFixture.WaitFor(() => peer.Sweeps >= 2));
                // The stray "busy" reply to the first sweep command must not have caused a
                // reconnect.
                Assert.Equal(0, sa.server.reconnects);
                Point[] sweep = null;
                // The wait ends only on a trace whose first level is not MinimumPower, so a trace
                // still sitting at the floor is never compared.
                Assert.True(DeviceFixture.WaitFor(() => (sweep = DeviceFixture.LastSweep(sa)) != null && sweep[0].Y != sa.MinimumPower));
                Assert.Equal(levels, sweep.Select(p => p.Y).ToArray());
                // Each X must be the 2400000 kHz start plus FrequencyStep times the index, as read
                // from the client.
                Assert.Equal(Enumerable.Range(0, levels.Length).Select(i => 2400000 + i * (int)sa.FrequencyStep), sweep.Select(p => p.X));
                Assert.Equal(overload, sa.DeviceOverload);
                sa.close();
            }
        }

        /// <summary>
        /// A serial server that logs anyone in and answers "ver", "freq" and every sweep command but
        /// the first with fixed text; the clock and offset as the device does; anything else with
        /// the prompt.
        /// </summary>
        sealed class ScriptedPeer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which the constructor reads back
            /// once the listener has started.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            readonly string _ver, _freq, _frame;
            /// <summary>
            /// Sweeps is shared by every connection thread and only changed through Interlocked, so
            /// exactly one request in the peer's lifetime is answered with "busy".
            /// </summary>
            public int Port, Sweeps;

            public ScriptedPeer(string ver, string freq, string frame)
            {
                _ver = ver;
                _freq = freq;
                _frame = frame;
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // The accept loop ends when Dispose stops the listener and AcceptTcpClient throws,
                // which the empty catch swallows.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient c = _listener.AcceptTcpClient();
                            // Each client gets its own background thread, so several links can be
                            // open at once and none of them keeps the test process alive.
                            new Thread(() => serve(c)) { IsBackground = true }.Start();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            void serve(TcpClient client)
            {
                try
                {
                    NetworkStream s = client.GetStream();
                    Action<string> write = t => { byte[] b = Encoding.ASCII.GetBytes(t); s.Write(b, 0, b.Length); };
                    // Lines end at CR or LF (sweep commands end with a bare CR).
                    Func<string> readLine = () =>
                    {
                        StringBuilder l = new StringBuilder();
                        // Bytes are read one at a time until CR or LF; a CRLF pair therefore
                        // yields an extra empty line, and the end of the stream yields null.
                        for (int c; (c = s.ReadByte()) >= 0; l.Append((char)c))
                            if (c == '\r' || c == '\n')
                                return l.ToString();
                        return null;
                    };
                    // Whatever the client sends as user name and password, the login always
                    // succeeds.
                    write("login: ");
                    readLine();
                    write("password: ");
                    readLine();
                    write("Login OK\r\n");
                    string line;
                    while ((line = readLine()) != null)
                    {
                        // Only the first word decides the reply, so arguments such as the sweep
                        // range are ignored.
                        string cmd = line.Trim().Split(' ')[0];
                        if (cmd.StartsWith("sweep") || cmd == "swip")
                        {
                            // The 40 ms pause keeps the sweep reply from arriving at once.
                            Thread.Sleep(40);
                            // The frame is written exactly as given, with no prompt added; the V1
                            // case carries its own "->".
                            write(Interlocked.Increment(ref Sweeps) == 1 ? "busy\r\n" : _frame);
                        }
                        else if (cmd.Length > 0)
                            write((cmd == "ver" ? _ver : cmd == "freq" ? _freq : cmd == "set" ? "SerialNumber : P1_S1" :
                                cmd == "time" ? DateTime.Now.ToString("HH:mm:ss\r\nyyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture) : cmd == "offset" ? "LevOffset 0 dB" : "") + "\r\n->");
                    }
                }
                catch { }
                // The link is closed both when the client hangs up and when a read or write fails.
                client.Close();
            }

            public void Dispose()
            {
                // Stopping the listener ends the accept loop; links that are already open run on
                // until their clients close them.
                _listener.Stop();
            }
        }
    }
}
