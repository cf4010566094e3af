// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// The WinForms control. It draws nothing; it owns a CoreWebView2 once initialized and raises
// that core's navigation events on the UI thread, after the call that caused them returns.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly SynchronizationContext _uiContext;
        private CoreWebView2 _coreWebView2;
        private Uri _pendingSource;

        public WebView2()
        {
            // Events are posted through the control once it has a handle, and through the UI
            // thread's WinForms context until then, so a message loop or Application.DoEvents
            // delivers them either way.
            _uiContext = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
            if (_uiContext == null)
            {
                _uiContext = new WindowsFormsSynchronizationContext();
            }
            ZoomFactor = 1.0;
            DefaultBackgroundColor = Color.White;
            AllowExternalDrop = true;
        }

        /// <summary>
        /// The core, or null before EnsureCoreWebView2Async and after Dispose.
        /// </summary>
        public CoreWebView2 CoreWebView2
        {
            get { return _coreWebView2; }
        }

        /// <summary>
        /// The current page. Setting it navigates there, first initializing the control with the
        /// default environment when it has no core yet.
        /// </summary>
        public Uri Source
        {
            get
            {
                if (_coreWebView2 == null)
                {
                    return _pendingSource;
                }
                Uri current;
                return Uri.TryCreate(_coreWebView2.Source, UriKind.Absolute, out current) ? current : null;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (_coreWebView2 == null)
                {
                    _pendingSource = value;
                    EnsureCoreWebView2Async(null);
                }
                else
                {
                    _coreWebView2.Navigate(value.AbsoluteUri);
                }
            }
        }

        public double ZoomFactor { get; set; }

        public Color DefaultBackgroundColor { get; set; }

        public bool AllowExternalDrop { get; set; }

        /// <summary>
        /// Gives the control its core on the given environment, or on the process's default
        /// environment when it is null. Once the control has a core, a call with no environment
        /// or the same one does nothing, and a call with another environment fails with
        /// ArgumentException.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed)
            {
                return Task.FromException(new ObjectDisposedException(GetType().Name));
            }
            if (_coreWebView2 != null)
            {
                if (environment != null && !ReferenceEquals(environment, _coreWebView2.Environment))
                {
                    return Task.FromException(new ArgumentException("The control is already initialized with another environment.", "environment"));
                }
                return Task.FromResult(true);
            }
            _coreWebView2 = new CoreWebView2(environment ?? CoreWebView2Environment.Default, PostToUi);
            if (_pendingSource != null)
            {
                Uri source = _pendingSource;
                _pendingSource = null;
                _coreWebView2.Navigate(source.AbsoluteUri);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Runs the script in the core's main document; fails with InvalidOperationException
        /// before the control is initialized.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            if (_coreWebView2 == null)
            {
                return Task.FromException<string>(new InvalidOperationException("The control has no CoreWebView2 yet."));
            }
            return _coreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Stops loading. Nothing is ever loading, so this does nothing.
        /// </summary>
        public void Stop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _coreWebView2 != null)
            {
                _coreWebView2.Close();
                _coreWebView2 = null;
            }
            base.Dispose(disposing);
        }

        private void PostToUi(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    BeginInvoke(action);
                    return;
                }
                catch (InvalidOperationException)
                {
                    // The handle went away in between; fall back to the thread's context.
                }
            }
            _uiContext.Post(delegate { action(); }, null);
        }
    }
}
