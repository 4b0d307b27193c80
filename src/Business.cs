/*
 * Wraps a JSON-over-HTTPS backend: the constructor normalises a base address, Post sends one JSON
 * object and returns the reply's top-level object as a string dictionary, and the session methods
 * are built on Post. Login is sent without a token and checks the user id, account, token and
 * application settings before storing any of them. A failed check therefore leaves the earlier
 * session fields as they were. Later calls send the stored token as a bearer header. A 401 on such
 * a call, Clear or Logout drops the whole session, and server errors surface as ServiceError with
 * the server's machine code and a local message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace QuantumVault
{
    // 把服务稳定错误码保留为类型属性，避免依赖用户可见文案做关键判断。
    internal sealed class ServiceError : IOException
    {
        /// <summary>
        /// Holds the server's "error" value. It is empty when the error body could not be parsed,
        /// and null when it parsed but had no "error" key, because TryGetValue then writes null.
        /// </summary>
        internal readonly string Code;
        internal ServiceError(string code, string message, Exception inner) : base(message, inner) { Code = code; }
    }
    internal sealed class Business
    {
        private readonly Uri root;
        /// <summary>
        /// A null token means signed out, and Active is derived from it alone.
        /// </summary>
        private string token;
        internal string UserId { get; private set; }
        internal string Account { get; private set; }
        internal Dictionary<string, string> Sdk { get; private set; }
        internal bool Verified { get; private set; }
        internal bool Active { get { return token != null; } }
        /// <summary>
        /// Caps both the serialized request and the parsed response at 65536 characters.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
        internal Business(string address)
        {
            Uri uri;
            // Only absolute https addresses with no user info, query or fragment are accepted.
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new ArgumentException("请填写业务后台的 HTTPS 基础地址。");
            root = new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
        }
        /// <summary>
        /// The account must be 1 to 50 characters, all printable ASCII from '!' to '~' (no spaces).
        /// A missing key throws KeyNotFoundException from the indexer.
        /// </summary>
        internal static string AccountOf(Dictionary<string, string> data) { string value = data["account"]; if (string.IsNullOrEmpty(value) || value.Length > 50 || Array.Exists(value.ToCharArray(), c => c < '!' || c > '~')) throw new InvalidDataException("后台返回的入网账号无效。"); return value; }
        /// <summary>
        /// userId must be a hyphenated GUID, and it is re-emitted in lowercase canonical form.
        /// </summary>
        internal static string IdOf(Dictionary<string, string> data) { return Guid.ParseExact(data["userId"], "D").ToString("D"); }
        internal void Login(string email, string password, string code, string confirmPassword = null)
        {
            // With a code (signup), confirmPassword is sent too. Without one, only email and
            // password go out.
            var request = code != null ? new { email, password, code, confirmPassword } as object : new { email, password };
            var data = Post("login", request, false);
            var userId = IdOf(data); var account = AccountOf(data); var next = data["token"];
            // The token gets the same printable-ASCII rule as the account, with a 4096-character
            // cap.
            if (string.IsNullOrEmpty(next) || next.Length > 4096 || Array.Exists(next.ToCharArray(), c => c < '!' || c > '~')) throw new InvalidDataException("后台返回的会话凭据无效。");
            // Both settings must equal the fixed values this client expects, or no session state
            // is stored.
            if (data["appId"] != "YOUR_APP_ID" || data["qdnsUrl"] != "https://cmsp.zdxlz.com:8552") throw new InvalidDataException("业务后台返回的正式应用配置不匹配。");
            var bind = new Dictionary<string, string>();
            // A missing key throws KeyNotFoundException before any field is assigned.
            foreach (string key in new[] { "orgCode", "orgKey", "authCode", "appId", "qdnsUrl" })
                bind.Add(key, data[key]);
            // Activation is optional here, and any value other than "verified" means not verified.
            Verified = data.TryGetValue("activation", out var activation) && activation == "verified";
            // Every session field is assigned only after all checks have passed.
            Sdk = bind; UserId = userId; Account = account; token = next;
        }
        /// <summary>
        /// Reports an activation state and detail with the current token and takes the server's
        /// answer as the new Verified value. If the reply lacks "activation", Verified is left
        /// unchanged and KeyNotFoundException propagates.
        /// </summary>
        internal bool Observe(string activation, string detail)
        {
            var data = Post("report", new { activation, detail });
            Verified = data["activation"] == "verified";
            return Verified;
        }
        internal void Clear() { Verified = false; token = null; UserId = null; Account = null; Sdk = null; }
        /// <summary>
        /// The finally block clears local state even when the logout request throws, and that
        /// exception still propagates to the caller.
        /// </summary>
        internal void Logout() { try { if (Active) Post("logout", new { }); } finally { Clear(); } }
        /// <summary>
        /// Authenticated calls with no token fail before any network traffic.
        /// </summary>
        internal Dictionary<string, string> Post(string endpoint, object body, bool authenticated = true)
        {
            if (authenticated && !Active) throw new InvalidOperationException("请重新登录。");
            var request = (HttpWebRequest)WebRequest.Create(new Uri(root, endpoint));
            // Redirects are not followed, and both timeouts are 30 seconds.
            request.Method = "POST"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json";
            if (authenticated) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(body)); request.ContentLength = payload.Length;
            try
            {
                using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // 分块读取便于精确执行大小上限。
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new InvalidDataException("后台响应无效，操作已停止。");
                    var chunk = new byte[4096]; int read;
                    // The total is checked before each write. For example, 63000 buffered bytes
                    // plus a 4096-byte chunk exceeds 65536 and throws.
                    while ((read = input.Read(chunk, 0, chunk.Length)) != 0)
                    { if (memory.Length + read > 65536) throw new InvalidDataException("后台响应超过限制。"); memory.Write(chunk, 0, read); }
                    // The decoder throws on invalid UTF-8 instead of substituting characters.
                    var data = json.Deserialize<Dictionary<string, string>>(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                    if (data == null) throw new InvalidDataException("后台响应格式错误。"); return data;
                }
            }
            catch (WebException error)
            {
                // No Response means the request got no HTTP answer at all, such as a connection
                // failure or a timeout.
                using (var response = error.Response as HttpWebResponse)
                {
                    if (response == null) throw new IOException("无法连接业务后台，请检查网络后重试。", error);
                    // A 401 on an authenticated call drops the session, so the next reply reports
                    // signed out.
                    if (authenticated && response.StatusCode == HttpStatusCode.Unauthorized) Clear();
                    string code = "";
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // 只读取固定长度的开头；仅取得本机用于本地化的稳定机器码，不展示服务端原文。
                        var buffer = new char[1024];
                        // At most 1024 characters are read. A longer body is usually truncated
                        // into invalid JSON and leaves code empty.
                        int read = reader.ReadBlock(buffer, 0, buffer.Length);
                        try { var data = json.Deserialize<Dictionary<string, string>>(new string(buffer, 0, read)); if (data != null) data.TryGetValue("error", out code); }
                        catch (ArgumentException) {}
                        catch (InvalidOperationException) {}
                    }
                    string message;
                    // Unknown, empty and null codes all fall to the default message, which carries
                    // the HTTP status. For example, 503 yields "（503）".
                    switch (code) {
                        case "invalid_email": message = "请填写完整的邮箱地址。"; break;
                        case "password_length": message = "密码需为 8–128 个字符，包含英文字母和数字。"; break;
                        case "rate_limited": message = "操作较频繁，请稍后再试。"; break;
                        case "invalid_credentials": message = "邮箱或密码有误。首次使用请先注册。"; break;
                        case "provisioning_unavailable": message = "业务开通服务暂不可用，请稍后重试。"; break;
                        case "order_pending": message = "邮箱已验证，业务开通结果待确认。确认后可用刚设置的密码登录。"; break;
                        case "password_already_set": message = "该邮箱已设置密码，请直接登录。"; break;
                        case "password_mismatch": message = "两次输入的密码不一致。"; break;
                        case "invalid_or_expired_code": message = "验证码无效或已过期，请重新获取。"; break;
                        case "registration_disabled": message = "账号已停用，请联系管理员。"; break;
                        case "unknown_recipient": message = "收件人尚未注册开通，或账号已停用。"; break;
                        case "access_denied":
                        case "private_source_required": message = "当前账号没有打开或分享这份文件的权限。"; break;
                        default: message = "服务暂时无法完成操作（" + (int)response.StatusCode + "），请稍后重试。"; break;
                    }
                    // ServiceError derives from IOException, so callers that catch IOException
                    // also catch these.
                    throw new ServiceError(code, message, error);
                }
            }
        }
    }
}
