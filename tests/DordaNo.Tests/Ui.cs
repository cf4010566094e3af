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
        private static readonly List<Exception> UiErrors = new List<Exception>();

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
                        // An exception escaping a UI handler would show Mono's error dialog and
                        // stall the run; it is kept and fails the test instead.
                        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                        Application.ThreadException += (s, e) => UiErrors.Add(e.Exception);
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
                        // Work the test started (awaits, posted events, an open that is still
                        // behind its loading window) ends before the forms go.
                        Pump(() => !Application.OpenForms.Cast<Form>().Any(f => f is LoadingForm), 5000);
                        PumpFor(300);
                        if (error == null && UiErrors.Count > 0) error = UiErrors[0];
                        UiErrors.Clear();
                        foreach (Form f in Application.OpenForms.Cast<Form>().Concat(Tracked).ToList())
                        {
                            try { f.Close(); f.Dispose(); } catch { }
                        }
                        Tracked.Clear();
                        Application.DoEvents();
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static readonly List<Form> Tracked = new List<Form>();

        /// <summary>Disposes the form when the test body ends, shown or not.</summary>
        public static T Track<T>(T form) where T : Form
        {
            Tracked.Add(form);
            return form;
        }

        public static void MouseClick(Control c, int x, int y, MouseButtons button = MouseButtons.Left)
        {
            MethodInfo m = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
            m.Invoke(c, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        public static void Tick(System.Windows.Forms.Timer timer)
        {
            MethodInfo m = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic);
            m.Invoke(timer, new object[] { EventArgs.Empty });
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

        public static DialogWatch OnDialogs(params Action<Form>[] answers)
        {
            return new DialogWatch(answers);
        }

        /// <summary>Closes a modal form (a MessageBox too) with the given result.</summary>
        public static Action<Form> Answer(DialogResult result)
        {
            return f => f.DialogResult = result;
        }

        /// <summary>Fills the dialog's text boxes in order, then clicks the named button.</summary>
        public static Action<Form> Fill(string button, params string[] texts)
        {
            return f =>
            {
                List<TextBox> boxes = All(f).OfType<TextBox>().ToList();
                for (int i = 0; i < texts.Length; i++) if (texts[i] != null) boxes[i].Text = texts[i];
                Click(All(f).OfType<Control>().First(c => c.Text == button && (c is ButtonBase)));
            };
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>The form's title and control texts; for a MessageBox also its message.</summary>
        public static string TextOf(Form f)
        {
            FieldInfo message = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            string extra = message != null ? message.GetValue(f) as string : null;
            return string.Join("\n", new[] { f.Text, extra }.Concat(All(f).Select(c => c.Text)).Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    /// <summary>
    /// Answers modal forms (dialogs and MessageBoxes) in the order they open, one answer each,
    /// and records each one's text. An answer that opens another modal form posts its click with
    /// BeginInvoke: Mono's timer does not tick again while its handler runs.
    /// </summary>
    public sealed class DialogWatch : IDisposable
    {
        private readonly HashSet<Form> _handled;
        private readonly Queue<Action<Form>> _answers;
        private readonly System.Windows.Forms.Timer _timer;
        public readonly List<string> Texts = new List<string>();
        public string SeenText { get { return Texts.Count > 0 ? Texts[0] : null; } }

        public DialogWatch(params Action<Form>[] answers)
        {
            _handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            _answers = new Queue<Action<Form>>(answers);
            _timer = new System.Windows.Forms.Timer { Interval = 30 };
            _timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !_handled.Contains(x) && x.Visible && x.Modal);
                if (f == null || _answers.Count == 0) return;
                _handled.Add(f);
                Texts.Add(Ui.TextOf(f));
                _answers.Dequeue()(f);
                if (_answers.Count == 0) _timer.Stop();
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
