using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using SimpleSettings;

namespace SpectrumAnalyzerControl.Tests
{
    /// <summary>Shared by the test classes: the stand-in device and a live TelnoZa on it.</summary>
    public static class DeviceFixture
    {
        /// <summary>Starts the stand-in on a free port and points the settings (in memory) at it.</summary>
        public static StandIn StartDevice(string family = "V2")
        {
            StandIn dev = new StandIn { Family = family };
            dev.Start(0);
            AppSettings.ActiveConnection = 1;
            AppSettings.SCServerAddress = "127.0.0.1";
            AppSettings.TelnetPort = dev.Port;
            AppSettings.SCServerUsername = dev.User;
            AppSettings.SCServerPassword = dev.Password;
            AppSettings.RemoteServerType = COMServerType.Olimex.ToString();
            return dev;
        }

        /// <summary>
        /// A TelnoZa detected over the server link and sweeping, started as the start-up dialog
        /// starts the chosen device.
        /// </summary>
        public static TelnoZa Connect(StandIn dev)
        {
            TelnoZa sa = new TelnoZa(null, AppSettings.SCServerAddress, AppSettings.SCServerUsername, AppSettings.SCServerPassword,
                (COMServerType)Enum.Parse(typeof(COMServerType), AppSettings.RemoteServerType), dev.Port);
            sa.openDetect();
            if (!sa.IsDetected)
                throw new Exception("Stand-in not detected: " + sa.SAError);
            sa.startSCRealtimeThread();
            sa.reset(true, true);
            NextSweep(sa);
            return sa;
        }

        /// <summary>Waits for the next completed sweep and returns its points.</summary>
        public static Point[] NextSweep(TelnoZa sa, int timeoutMs = 15000)
        {
            Point[] last = LastSweep(sa);
            Point[] now = null;
            if (!WaitFor(() => (now = LastSweep(sa)) != null && now != last, timeoutMs))
                throw new TimeoutException("No sweep completed");
            return now;
        }

        /// <summary>The points of the latest completed sweep, null before the first.</summary>
        public static Point[] LastSweep(TelnoZa sa)
        {
            try
            {
                return sa.avgStack.ToArray().LastOrDefault();
            }
            catch (InvalidOperationException)
            {
                return null;   // changed while copied
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
