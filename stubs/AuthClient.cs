// Stand-in for the session authenticator client library (ni.auth.client): only the members that src/ and
// the host call. It logs in and out of the target's web server, reads the session's permissions and
// encrypts with AES. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ni.auth.client
{
    /// <summary>
    /// A named permission; two are equal when their names are.
    /// </summary>
    public class Permission
    {
        public Permission(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            Permission other = obj as Permission;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
    }

    /// <summary>
    /// The outcome of an operation on the target's web server.
    /// </summary>
    public class OpCompletedEventArgs<T> : EventArgs
    {
        public OpCompletedEventArgs(HttpStatusCode code, T data, object userState)
        {
            Code = code;
            Data = data;
            UserState = userState;
        }

        public HttpStatusCode Code { get; private set; }

        public T Data { get; private set; }

        public object UserState { get; private set; }
    }

    public class LoginCompletedEventArgs : OpCompletedEventArgs<object>
    {
        public LoginCompletedEventArgs(HttpStatusCode code)
            : base(code, null, null)
        {
        }
    }

    public class LogoutCompletedEventArgs : OpCompletedEventArgs<object>
    {
        public LogoutCompletedEventArgs(HttpStatusCode code)
            : base(code, null, null)
        {
        }
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public PermissionsChangedEventArgs(Permission[] permissions)
        {
            Permissions = permissions;
        }

        public Permission[] Permissions { get; private set; }
    }

    /// <summary>
    /// A session with the target's web server.
    /// </summary>
    public class NIAuthenticator
    {
        /// <summary>
        /// Thrown when UpdatePermissions is called while an update is in flight.
        /// </summary>
        public class OperationInProgressException : Exception
        {
        }

        /// <summary>
        /// Thrown when an operation fails, with the HTTP status of the failure.
        /// </summary>
        public class OperationFailedException : Exception
        {
            public OperationFailedException(HttpStatusCode code, string message)
                : base(message)
            {
                Code = code;
            }

            public HttpStatusCode Code { get; private set; }
        }

        private const int KeyIterations = 1000;
        private static readonly HttpClient _client = new HttpClient(new HttpClientHandler { UseCookies = false });
        private readonly object _sync = new object();
        private bool _updatingPermissions;

        /// <summary>
        /// Creates an anonymous authenticator for the host.
        /// </summary>
        public NIAuthenticator(Uri host)
        {
            Host = host;
            Permissions = new Permission[0];
        }

        /// <summary>
        /// Restores a session. The cookie is "name=value", followed in Netscape format by "; attribute"
        /// parts. Throws when the cookie has no name=value or the salt or key is not base64.
        /// </summary>
        public NIAuthenticator(Uri host, string cookie, bool isNetscapeFormat, string username, string password, string base64Salt, string base64Key)
            : this(host)
        {
            SessionCookie = ParseCookie(isNetscapeFormat ? cookie.Split(';')[0] : cookie);
            Username = username;
            Password = password;
            Salt = base64Salt == null ? null : Convert.FromBase64String(base64Salt);
            Key = base64Key == null ? null : Convert.FromBase64String(base64Key);
        }

        /// <summary>
        /// Gets or sets the shared authenticator that a hosting program installs.
        /// </summary>
        public static NIAuthenticator Instance { get; set; }

        public Uri Host { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public Cookie SessionCookie { get; private set; }

        public byte[] Salt { get; private set; }

        public byte[] Key { get; private set; }

        public byte[] EncryptKey { get; private set; }

        /// <summary>
        /// Gets the permissions last received for the session.
        /// </summary>
        public Permission[] Permissions { get; private set; }

        public event EventHandler<PermissionsChangedEventArgs> PermissionsChanged;

        public event EventHandler<LoginCompletedEventArgs> LoginCompleted;

        public event EventHandler<LogoutCompletedEventArgs> LogoutCompleted;

        /// <summary>
        /// Reads the session's permissions in the background and raises PermissionsChanged.
        /// </summary>
        public void UpdatePermissions()
        {
            lock (_sync)
            {
                if (_updatingPermissions)
                    throw new OperationInProgressException();
                _updatingPermissions = true;
            }

            Task.Run(async () =>
            {
                Permission[] permissions = null;
                try
                {
                    HttpResponseMessage response = await SendAsync(HttpMethod.Get, "login", null);
                    string body = await response.Content.ReadAsStringAsync();
                    permissions = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(name => new Permission(name)).ToArray();
                }
                finally
                {
                    _updatingPermissions = false;
                }

                Permissions = permissions;
                if (PermissionsChanged != null)
                    PermissionsChanged(this, new PermissionsChangedEventArgs(permissions));
            });
        }

        /// <summary>
        /// Logs in in the background; keeps the session on success and raises LoginCompleted.
        /// </summary>
        public void Login(string username, string password)
        {
            Task.Run(async () =>
            {
                FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username }, { "password", password } });
                HttpResponseMessage response = await SendAsync(HttpMethod.Post, "login", form);
                if (response.IsSuccessStatusCode)
                {
                    string[] saltAndKey = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.TrimEntries);
                    SessionCookie = ParseCookie(response.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
                    Username = username;
                    Password = password;
                    Salt = Convert.FromBase64String(saltAndKey[0]);
                    Key = Convert.FromBase64String(saltAndKey[1]);
                }

                if (LoginCompleted != null)
                    LoginCompleted(this, new LoginCompletedEventArgs(response.StatusCode));
            });
        }

        /// <summary>
        /// Logs out in the background; drops the session and raises LogoutCompleted.
        /// </summary>
        public void Logout()
        {
            Task.Run(async () =>
            {
                HttpResponseMessage response = await SendAsync(HttpMethod.Post, "logout", null);
                SessionCookie = null;
                Username = null;
                Password = null;
                Salt = null;
                Key = null;

                if (LogoutCompleted != null)
                    LogoutCompleted(this, new LogoutCompletedEventArgs(response.StatusCode));
            });
        }

        /// <summary>
        /// Creates an HTTP request to the URI that carries the session cookie.
        /// </summary>
        public WebRequest CreateWebRequest(Uri uri)
        {
            WebRequest request = WebRequest.Create(uri);
            if (SessionCookie != null)
                request.Headers[HttpRequestHeader.Cookie] = SessionCookie.ToString();
            return request;
        }

        public static void Encrypt(byte[] key, byte[] data, out byte[] result)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                result = aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
            }
        }

        public static void Decrypt(byte[] key, byte[] data, out byte[] result)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                int ivLength = aes.BlockSize / 8;
                result = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
            }
        }

        /// <summary>
        /// Makes the encryption key from the session's key and salt in the background.
        /// </summary>
        public IAsyncResult BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            Task<byte[]> task = Task.Factory.StartNew(taskState =>
            {
                if (Key == null)
                    throw new OperationFailedException(HttpStatusCode.Unauthorized, "The session has no key.");
                EncryptKey = Rfc2898DeriveBytes.Pbkdf2(Key, Salt ?? new byte[0], KeyIterations, HashAlgorithmName.SHA256, 32);
                return EncryptKey;
            }, state);
            return ContinueWith(task, callback);
        }

        public byte[] EndOpenEncryptKey(IAsyncResult asyncResult)
        {
            return ((Task<byte[]>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Drops the encryption key in the background.
        /// </summary>
        public IAsyncResult BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            Task task = Task.Factory.StartNew(taskState => EncryptKey = null, state);
            return ContinueWith(task, callback);
        }

        public void EndCloseEncryptKey(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        private static Task ContinueWith(Task task, AsyncCallback callback)
        {
            if (callback != null)
                task.ContinueWith(finished => callback(finished));
            return task;
        }

        private static Cookie ParseCookie(string nameAndValue)
        {
            string[] parts = nameAndValue.Split('=', 2);
            if (parts.Length != 2)
                throw new CookieException();
            return new Cookie(parts[0].Trim(), parts[1].Trim());
        }

        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, new Uri(Host, path)) { Content = content };
            if (SessionCookie != null)
                request.Headers.Add("Cookie", SessionCookie.ToString());
            return _client.SendAsync(request);
        }
    }
}
