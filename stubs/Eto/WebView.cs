// Stand-in for Eto.Forms (not served here): a web view without any HTML or script engine, and a host for
// a Windows Forms control, on Windows Forms.
using System;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewLoadingEventArgs : WebViewLoadedEventArgs
    {
        public WebViewLoadingEventArgs(Uri uri) : base(uri) { }
        public bool Cancel { get; set; }
    }

    // An address box on top (Enter goes there) and a plain page area naming the current address.
    public class WebView : Control
    {
        readonly SWF.TextBox _address = new SWF.TextBox { Dock = SWF.DockStyle.Top };
        readonly SWF.Label _page = new SWF.Label { UseMnemonic = false, Dock = SWF.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, BackColor = System.Drawing.Color.White };
        Uri _url;

        public WebView() : base(new SWF.Panel())
        {
            NativeControl.Controls.Add(_page);
            NativeControl.Controls.Add(_address);
            _address.KeyDown += (s, e) =>
            {
                if (e.KeyCode != SWF.Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                if (Uri.TryCreate(_address.Text.Trim(), UriKind.Absolute, out var uri)) Navigate(uri);
                if (_url != uri) _address.Text = _url?.ToString() ?? "";
            };
        }

        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;

        public Uri Url
        {
            get => _url;
            set => Navigate(value);
        }

        public string ExecuteScript(string script)
        {
            Console.WriteLine("WebView script: " + script);
            return null;
        }

        // DocumentLoading may cancel; otherwise the address changes and DocumentLoaded follows, on the UI thread.
        void Navigate(Uri uri)
        {
            if (uri == null) return;
            if (NativeControl.InvokeRequired)
            {
                NativeControl.Invoke(new Action(() => Navigate(uri)));
                return;
            }
            var loading = new WebViewLoadingEventArgs(uri);
            DocumentLoading?.Invoke(this, loading);
            if (loading.Cancel) return;
            _url = uri;
            _address.Text = uri.ToString();
            _page.Text = "Page: " + uri;
            DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(uri));
        }
    }

    public class NativeControlHost : Control
    {
        public NativeControlHost(object nativeControl) : base((SWF.Control)nativeControl) { }
    }
}
