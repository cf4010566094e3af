using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace DordaNo.Tests
{
    /// <summary>
    /// Runs a test body on its own STA thread with a WinForms synchronization context, pumps
    /// messages until a condition holds, reads private members, and answers modal dialogs.
    /// </summary>
    public static class Ui
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static Thread _uiThread;

        /// <summary>
        /// Mono's WinForms serves BeginInvoke and async continuations only on the first thread
        /// that ran a UI, so every test body runs on one long-lived STA thread.
        /// </summary>
        public static void Run(Action body)
        {
            lock (Work)
            {
                if (_uiThread == null)
                {
                    _uiThread = new Thread(() =>
                    {
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        foreach (Action a in Work.GetConsumingEnumerable()) a();
                    }) { IsBackground = true };
                    _uiThread.SetApartmentState(ApartmentState.STA);
                    _uiThread.Start();
                }
            }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            try { f.Dispose(); } catch { }
                        }
                        Application.DoEvents();
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static bool Pump(Func<bool> until, int timeoutMs = 8000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(10);
            }
            Application.DoEvents();
            return until();
        }

        public static void PumpFor(int ms)
        {
            Pump(() => false, ms);
        }

        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            for (Type ty = type; ty != null; ty = ty.BaseType)
            {
                FieldInfo f = ty.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(instance);
                PropertyInfo p = ty.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (p != null) return (T)p.GetValue(instance);
            }
            throw new MissingMemberException(type.Name, name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            MethodInfo m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(instance, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Clicks a control the way a user would: Button.PerformClick, else its Click event.
        /// </summary>
        public static void Click(Control c)
        {
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            onClick.Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Answers the next modal form that opens (a dialog or a MessageBox) with the given action,
        /// and records its text. Call before the action that opens it.
        /// </summary>
        public static DialogWatch OnNextDialog(Action<Form> answer)
        {
            return new DialogWatch(answer);
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static string TextOf(Form f)
        {
            return string.Join("\n", new[] { f.Text }.Concat(All(f).Select(c => c.Text)).Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    public sealed class DialogWatch : IDisposable
    {
        private readonly HashSet<Form> _before;
        private readonly System.Windows.Forms.Timer _timer;
        public Form Seen { get; private set; }
        public string SeenText { get; private set; }

        public DialogWatch(Action<Form> answer)
        {
            _before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            _timer = new System.Windows.Forms.Timer { Interval = 30 };
            _timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !_before.Contains(x) && x.Visible && x.Modal);
                if (f == null || Seen != null) return;
                _timer.Stop();
                Seen = f;
                SeenText = Ui.TextOf(f);
                answer(f);
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
