using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpectrumAnalyzerControl.Tests
{
    /// <summary>
    /// Shared by the test classes: the program's windows on one STA thread that pumps their
    /// messages, and the window's private parts read and clicked as the user reaches them.
    /// </summary>
    public static class Ui
    {
        public const BindingFlags ALL = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, ALL);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static T Get<T>(object o, string name) { return (T)Get(o, name); }

        public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, ALL).Invoke(o, args); }

        // Raises Click as a mouse click does (handlers first, then the toggle).
        public static void Click(Control c)
        {
            Assert.True(c.Enabled, c.Text + " disabled");
            typeof(Control).GetMethod("InvokeOnClick", ALL).Invoke(c, new object[] { c, EventArgs.Empty });
            Application.DoEvents();
        }

        // Raises MouseClick as a left click does (the number pad and DEL listen to it).
        public static void MouseClick(Control c) { typeof(Control).GetMethod("OnMouseClick", ALL).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) }); }

        // Types the value on the main window's number pad ('-' is the +/- key) and presses ENTER.
        public static void TypeOnPad(SAMainWnd w, string text)
        {
            Panel pad = Get<Panel>(w, "pNumPad");
            foreach (char ch in text)
                MouseClick(pad.Controls.Cast<Control>().First(c => c.Text == (ch == '-' ? "+/-" : ch.ToString())));
            Click(Get<Control>(w, "_bEnter"));
        }

        public static bool Pump(Func<bool> done, int ms = 15000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
                if (done()) return true;
            }
            return done();
        }

        /// <summary>
        /// Runs body on its own STA thread. The windows it leaves open are disposed there and their
        /// device links closed: a live link left behind would go on detecting, and its messages
        /// would pump X events that the next test's windows wait for.
        /// </summary>
        public static void OnUi(Action body)
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToArray())
                    {
                        if (f is SAMainWnd && ((SAMainWnd)f).SA != null)
                            ((SAMainWnd)f).SA.close();
                        f.Dispose();
                    }
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(180000), "UI thread timed out");
            if (error != null)
                throw new Exception(error.Message, error);
        }
    }
}
