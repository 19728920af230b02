/*
 * Gives each test its own copy of the device data folder under the temp path and a free loopback
 * port. It starts the stubs/Device process on them, and Open starts stubs/Browser against Url.
 * Both processes' stdout and stderr are gathered into lists by reader callbacks, under a lock on
 * each list. DeviceSaid searches all device lines on every check, while Expect reads Browser lines
 * strictly forward through _read. The constructor copies the data, picks the port, runs the
 * prepare callback and only then starts the device; Dispose kills both processes and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace WIFCore.Tests
{
    /// <summary>
    /// The device stand-in on a free loopback port with a data folder of the test's own, and the
    /// Browser against it, driven by typed commands.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private static readonly string Root = FindRoot();
        /// <summary>
        /// The folder above the test output folder names the build configuration. For example,
        /// ".../bin/Debug/net10.0/" trimmed to ".../bin/Debug/net10.0" has the parent "Debug", and
        /// the stubs are looked up under that same name.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        private readonly List<string> _output = new List<string>();
        private readonly List<string> _deviceOutput = new List<string>();
        private Process _device;
        private Process _browser;
        /// <summary>
        /// Index of the next Browser line that Expect has not consumed yet.
        /// </summary>
        private int _read;

        public Session(Action<Session> prepare = null)
        {
            Data = Path.Combine(Path.GetTempPath(), "wif-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Root, "stubs/Device/bin", Configuration, "net10.0/data"), Data);
            Port = FreePort();
            // Runs with Data and Port already set but before the device starts, so the files and
            // RebootSeconds it changes are what the device starts with.
            prepare?.Invoke(this);
            StartDevice();
        }

        public void StartDevice()
        {
            lock (_deviceOutput)
            {
                // Clearing the output means a later DeviceSaid, "listening" included, only matches
                // lines from this start of the device.
                _deviceOutput.Clear();
            }
            _device = Start("stubs/Device", "--port " + Port + " --root " + Data + " --reboot-seconds " + RebootSeconds, _deviceOutput);
            DeviceSaid("listening");
        }

        /// <summary>Waits until the device has printed a line with the text.</summary>
        public void DeviceSaid(string text, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Lines printed before the call count too, and one line can satisfy several waits.
            while (!Lines(_deviceOutput).Any(l => l.Contains(text)))
            {
                Assert.True(DateTime.Now < end, "The device did not say \"" + text + "\":\n" + string.Join("\n", Lines(_deviceOutput)));
                Thread.Sleep(50);
            }
        }

        private static List<string> Lines(List<string> output)
        {
            lock (output)
            {
                // Works on a copy taken under the lock, because the reader callbacks keep adding
                // lines.
                return output.ToList();
            }
        }

        public void StopDevice()
        {
            // Kill(true) also ends the process's child processes.
            _device.Kill(true);
            _device.WaitForExit();
        }

        public string Data { get; private set; }
        public int Port { get; private set; }
        public int RebootSeconds { get; set; } = 2;

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/WIF/"; }
        }

        /// <summary>Starts the Browser; a query string goes after the URL, then "Key=Value" and options.</summary>
        public Session Open(string query = "", string arguments = "")
        {
            _browser = Start("stubs/Browser", "\"" + Url + query + "\" " + arguments, _output);
            return this;
        }

        public void Send(string command)
        {
            _browser.StandardInput.WriteLine(command);
        }

        /// <summary>Waits for a printed line that contains the text, after the lines already read.</summary>
        public string Expect(string text, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                lock (_output)
                {
                    // Lines that do not match are consumed too: _read moves past them, and a later
                    // Expect never sees them again. A match returns that line and moves _read one
                    // past it.
                    for (; _read < _output.Count; _read++)
                    {
                        if (_output[_read].Contains(text))
                        {
                            return _output[_read++];
                        }
                    }
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("No line with \"" + text + "\" in:\n" + All());
        }

        public string All()
        {
            lock (_output)
            {
                // Returns every Browser line, whatever _read says.
                return string.Join("\n", _output);
            }
        }

        /// <summary>The page as "show" prints it.</summary>
        public string Show()
        {
            Send("show");
            var lines = new List<string>();
            string line;
            // Expect("") matches any line, so this takes the next unread lines one by one until
            // the "---" that ends the page. Lines printed earlier and not yet consumed land in the
            // page text as well.
            while ((line = Expect("")) != "---")
            {
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>Shows the page until it holds every one of the texts.</summary>
        public string ShowUntil(params string[] texts)
        {
            // Polls every 200 ms for up to 15 seconds; Assert.All then names each text that is
            // still missing.
            DateTime end = DateTime.Now.AddSeconds(15);
            string page = Show();
            while (!texts.All(page.Contains) && DateTime.Now < end)
            {
                Thread.Sleep(200);
                page = Show();
            }
            Assert.All(texts, t => Assert.Contains(t, page));
            return page;
        }

        /// <summary>The number that show gives the first element whose line holds the text.</summary>
        public static string Number(string page, string text)
        {
            // The number is the first space-separated word of the line; First throws if no line
            // holds the text.
            return page.Split('\n').First(l => l.Contains(text)).Split(' ')[0];
        }

        public XDocument Load(string file)
        {
            return XDocument.Load(Path.Combine(Data, file));
        }

        public void Save(XDocument document, string file)
        {
            document.Save(Path.Combine(Data, file));
        }

        /// <summary>Edits the device's settings file before the device starts.</summary>
        public void Device(Action<XElement> edit)
        {
            XDocument device = Load("device.xml");
            edit(device.Root);
            Save(device, "device.xml");
        }

        public void Dispose()
        {
            // _browser is null when Open was never called. An InvalidOperationException from Kill
            // is ignored so that cleanup still deletes the folder.
            foreach (Process process in new[] { _browser, _device }.Where(p => p != null))
            {
                try
                {
                    process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
            }
            Directory.Delete(Data, true);
        }

        private static Process Start(string project, string arguments, List<string> output)
        {
            // For example, "stubs/Device" gives
            // Root/stubs/Device/bin/<Configuration>/net10.0/Device.dll, which is run with dotnet.
            string dll = Path.Combine(Root, project, "bin", Configuration, "net10.0", Path.GetFileName(project) + ".dll");
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            Process process = Process.Start(info);
            // A null Data marks the end of the stream and is not added.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            // Reading starts only after the handlers are attached, so no early line is lost.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so that the device
            // can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the source, creating the folders it needs.
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until one holds WIFCore.slnx.
            while (!File.Exists(Path.Combine(directory.FullName, "WIFCore.slnx")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }
}
