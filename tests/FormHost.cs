using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A UI thread with a message loop, as a program has, on which a test runs code. Mono's
    /// Windows Forms can't end a loop without a main form, so such a thread is shared and lives
    /// as long as the tests.
    /// </summary>
    public class UiThread
    {
        protected Control Marshal;
        protected readonly Thread _thread;

        public UiThread() : this(() => { var c = new Control(); c.CreateControl(); return c; }, false)
        {
        }

        protected UiThread(Func<Control> create, bool runAsMainForm)
        {
            var ready = new ManualResetEvent(false);
            Exception failed = null;
            _thread = new Thread(() =>
            {
                try
                {
                    Marshal = create();
                    if (runAsMainForm)
                    {
                        ((Form)Marshal).Shown += (s, e) => ready.Set();
                        Application.Run((Form)Marshal);
                    }
                    else
                    {
                        ready.Set();
                        Application.Run();
                    }
                }
                catch (Exception ex)
                {
                    failed = ex;
                    ready.Set();
                }
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            Assert.True(ready.WaitOne(20000), "the UI thread did not start");
            Assert.Null(failed);
        }

        public R Do<R>(Func<R> f)
        {
            return (R)Marshal.Invoke(f);
        }

        public void Do(Action a)
        {
            Marshal.Invoke(a);
        }

        /// <summary>Starts an action that may open a modal box, without waiting for it.</summary>
        public void Post(Action a)
        {
            Marshal.BeginInvoke(a);
        }

        /// <summary>Waits for a condition checked on the UI thread.</summary>
        public void WaitFor(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Do(condition))
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting on the UI");
                Thread.Sleep(50);
            }
        }

        public static V Field<V>(object o, string name)
        {
            return (V)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        /// <summary>
        /// Waits for a message box to open, closes it as a user would, and returns its text; null
        /// when none opened in time.
        /// </summary>
        public string CloseMessageBox(int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                string text = Do(() =>
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                        {
                            f.Close();
                            return Field<string>(f, "msgbox_text");
                        }
                    }
                    return null;
                });
                if (text != null || DateTime.UtcNow >= until)
                    return text;
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Runs a form as a program's main window on its own UI thread.</summary>
    public sealed class FormHost<T> : UiThread, IDisposable where T : Form
    {
        public FormHost(Func<T> create) : base(create, true)
        {
        }

        public T Form { get { return (T)Marshal; } }

        public V Field<V>(string name)
        {
            return Do(() => Field<V>(Form, name));
        }

        public void Call(string method, params object[] args)
        {
            Do(() => Form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));
        }

        /// <summary>Closes the form, which ends its message loop and thread.</summary>
        public void Dispose()
        {
            try { Do(() => Form.Close()); } catch (Exception) { }
            _thread.Join(10000);
        }
    }
}
