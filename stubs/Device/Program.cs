// Stand-in for the device's web server: serves the app's services (extension list and changes,
// device details, ping, restart), what the sign-in and system-API stand-ins ask for, and the
// files of its data folder, on 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace Device
{
    internal sealed class Program
    {
        private readonly string _root;
        private readonly int _port;
        private readonly int _rebootSeconds;
        private readonly XElement _device;
        private readonly XDocument _extensions;
        private readonly ConcurrentDictionary<string, XElement> _sessions = new ConcurrentDictionary<string, XElement>();
        private HttpListener _listener;

        private Program(string root, int port, int rebootSeconds)
        {
            _root = Path.GetFullPath(root);
            _port = port;
            _rebootSeconds = rebootSeconds;
            _device = XElement.Load(Path.Combine(_root, "device.xml"));
            _extensions = XDocument.Load(Path.Combine(_root, "extensions.xml"));
        }

        private static int Main(string[] args)
        {
            int port = 8080, rebootSeconds = 10;
            string root = Path.Combine(AppContext.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--root": root = args[i + 1]; break;
                    case "--reboot-seconds": rebootSeconds = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: Device --port N [--root <data folder>] [--reboot-seconds N]");
                        return 2;
                }
            }
            new Program(root, port, rebootSeconds).Start();
            Console.WriteLine("Device listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private string Security
        {
            get { return (string)_device.Attribute("Security"); }
        }

        private void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Start();
            _listener = listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        /// <summary>The restart: the device answers, refuses connections for a while, then serves again.</summary>
        private void Reboot()
        {
            // Only the listener stops and the sessions are dropped, so clients are refused for the
            // set number of seconds. The process and the device and extension data it loaded stay
            // as they were, whereas the real restart service restarts the whole target.
            Console.WriteLine("Device restarting for " + _rebootSeconds + " s");
            _listener.Stop();
            _sessions.Clear();
            Task.Delay(TimeSpan.FromSeconds(_rebootSeconds)).ContinueWith(_ =>
            {
                Start();
                Console.WriteLine("Device back");
            });
        }

        /// <summary>Every permission the device knows: its users' and its extensions'.</summary>
        private IEnumerable<string> AllPermissions()
        {
            return _device.Descendants("User").SelectMany(UserPermissions)
                .Concat(_extensions.Descendants("Permission").Select(p => p.Value.Trim())).Distinct();
        }

        private static IEnumerable<string> UserPermissions(XElement user)
        {
            return ((string)user.Attribute("Permissions") ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0);
        }

        /// <summary>With security Disabled a session holds every permission; else its user's.</summary>
        private IEnumerable<string> SessionPermissions(HttpListenerRequest request)
        {
            if (Security == "Disabled")
            {
                return AllPermissions();
            }
            XElement user;
            string session = request.Headers["X-Session"];
            return session != null && _sessions.TryGetValue(session, out user) ? UserPermissions(user) : new string[0];
        }

        private bool Refused(HttpListenerRequest request, string permission)
        {
            return Security == "Enabled" && !SessionPermissions(request).Contains(permission, StringComparer.OrdinalIgnoreCase);
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            int status = 200;
            string text = null;
            Action after = null;
            try
            {
                switch (request.HttpMethod + " " + path)
                {
                    case "GET /niwif/extensions":
                        lock (_extensions)
                        {
                            text = _extensions.ToString();
                        }
                        break;
                    case "GET /niwif/deviceinfo":
                        text = _device.Element("DeviceInfo").ToString();
                        break;
                    case "GET /niwif/ping":
                        text = "OK";
                        break;
                    case "POST /rtexecsvc/Reboot":
                        status = Refused(request, "Reboot") ? 403 : 200;
                        after = status == 200 ? Reboot : (Action)null;
                        break;
                    case "GET /LVWSAuthSvc/status":
                        text = Security;
                        break;
                    case "POST /LVWSAuthSvc/login":
                        var form = HttpUtility.ParseQueryString(body);
                        XElement user = _device.Descendants("User").FirstOrDefault(u => (string)u.Attribute("Name") == form["user"] && (string)u.Attribute("Password") == form["password"]);
                        status = user == null ? 401 : 200;
                        if (user != null)
                        {
                            text = Guid.NewGuid().ToString("N");
                            _sessions[text] = user;
                        }
                        break;
                    case "POST /LVWSAuthSvc/logout":
                        XElement ended;
                        _sessions.TryRemove(request.Headers["X-Session"] ?? "", out ended);
                        break;
                    case "GET /LVWSAuthSvc/permissions":
                        text = string.Join("\n", SessionPermissions(request));
                        break;
                    case "GET /sysapi/objects":
                        text = string.Join("\n\n", _device.Element("SystemApi").Elements("Object").Select(o =>
                            string.Join("\n", o.Elements("Property").Select(p => (string)p.Attribute("Tag") + "=" + (string)p.Attribute("Value")))));
                        break;
                    default:
                        if (request.HttpMethod == "POST" && path.StartsWith("/niwif/extensions/"))
                        {
                            status = ChangeExtension(request, Uri.UnescapeDataString(path.Substring("/niwif/extensions/".Length)), body);
                        }
                        else if (request.HttpMethod == "GET")
                        {
                            string file = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(path).TrimStart('/')));
                            if (file.StartsWith(_root + Path.DirectorySeparatorChar) && File.Exists(file))
                            {
                                byte[] data = File.ReadAllBytes(file);
                                context.Response.OutputStream.Write(data, 0, data.Length);
                            }
                            else
                            {
                                status = 404;
                            }
                        }
                        else
                        {
                            status = 405;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                status = 500;
                text = ex.Message;
            }
            Console.WriteLine(request.HttpMethod + " " + path + " " + status);
            context.Response.StatusCode = status;
            if (text != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
            after?.Invoke();
        }

        /// <summary>Sets an extension's IsEnabled from the form body "&amp;IsEnabled=True|False".</summary>
        private int ChangeExtension(HttpListenerRequest request, string directory, string body)
        {
            if (Refused(request, "ManageExtensions"))
            {
                return 403;
            }
            lock (_extensions)
            {
                XElement extension = _extensions.Root.Elements("Extension").FirstOrDefault(e => ((string)e.Element("Directory") ?? "").Trim() == directory);
                string value = HttpUtility.ParseQueryString(body)["IsEnabled"];
                bool enabled;
                if (extension == null || !bool.TryParse(value, out enabled))
                {
                    return extension == null ? 404 : 400;
                }
                extension.SetAttributeValue("IsEnabled", enabled ? "true" : "false");
                return 200;
            }
        }
    }
}
