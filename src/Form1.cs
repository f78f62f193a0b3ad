/*
 * Shows a launcher web page in an embedded Awesomium browser and brings the local client up to the
 * version published on a patch server, one version step at a time. When the page's document is
 * ready, a background worker fetches the remote version and host, then downloads, extracts and
 * copies each consecutive patch archive over the working directory, recording the new version
 * after each step. Status and version text in the page are set through script calls marshaled back
 * to the UI thread, and the page's launch button is enabled once patching finishes. Page script
 * calls a bound global object to start the client against the host the worker stored in server.
 */
namespace GarroVex
{
    using System;
    using Awesomium.Core;
    using System.ComponentModel;
    using System.Drawing;
    using System.Net;
    using System.Windows.Forms;
    using System.IO.Compression;
    using System.IO;

    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set by the worker from the second space-separated token of the remote version text and
        /// read by launch; it stays null until the worker gets that far, which SanitizeHost turns
        /// into an empty host.
        /// </summary>
        public string server;
        private Awesomium.Windows.Forms.WebControl webView;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        /// <summary>
        /// Recursively mirrors the source tree into the destination. With bOverwrite false,
        /// existing files are kept and only missing ones are copied.
        /// </summary>
        private static void CopyDirectory(string stSourcePath, string stDestPath, bool bOverwrite)
        {
            if (!Directory.Exists(stDestPath))
            {
                Directory.CreateDirectory(stDestPath);
                File.SetAttributes(stDestPath, File.GetAttributes(stSourcePath));
                // The folder is new, so nothing in it can be replaced, and passing true down makes
                // every subfolder copy unconditionally too.
                bOverwrite = true;
            }

            if (bOverwrite == true)
            {
                foreach (string childFile in Directory.GetFiles(stSourcePath))
                {
                    string childPath = Path.Combine(stDestPath, Path.GetFileName(childFile));
                    File.Copy(childFile, childPath, true);
                }
            }
            else
            {
                foreach (string childFile in Directory.GetFiles(stSourcePath))
                {
                    string childPath = Path.Combine(stDestPath, Path.GetFileName(childFile));
                    if (!File.Exists(childPath))
                    {
                        File.Copy(childFile, childPath, false);
                    }
                }
            }

            foreach (string childDirectory in Directory.GetDirectories(stSourcePath))
            {
                string childPath = Path.Combine(stDestPath, Path.GetFileName(childDirectory));
                CopyDirectory(childDirectory, childPath, bOverwrite);
            }
        }

        /// <summary>
        /// Reads the first four bytes of version.dat as an unsigned integer in machine byte order.
        /// A missing file gives 0, so a fresh install is patched starting with 0_to_1. A file
        /// shorter than four bytes makes BitConverter throw.
        /// </summary>
        private uint GetMabiVer()
        {
            string path = Directory.GetCurrentDirectory();
            String filename = "version.dat";

            if (File.Exists(filename))
            {
                byte[] bytes = File.ReadAllBytes(filename);
                return BitConverter.ToUInt32(bytes, 0);
            }
            else if (File.Exists(path + "\\" + filename))
            {
                byte[] bytes = File.ReadAllBytes(path + "\\" + filename);
                return BitConverter.ToUInt32(bytes, 0);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Keeps only letters, digits, dots, hyphens and colons, so spaces and quotes cannot split
        /// or extend the command-line argument the host is inserted into; for example "ab c;d"
        /// becomes "abcd".
        /// </summary>
        private static string SanitizeHost(string value)
        {
            if (value == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops a second DocumentReady from calling RunWorkerAsync again, which throws while the
        /// worker is busy. It is never reset, so one update run happens per form.
        /// </summary>
        public bool isUpdating = false;

        public Form1()
        {
            InitializeComponent();
            // These handlers are attached after InitializeComponent has set Source, and they drive
            // both the update run and the script binding.
            this.webView.DocumentReady += new DocumentReadyEventHandler(this.onDocumentReady);
            this.webView.LoadingFrameComplete += new FrameEventHandler(LoadingFramecompleted);
        }

        private System.ComponentModel.IContainer components = null;

        private void Form1_Load(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"whatever\"");
        }

        /// <summary>
        /// Recreates the global "jsobject" each time the main frame finishes loading and binds
        /// launch to it, so the page script can call back into the launcher.
        /// </summary>
        public void LoadingFramecompleted(object sender, FrameEventArgs e)
        {
            //check if completed frame is main frame
            if (!e.IsMainFrame) return;
            JSObject myObject = (JSObject)this.webView.CreateGlobalJavascriptObject("jsobject");
            //bind a method
            myObject.Bind(new JavascriptMethodHandler(launch));
        }

        public void onDocumentReady(object sender, UrlEventArgs e)
        {
            uint ver = GetMabiVer();
            this.webView.ExecuteJavascript("document.getElementById(\"version\").innerHTML = \"" + "Current version: " + ver.ToString() + "\"");
            this.webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"Checking for updates..\"");
            if (isUpdating == false)
            {
                isUpdating = true;
                this.backgroundWorker1.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Starts Client.exe from the working directory with the login and chat endpoints both set
        /// to the sanitized host, then kills the launcher's own process, so the handler does not
        /// return to the script.
        /// </summary>
        JSValue launch(Object sender, JavascriptMethodEventArgs e)
        {
            string host = SanitizeHost(server);
            System.Diagnostics.Process.Start("Client.exe", "code:1622 ver:200 logip:" + host + " logport:11000 chatip:" + host + " chatport:8002 setting:\"file://data/features.xml=Regular, Japan\"");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return "launched";
        }

        /// <summary>
        /// Runs on the worker thread. An exception from fetching or parsing the version text, or a
        /// non-web exception during a patch step, escapes to RunWorkerCompleted through e.Error.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            uint localVersion;

            localVersion = GetMabiVer();

            String online;
            using (WebClient webClient = new WebClient())
            {
                online = webClient.DownloadString("http://patches.example/patch/p.txt");
            }
            // Expects "version host" separated by one space. For "12 abc", fileVer is "12" and
            // server is "abc". Text with fewer than two tokens throws.
            String[] tokens = online.Split(' ');
            String fileVer = tokens[0];
            server = tokens[1];
           
            if (localVersion < Int32.Parse(fileVer))
            {
                //update!
                this.Invoke(new MethodInvoker(() => webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Not up to date! Looking for upgrade path from " + localVersion +
                    " to " + fileVer + "...\"")));

                // Holds the version already installed. Each iteration applies lastUpdated to
                // lastUpdated+1; for local 3 and remote 5, the loop runs twice and fetches 3_to_4
                // and then 4_to_5.
                UInt32 lastUpdated = localVersion;
                

                for (uint i = 1; i <= (Int32.Parse(fileVer) - localVersion); i++)
                {

                    uint nextVersion = lastUpdated + 1;
                    // Invoke blocks until the UI thread has run the delegate, so it reads
                    // lastUpdated before the increment further down.
                    this.Invoke(new MethodInvoker(delegate
                    {
                        webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Downloading patch: " + lastUpdated +
                        " to " + nextVersion + "...\"");
                    }));
                    string http = "http://patches.example/patch/" + lastUpdated.ToString() + "_to_" + nextVersion.ToString() + ".zip";
                    string loc = Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString() + ".zip";

                    using (WebClient webClient = new WebClient())
                    {
                        try
                        {
                            webClient.DownloadFile(http, loc);
                            // A leftover extraction folder is removed first because
                            // ExtractToDirectory throws when a file it would write already exists.
                            if (Directory.Exists(Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString())) Directory.Delete(Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString(), true);
                            ZipFile.ExtractToDirectory(loc, Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString());
                            File.Delete(loc);
                            // Overwrite is true so that patched files replace the installed ones.
                            CopyDirectory(Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString(), Directory.GetCurrentDirectory(), true);
                            Directory.Delete(Directory.GetCurrentDirectory() + "\\" + lastUpdated.ToString() + "_to_" + nextVersion.ToString(), true);
                        }
                        catch (System.Net.WebException)
                        {
                            // Only a WebException is handled here. The worker then stops, and
                            // version.dat keeps the last step that succeeded, so the next launch
                            // resumes from that version.
                            this.Invoke(new MethodInvoker(delegate
                            {
                                webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Update failed..." + "\"");
                            }));
                            return;
                        }
                    }
                    lastUpdated++;
                    // The version is persisted after every step rather than only at the end, so a
                    // failure later in the loop keeps this step's progress.
                    File.WriteAllBytes("version.dat", BitConverter.GetBytes(lastUpdated));
                    this.Invoke(new MethodInvoker(delegate
                    {
                        webView.ExecuteJavascript("document.getElementById(\"version\").innerHTML = \"" + "Current version: " + lastUpdated.ToString() + "\"");
                    }));
                }

                // Runs only once all steps have succeeded. It shows the final version and enables
                // the page's launch button.
                this.Invoke(new MethodInvoker(delegate
                {
                    webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Update successful!" + "\"");
                    webView.ExecuteJavascript("document.getElementById(\"version\").innerHTML = \"" + "Current version: " + lastUpdated.ToString() + "\"");
                    byte[] bytes = BitConverter.GetBytes(lastUpdated);
                    File.WriteAllBytes("version.dat", bytes);
                    webView.ExecuteJavascript("document.getElementById(\"launch\").disabled = false");
                }));

            }
            else
            {
                // Both calls block the worker until the UI thread has updated the page.
                this.Invoke(new MethodInvoker(() => webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Fully up to date!.." + "\"")));
                this.Invoke(new MethodInvoker(() => webView.ExecuteJavascript("document.getElementById(\"launch\").disabled = false")));
            }
        }

        /// <summary>
        /// Handles exceptions that DoWork did not catch itself. The event is raised on the thread
        /// that started the worker, here the UI thread, so no Invoke is needed.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                webView.ExecuteJavascript("document.getElementById(\"status\").innerHTML = \"" + "Update failed..." + "\"");
            }
        }

        private void Awesomium_Windows_Forms_WebControl_ShowCreatedWebView(object sender, ShowCreatedWebViewEventArgs e)
        {

        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size window with the browser filling it and pointing at the launcher
        /// page on the patch server, and attaches the worker's handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.webView = new Awesomium.Windows.Forms.WebControl(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Size = new System.Drawing.Size(736, 404);
            this.webView.Source = new System.Uri("http://patches.example/patch/launcher2.html", System.UriKind.Absolute);
            this.webView.TabIndex = 2;
            this.webView.ShowCreatedWebView += new Awesomium.Core.ShowCreatedWebViewEventHandler(this.Awesomium_Windows_Forms_WebControl_ShowCreatedWebView);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(736, 404);
            this.Controls.Add(this.webView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "GarroVex";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }
    }
}
