using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a form on its own UI thread with a message loop, as a program does, and lets a test run
    /// code on that thread.
    /// </summary>
    public sealed class FormHost<T> : IDisposable where T : Form
    {
        public T Form;
        private readonly Thread _thread;

        public FormHost(Func<T> create)
        {
            var shown = new ManualResetEvent(false);
            Exception failed = null;
            _thread = new Thread(() =>
            {
                try
                {
                    Form = create();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception ex)
                {
                    failed = ex;
                    shown.Set();
                }
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            Assert.True(shown.WaitOne(20000), "the form did not show");
            Assert.Null(failed);
        }

        public R Do<R>(Func<R> f)
        {
            return (R)Form.Invoke(f);
        }

        public void Do(Action a)
        {
            Form.Invoke(a);
        }

        /// <summary>Starts an action that may open a modal box, without waiting for it.</summary>
        public void Post(Action a)
        {
            Form.BeginInvoke(a);
        }

        public V Field<V>(string name)
        {
            return Do(() => (V)Form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(Form));
        }

        public void Call(string method, params object[] args)
        {
            Do(() => Form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));
        }

        /// <summary>Waits for a condition checked on the UI thread.</summary>
        public void WaitFor(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Do(condition))
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting on the form");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for a message box that the form opened, closes it as a user would, and returns
        /// its text.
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
                            string t = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                            f.Close();
                            return t;
                        }
                    }
                    return null;
                });
                if (text != null)
                    return text;
                Assert.True(DateTime.UtcNow < until, "no message box opened");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            try { Do(() => Form.Close()); } catch (Exception) { }
            _thread.Join(10000);
        }
    }
}
