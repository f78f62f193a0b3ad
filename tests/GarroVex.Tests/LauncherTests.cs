/*
 * Each test gets a new temporary folder holding a game folder and a web root, plus a free loopback
 * port with a Python patch server listening on it. Run writes p.txt for the server to serve,
 * starts the built launcher under Mono in the game folder and reads its standard output line by
 * line, since every script the launcher runs in its page shows up there. Tests match those lines
 * and check the files left in the game folder; Dispose kills both processes and deletes the
 * folder.
 */
namespace GarroVex.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    // Runs the built launcher in a game folder of its own, against the patch server stand-in on a web root of its own.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Scripts the launcher prints on success and on failure; Read stops at them because the
        /// launcher keeps running afterwards.
        /// </summary>
        private const string Enabled = "document.getElementById(\"launch\").disabled = false";
        private const string Failed = "document.getElementById(\"status\").innerHTML = \"Update failed...\"";
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string game, patch;
        /// <summary>
        /// Collects standard error from both processes, where the server writes its request log;
        /// the lock is needed because lines arrive on other threads.
        /// </summary>
        private readonly StringBuilder errors = new StringBuilder();
        private readonly int port;
        private Process server, launcher;

        public LauncherTests()
        {
            game = Directory.CreateDirectory(Path.Combine(temp, "game")).FullName;
            patch = Directory.CreateDirectory(Path.Combine(temp, "web", "patch")).FullName;
            string repo = bin;
            // Walks up from the build output until a folder holds stubs/patch_server.py; TrimEnd
            // makes GetDirectoryName drop a whole folder rather than just a trailing slash.
            while (!File.Exists(Path.Combine(repo, "stubs", "patch_server.py")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            File.Copy(Path.Combine(repo, "patch", "launcher2.html"), Path.Combine(patch, "launcher2.html"));
            // Port 0 lets the OS pick a free port, which is released right away for the server to
            // take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Start("python3", "\"" + Path.Combine(repo, "stubs", "patch_server.py") + "\" \"" + Path.Combine(temp, "web") + "\" " + port, temp);
            // Polls until the server accepts connections: 100 failed tries with 100 ms sleeps
            // (about 10 s), after which the exception filter lets the error through and the test
            // fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private Process Start(string file, string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Lets Mono match paths regardless of case and backslash separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Routes the launcher's HTTP requests for any host to the local server; that is why
            // the logged request line carries a full URL.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            Process process = Process.Start(info);
            process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            return process;
        }

        // Runs the launcher and returns what it printed up to the first line that ends it (or to its end).
        private string Run(string pTxt, params string[] endLines)
        {
            File.WriteAllText(Path.Combine(patch, "p.txt"), pTxt);
            // The game folder is the working directory, so relative files such as version.dat
            // resolve there.
            launcher = Start("mono", "\"" + Path.Combine(bin, "GarroVex.exe") + "\"", game);
            return Read(endLines);
        }

        private string Read(params string[] endLines)
        {
            StringBuilder output = new StringBuilder();
            while (true)
            {
                var line = launcher.StandardOutput.ReadLineAsync();
                // Fails after a minute of silence instead of blocking forever, showing the output
                // so far.
                Assert.True(line.Wait(60000), "the launcher printed nothing for a minute:\n" + output);
                // A null line means standard output closed; the ending line is appended without a
                // newline so EndsWith checks work.
                if (line.Result == null || Array.IndexOf(endLines, line.Result) >= 0)
                {
                    return output.Append(line.Result).ToString();
                }
                output.AppendLine(line.Result);
            }
        }

        [Fact]
        public void StartShowsTheVersionAndFindsItUpToDate()
        {
            // version.dat holds the version as four bytes of an unsigned integer.
            File.WriteAllBytes(Path.Combine(game, "version.dat"), BitConverter.GetBytes(2u));
            string output = Run("2 127.0.0.1", Enabled);
            Assert.Matches("(?s)\"Current version: 2\".*\"Checking for updates..\".*\"Fully up to date!..\"", output);
            Assert.EndsWith(Enabled, output);
            Assert.Contains("\"GET http://patches.example/patch/launcher2.html HTTP/1.1\" 200", errors.ToString());
        }

        [Fact]
        public void UpdateAppliesEachPatchInTurn()
        {
            File.WriteAllText(Path.Combine(game, "a.txt"), "0");
            // A leftover 0_to_1 folder with stale content; the last assertion requires it to be
            // gone.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(game, "0_to_1")).FullName, "a.txt"), "0"); // left by an update that stopped
            // Arguments pair a path with its content; sub/b.txt is written by the first patch and
            // overwritten by the second.
            Zip("0_to_1", "a.txt", "1", "sub/b.txt", "1");
            Zip("1_to_2", "sub/b.txt", "2", "c.txt", "2");
            // No version.dat, so updating starts at 0; the trailing CRLF must be accepted.
            string output = Run("2 127.0.0.1\r\n", Enabled, Failed);
            Assert.Matches("(?s)\"Downloading patch: 0 to 1...\".*\"Current version: 1\".*\"Downloading patch: 1 to 2...\".*\"Update successful!\".*\"Current version: 2\"", output);
            Assert.EndsWith(Enabled, output);
            Assert.Equal(2u, BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(game, "version.dat")), 0));
            Assert.Equal("1", File.ReadAllText(Path.Combine(game, "a.txt")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(game, "sub", "b.txt")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(game, "c.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(game, "*_to_*"));
        }

        [Theory]
        [InlineData("1 127.0.0.1")] // 0_to_1.zip is missing
        [InlineData("1")] // p.txt names no host
        public void UpdateFailsWhenAPatchIsMissingOrPTxtIsMalformed(string pTxt)
        {
            string output = Run(pTxt, Enabled, Failed);
            Assert.EndsWith(Failed, output);
            Assert.DoesNotContain(Enabled, output);
            // A failed update must not record any version.
            Assert.False(File.Exists(Path.Combine(game, "version.dat")));
        }

        [Fact]
        public void LaunchStartsTheClientWithTheServerHostAndEnds()
        {
            File.Copy(Path.Combine(bin, "Client.exe"), Path.Combine(game, "Client.exe"));
            Run("0 127.0.0.1\r\n", Enabled);
            // Needs an X display and xdotool: it finds the window titled exactly GarroVex and
            // clicks 8 pixels above its bottom edge, where bound page methods are docked as
            // buttons.
            Process.Start("bash", "-c \"eval $(xdotool search --name ^GarroVex$ getwindowgeometry --shell); xdotool mousemove --window $WINDOW 100 $((HEIGHT-8)) click 1\"").WaitForExit();
            // With no end lines, this reads until the launcher's output closes; what is left must
            // be exactly the client's argument line.
            string output = Read();
            Assert.True(launcher.WaitForExit(10000));
            Assert.Equal("code:1622 ver:200 logip:127.0.0.1 logport:11000 chatip:127.0.0.1 chatport:8002 setting:file://data/features.xml=Regular, Japan", output.Trim());
        }

        private void Zip(string name, params string[] files)
        {
            string folder = Path.Combine(temp, name);
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, files[i])));
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            }
            // Entries are stored relative to the folder, so sub/b.txt unpacks into a subfolder.
            ZipFile.CreateFromDirectory(folder, Path.Combine(patch, name + ".zip"));
        }

        public void Dispose()
        {
            foreach (Process process in new[] { launcher, server })
            {
                // launcher stays null in a test that never called Run.
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            Directory.Delete(temp, true);
        }
    }
}
