// Stand-in for the maker's sign-in client (ni.auth.client). The device stand-in checks the user
// and password; the session rides on every request made through CreateWebRequest; permissions
// and the security status come from the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ni.auth.client
{
    public class Permission
    {
        public string Name { get; internal set; }
    }

    public class LoginCompletedEventArgs : EventArgs
    {
        public int Code { get; internal set; }
        public object UserState { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public class LogoutCompletedEventArgs : EventArgs
    {
        public int Code { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public IEnumerable<Permission> Permissions { get; internal set; }
    }

    public class NIAuthenticator
    {
        internal const string SessionHeader = "X-Session";
        private static readonly HttpClient Client = new HttpClient();
        private readonly Uri _service;
        private string _session;

        public enum BackendSecurityStatus
        {
            Disabled,
            Enabled,
            Open
        }

        public delegate void LoginCompletedEventHandler(object sender, LoginCompletedEventArgs e);
        public delegate void LogoutCompletedEventHandler(object sender, LogoutCompletedEventArgs e);
        public delegate void PermissionsChangedEventHandler(object sender, PermissionsChangedEventArgs e);

        public event LoginCompletedEventHandler LoginCompleted;
        public event LogoutCompletedEventHandler LogoutCompleted;
        public event PermissionsChangedEventHandler PermissionsChanged;

        /// <summary>Asks the device for its security status; one it can't tell counts as Enabled.</summary>
        private NIAuthenticator(Uri server)
        {
            _service = new Uri(server, "/LVWSAuthSvc/");
            Permissions = new Permission[0];
            try
            {
                string status = Client.GetStringAsync(new Uri(_service, "status")).GetAwaiter().GetResult();
                SecurityStatus = (BackendSecurityStatus)Enum.Parse(typeof(BackendSecurityStatus), status.Trim());
            }
            catch (Exception)
            {
                SecurityStatus = BackendSecurityStatus.Enabled;
            }
        }

        public static NIAuthenticator Instance { get; private set; }

        public static NIAuthenticator CreateInstance(Uri server)
        {
            Instance = new NIAuthenticator(server);
            return Instance;
        }

        public BackendSecurityStatus SecurityStatus { get; private set; }

        public IEnumerable<Permission> Permissions { get; private set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public WebRequest CreateWebRequest(Uri uri)
        {
            WebRequest request = WebRequest.Create(uri);
            string session = _session;
            if (session != null)
            {
                request.Headers[SessionHeader] = session;
            }
            return request;
        }

        /// <summary>Raises LoginCompleted with the device's HTTP code, then updates the permissions.</summary>
        public void LoginAsync(object userState)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "user", Username ?? "" }, { "password", Password ?? "" } });
            Task.Run(async () =>
            {
                var args = new LoginCompletedEventArgs { UserState = userState };
                try
                {
                    HttpResponseMessage response = await Send(HttpMethod.Post, "login", form);
                    args.Code = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        _session = (await response.Content.ReadAsStringAsync()).Trim();
                    }
                }
                catch (Exception ex)
                {
                    args.Error = ex;
                }
                LoginCompleted?.Invoke(this, args);
                if (args.Code == 200)
                {
                    await RefreshPermissions();
                }
            });
        }

        /// <summary>Ends the session on the device, then updates the permissions.</summary>
        public void LogoutAsync()
        {
            Task.Run(async () =>
            {
                var args = new LogoutCompletedEventArgs();
                try
                {
                    HttpResponseMessage response = await Send(HttpMethod.Post, "logout", null);
                    args.Code = (int)response.StatusCode;
                    _session = null;
                }
                catch (Exception ex)
                {
                    args.Error = ex;
                }
                LogoutCompleted?.Invoke(this, args);
                await RefreshPermissions();
            });
        }

        public void UpdatePermissions()
        {
            Task.Run(RefreshPermissions);
        }

        /// <summary>Forgets the session here, without asking the device.</summary>
        public void RevokeSession()
        {
            _session = null;
            Permissions = new Permission[0];
        }

        private async Task RefreshPermissions()
        {
            try
            {
                HttpResponseMessage response = await Send(HttpMethod.Get, "permissions", null);
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync();
                Permissions = text.Split('\n').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => new Permission { Name = p }).ToList();
            }
            catch (Exception)
            {
                return;
            }
            PermissionsChanged?.Invoke(this, new PermissionsChangedEventArgs { Permissions = Permissions });
        }

        private Task<HttpResponseMessage> Send(HttpMethod method, string action, HttpContent content)
        {
            var message = new HttpRequestMessage(method, new Uri(_service, action)) { Content = content };
            string session = _session;
            if (session != null)
            {
                message.Headers.Add(SessionHeader, session);
            }
            return Client.SendAsync(message);
        }
    }
}
