// Stand-in for the Awesomium web engine (Awesomium.Windows.Forms.WebControl). It renders nothing and runs no
// script: it fetches Source, shows the page's HTML as text, prints each script the launcher runs, and gives
// each bound JavaScript method a button.
namespace Awesomium.Windows.Forms
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Windows.Forms;
    using Awesomium.Core;

    public class WebControl : Control
    {
        private readonly TextBox text = new TextBox();

        public WebControl(IContainer container)
        {
            container.Add(this);
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Dock = DockStyle.Fill;
            Controls.Add(text);
        }

        public Uri Source { get; set; }

        public event DocumentReadyEventHandler DocumentReady;
        public event FrameEventHandler LoadingFrameComplete;
        public event ShowCreatedWebViewEventHandler ShowCreatedWebView;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke(new MethodInvoker(Load));
        }

        // Loads Source once the window and its children exist, as the engine would after the control is shown.
        private void Load()
        {
            string page;
            try
            {
                page = new WebClient().DownloadString(Source);
            }
            catch (WebException ex)
            {
                text.Text = "Could not load " + Source + ": " + ex.Message;
                return;
            }
            text.Text = page.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine;
            LoadingFrameComplete?.Invoke(this, new FrameEventArgs { IsMainFrame = true });
            DocumentReady?.Invoke(this, new UrlEventArgs());
        }

        public void ExecuteJavascript(string script)
        {
            text.AppendText(script + Environment.NewLine);
            Console.WriteLine(script);
        }

        public JSValue CreateGlobalJavascriptObject(string name)
        {
            return new JSValue(new JSObject(name, AddButton));
        }

        private void AddButton(string caption, Action click)
        {
            Button button = new Button { Text = caption, Dock = DockStyle.Bottom };
            button.Click += (sender, e) => click();
            Controls.Add(button);
        }
    }
}
