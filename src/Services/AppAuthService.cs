/*
 * Signs the user in to a remote account API and keeps the resulting session in memory and, when
 * asked, in an encrypted file. Login posts a form with the username and password, and
 * VerifySession posts the saved employee id and token as JSON. Both paths send the reply through
 * ParseLoginResponse to build an AppLoginSession. Each successful call sets CurrentSession and
 * _lastVerifiedUtc, which EnsureCurrentSession reads to skip server checks for a while. The saved
 * file holds JSON encrypted with DPAPI for the current Windows user, and SessionLock serialises
 * its reads, writes and deletes. LogoutLocal clears memory and file together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraroLio.Services
{
    public static class AppAuthService
    {
        // DRAROLIO_API_BASE points the client at another account server, such as a test one.
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRAROLIO_API_BASE") ?? "https://api.diag.example/public/";
        /// <summary>
        /// Both endpoint URLs are fixed when the type initialises, so changing the environment
        /// variable after first use has no effect.
        /// </summary>
        private static readonly string LoginUrl = BaseUrl + "api.php?action=app_login";
        private static readonly string AutoLoginUrl = BaseUrl + "api.php?action=auto_login";
        /// <summary>
        /// Seconds during which EnsureCurrentSession trusts the last successful server check
        /// instead of calling the server again.
        /// </summary>
        private const int SessionVerifyCacheSeconds = 300;

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Guards only the saved-file operations; CurrentSession and _lastVerifiedUtc are assigned
        /// outside it.
        /// </summary>
        private static readonly object SessionLock = new object();
        private static AppLoginSession _currentSession;
        /// <summary>
        /// MinValue means no check has succeeded, so the elapsed-time test in EnsureCurrentSession
        /// always falls through to the server.
        /// </summary>
        private static DateTime _lastVerifiedUtc = DateTime.MinValue;

        public static AppLoginSession CurrentSession
        {
            get { return _currentSession; }
            private set { _currentSession = value; }
        }

        /// <summary>
        /// Recomputed on each access as LocalApplicationData\DraroLio\app_login.dat. VerifySession
        /// re-saves only when this file exists, so its presence is what keeps "remember login" in
        /// effect.
        /// </summary>
        private static string SessionPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "DraroLio", "app_login.dat");
            }
        }

        /// <summary>
        /// Reads the file rather than CurrentSession and gives "" when there is no file or it
        /// cannot be read.
        /// </summary>
        public static string GetSavedUsername()
        {
            AppLoginSession session = LoadSavedSession();
            return session == null ? "" : session.Username;
        }

        /// <summary>
        /// Checks run in a fixed order: a missing or incomplete session, then local expiry (which
        /// logs out), then the cache window, then a server check. A server rejection logs out, but
        /// a network exception only returns a failure and keeps the session.
        /// </summary>
        public static AppAuthResult EnsureCurrentSession(bool forceServerVerify)
        {
            AppLoginSession session = CurrentSession;
            if (session == null || session.EmployeeId <= 0 || string.IsNullOrEmpty(session.LoginToken))
            {
                return Fail("未登录");
            }

            if (IsTokenExpired(session.TokenExpire))
            {
                LogoutLocal();
                return Fail("登录已过期，请重新登录");
            }

            // Example: the last success was 120 seconds ago and no check is forced, so this
            // returns success with no request; at 300 seconds or more it goes to the server.
            if (!forceServerVerify && (DateTime.UtcNow - _lastVerifiedUtc).TotalSeconds < SessionVerifyCacheSeconds)
            {
                return new AppAuthResult { Success = true, Message = "已登录", Session = session };
            }

            return VerifySession(session, true);
        }

        /// <summary>
        /// Starts from the saved file instead of memory, so it can restore a session at startup; on
        /// success VerifySession installs it as CurrentSession.
        /// </summary>
        public static AppAuthResult TryAutoLogin()
        {
            AppLoginSession session = LoadSavedSession();
            if (session == null || session.EmployeeId <= 0 || string.IsNullOrEmpty(session.LoginToken))
            {
                return Fail("未保存登录信息");
            }

            return VerifySession(session, true);
        }

        /// <summary>
        /// Both callers here pass clearOnFailure as true, so an expired token or a server rejection
        /// also deletes the saved file.
        /// </summary>
        private static AppAuthResult VerifySession(AppLoginSession session, bool clearOnFailure)
        {
            if (session == null || session.EmployeeId <= 0 || string.IsNullOrEmpty(session.LoginToken))
            {
                return Fail("未保存登录信息");
            }

            // Expiry is checked locally first, so a token known to be stale never reaches the
            // server.
            if (IsTokenExpired(session.TokenExpire))
            {
                if (clearOnFailure) LogoutLocal();
                return Fail("登录已过期，请重新登录");
            }

            try
            {
                EnsureTls();
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["employee_id"] = session.EmployeeId;
                payload["login_token"] = session.LoginToken;

                string json = PostJson(AutoLoginUrl, Serializer.Serialize(payload));
                // The auto-login reply has the same shape as the login reply, so the same parser
                // builds the new session.
                AppAuthResult result = ParseLoginResponse(json, "自动登录失败");
                if (result.Success)
                {
                    // A successful check refreshes the saved file, where one is kept, with the
                    // data the server returned, which may include a refreshed token or expiry.
                    if (File.Exists(SessionPath)) SaveSession(result.Session);
                    // CurrentSession is replaced only after the optional save, and the timestamp
                    // restarts the cache window that EnsureCurrentSession uses.
                    CurrentSession = result.Session;
                    _lastVerifiedUtc = DateTime.UtcNow;
                }
                else if (clearOnFailure)
                {
                    LogoutLocal();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Catches transport errors and JSON that cannot be deserialised. No logout happens
                // here, so a brief outage leaves the session intact.
                return Fail("自动登录失败：" + FriendlyError(ex));
            }
        }

        /// <summary>
        /// The username is trimmed but the password is sent as typed. Both are escaped with
        /// Uri.EscapeDataString so that "&amp;" or "=" inside them cannot split the form body.
        /// </summary>
        public static AppAuthResult Login(string username, string password, bool rememberLogin)
        {
            if (string.IsNullOrWhiteSpace(username)) return Fail("请输入 APP 账号");
            if (string.IsNullOrWhiteSpace(password)) return Fail("请输入密码");

            try
            {
                EnsureTls();
                string form = "username=" + Uri.EscapeDataString(username.Trim())
                    + "&password=" + Uri.EscapeDataString(password);
                string response = PostForm(LoginUrl, form);
                AppAuthResult result = ParseLoginResponse(response, "登录失败");
                if (result.Success)
                {
                    CurrentSession = result.Session;
                    _lastVerifiedUtc = DateTime.UtcNow;
                    // Turning "remember" off deletes any earlier file. Because VerifySession only
                    // rewrites a file that already exists, later checks do not recreate it.
                    if (rememberLogin) SaveSession(result.Session);
                    else DeleteSavedSession();
                }
                return result;
            }
            catch (Exception ex)
            {
                return Fail("登录失败：" + FriendlyError(ex));
            }
        }

        /// <summary>
        /// Clears only local state and makes no server call. Resetting _lastVerifiedUtc forces a
        /// server check for the next session.
        /// </summary>
        public static void LogoutLocal()
        {
            CurrentSession = null;
            _lastVerifiedUtc = DateTime.MinValue;
            DeleteSavedSession();
        }

        /// <summary>
        /// ContentLength counts UTF-8 bytes, not characters; a Chinese character takes 3 bytes, so
        /// a 2-character password adds 6 bytes before escaping expands it further.
        /// </summary>
        private static string PostForm(string url, string form)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(form);
            HttpWebRequest req = CreateRequest(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.ContentLength = bytes.Length;
            using (Stream reqStream = req.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }
            return ReadResponse(req);
        }

        /// <summary>
        /// Same as PostForm apart from the content type; the login token travels in the JSON body.
        /// </summary>
        private static string PostJson(string url, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            HttpWebRequest req = CreateRequest(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=UTF-8";
            req.ContentLength = bytes.Length;
            using (Stream reqStream = req.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }
            return ReadResponse(req);
        }

        /// <summary>
        /// Timeout limits the wait for the response and ReadWriteTimeout limits each stream read or
        /// write, both to 15 seconds. KeepAlive false closes the connection after every request.
        /// </summary>
        private static HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Accept = "application/json";
            req.UserAgent = "DraroLio/1.0";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.KeepAlive = false;
            return req;
        }

        /// <summary>
        /// GetResponse throws WebException on non-success HTTP statuses. Returning the error body
        /// lets ParseLoginResponse show the server's own JSON message. The bare throw keeps the
        /// original stack when there is no body.
        /// </summary>
        private static string ReadResponse(HttpWebRequest req)
        {
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                string body = ReadErrorBody(ex);
                if (!string.IsNullOrEmpty(body)) return body;
                throw;
            }
        }

        /// <summary>
        /// Disposes ex.Response after reading it. A missing response or any read failure gives "",
        /// which makes ReadResponse rethrow.
        /// </summary>
        private static string ReadErrorBody(WebException ex)
        {
            try
            {
                if (ex.Response == null) return "";
                using (WebResponse resp = ex.Response)
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Success needs a truthy "success" and an object "data", and then an employee_id above 0
        /// and a non-empty login_token. A top-level JSON array fails the cast and is reported as a
        /// format error, while malformed JSON throws to the caller.
        /// </summary>
        private static AppAuthResult ParseLoginResponse(string response, string fallback)
        {
            if (string.IsNullOrWhiteSpace(response)) return Fail(fallback + "：服务器无返回");

            Dictionary<string, object> dict = Serializer.DeserializeObject(response) as Dictionary<string, object>;
            if (dict == null) return Fail(fallback + "：返回格式异常");

            bool success = BoolValue(dict, "success");
            string message = StringValue(dict, "message");
            Dictionary<string, object> data = DictValue(dict, "data");

            if (!success || data == null)
            {
                // The server's message is preferred; the caller's fallback is used only when the
                // message is missing or empty.
                if (string.IsNullOrEmpty(message)) message = fallback;
                return Fail(message);
            }

            AppLoginSession session = new AppLoginSession();
            session.EmployeeId = IntValue(data, "employee_id");
            session.Username = StringValue(data, "username");
            session.EmployeeName = StringValue(data, "employee_name");
            session.Department = StringValue(data, "department");
            session.District = StringValue(data, "district");
            session.LoginToken = StringValue(data, "login_token");
            session.TokenExpire = StringValue(data, "token_expire");

            if (session.EmployeeId <= 0 || string.IsNullOrEmpty(session.LoginToken))
            {
                return Fail("登录成功但服务器未返回有效令牌");
            }

            return new AppAuthResult
            {
                Success = true,
                Message = string.IsNullOrEmpty(message) ? "登录成功" : message,
                Session = session
            };
        }

        /// <summary>
        /// Null fields are stored as "", and saved_at is local time in sortable "s" format, which
        /// LoadSavedSession does not read back. CurrentUser scope means only the same Windows user
        /// can decrypt the file.
        /// </summary>
        private static void SaveSession(AppLoginSession session)
        {
            if (session == null) return;
            lock (SessionLock)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["employee_id"] = session.EmployeeId;
                dict["username"] = session.Username ?? "";
                dict["employee_name"] = session.EmployeeName ?? "";
                dict["department"] = session.Department ?? "";
                dict["district"] = session.District ?? "";
                dict["login_token"] = session.LoginToken ?? "";
                dict["token_expire"] = session.TokenExpire ?? "";
                dict["saved_at"] = DateTime.Now.ToString("s");

                string dir = Path.GetDirectoryName(SessionPath);
                Directory.CreateDirectory(dir);

                byte[] plain = Encoding.UTF8.GetBytes(Serializer.Serialize(dict));
                byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllText(SessionPath, Convert.ToBase64String(encrypted), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Any failure (bad base64, decryption under another user, or JSON that is not an object)
        /// gives null, so a damaged file acts like no file. The file is left in place.
        /// </summary>
        private static AppLoginSession LoadSavedSession()
        {
            lock (SessionLock)
            {
                try
                {
                    if (!File.Exists(SessionPath)) return null;
                    string base64 = File.ReadAllText(SessionPath, Encoding.UTF8).Trim();
                    if (base64.Length == 0) return null;

                    byte[] encrypted = Convert.FromBase64String(base64);
                    byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    object obj = Serializer.DeserializeObject(Encoding.UTF8.GetString(plain));
                    Dictionary<string, object> dict = obj as Dictionary<string, object>;
                    if (dict == null) return null;

                    return new AppLoginSession
                    {
                        EmployeeId = IntValue(dict, "employee_id"),
                        Username = StringValue(dict, "username"),
                        EmployeeName = StringValue(dict, "employee_name"),
                        Department = StringValue(dict, "department"),
                        District = StringValue(dict, "district"),
                        LoginToken = StringValue(dict, "login_token"),
                        TokenExpire = StringValue(dict, "token_expire")
                    };
                }
                catch
                {
                    return null;
                }
            }
        }

        private static void DeleteSavedSession()
        {
            lock (SessionLock)
            {
                try
                {
                    // Errors from the delete are swallowed, so logout still finishes if the file
                    // is locked.
                    if (File.Exists(SessionPath)) File.Delete(SessionPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// An empty or unparseable expiry counts as not expired. The 5-minute margin expires tokens
        /// early: one ending at 10:03 is expired at 10:00 because 10:03 &lt;= 10:05.
        /// </summary>
        private static bool IsTokenExpired(string tokenExpire)
        {
            DateTime expire;
            if (!TryParseExpire(tokenExpire, out expire)) return false;
            return expire <= DateTime.Now.AddMinutes(5);
        }

        private static bool TryParseExpire(string text, out DateTime expire)
        {
            expire = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(text)) return false;

            long unix;
            if (long.TryParse(text.Trim(), out unix))
            {
                // 兼容可能返回的秒级或毫秒级时间戳
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Example: 1700000000 exceeds 1e9 but not 1e11, so it is read as seconds, while
                // 1700000000000 is read as milliseconds. Values at or below 1e9 leave MinValue and
                // return false.
                if (unix > 100000000000L) expire = epoch.AddMilliseconds(unix).ToLocalTime();
                else if (unix > 1000000000L) expire = epoch.AddSeconds(unix).ToLocalTime();
                return expire != DateTime.MinValue;
            }

            // Parsed with the current culture; text without an offset is compared against
            // DateTime.Now as local time.
            return DateTime.TryParse(text, out expire);
        }

        private static Dictionary<string, object> DictValue(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return null;
            return value as Dictionary<string, object>;
        }

        private static string StringValue(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value);
        }

        /// <summary>
        /// JavaScriptSerializer yields int, long or decimal for numbers, and Convert.ToInt32
        /// handles them. Overflow or non-numeric text falls to TryParse, so "abc" gives 0.
        /// </summary>
        private static int IntValue(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return 0;
            try { return Convert.ToInt32(value); }
            catch
            {
                int parsed;
                return int.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
            }
        }

        private static bool BoolValue(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            string s = Convert.ToString(value);
            // A numeric 1 becomes "1" and counts as true, while 0, "yes" or any other text is
            // false.
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static AppAuthResult Fail(string message)
        {
            return new AppAuthResult { Success = false, Message = message };
        }

        /// <summary>
        /// Three common network statuses get short user-facing messages; everything else shows the
        /// exception's own message.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            WebException web = ex as WebException;
            if (web != null)
            {
                if (web.Status == WebExceptionStatus.Timeout) return "连接服务器超时";
                if (web.Status == WebExceptionStatus.NameResolutionFailure) return "无法解析服务器地址";
                if (web.Status == WebExceptionStatus.ConnectFailure) return "无法连接服务器";
            }
            return ex.Message;
        }

        private static void EnsureTls()
        {
            try
            {
                // Sets a process-wide setting, so it affects every later HttpWebRequest in the
                // process. Any exception from setting it is ignored and the request goes ahead.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch { }
        }
    }
}
