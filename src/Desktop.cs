/*
 * Hosts a WebView2 page served from an embedded resource and acts as the native side of an
 * id-tagged request/reply message protocol with it. OnRequest parses each message and runs one at
 * a time under the working flag. It hands the request to Dispatch and posts back the result or the
 * error text and code, plus whether a session is active. Dispatch maps actions to file and folder
 * dialogs, to backend calls through the shared Business instance, to a Qss probe and to Workflow
 * runs. Files reach the page only as random ids resolved through the files map. Closing the form
 * first logs out an active session, and a close is refused while a non-probe operation runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QuantumVault
{
    internal sealed class Desktop : Form
    {
        /// <summary>
        /// The only address navigation may reach; its content comes from memory through
        /// WebResourceRequested.
        /// </summary>
        private const string Page = "https://quantumfile.invalid/index.html";
        private const string RuntimePage = "https://developer.microsoft.com/microsoft-edge/webview2/";
        private const string Product = "量子文件加密";
        /// <summary>
        /// A backend address from the environment overrides the built-in one. Business throws for a
        /// non-HTTPS address, so constructing Desktop fails and Main shows the error.
        /// </summary>
        private readonly Business api = new Business(Environment.GetEnvironmentVariable("QUANTUMVAULT_BACKEND") ?? "https://203.0.113.10/production/");
        private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Holds the WebView2 profile and the output-folder preference file.
        /// </summary>
        private readonly string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuantumVault");
        private readonly string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "量子文件加密");
        /// <summary>
        /// Maps random 32-hex-digit ids to full paths. Entries are added on every FileInfoFor call
        /// and cleared only by the logout action.
        /// </summary>
        private readonly Dictionary<string, string> files = new Dictionary<string, string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
        private string Preferences { get { return Path.Combine(local, "output-folder.txt"); } }
        private string directory;
        /// <summary>
        /// True while a page request is being handled, and it makes further requests answer "busy".
        /// </summary>
        private bool working;
        private bool closing;
        /// <summary>
        /// Set during a probe so closing the form skips the logout wait.
        /// </summary>
        private bool probing;
        private byte[] page;
        private Desktop()
        {
            Text = Product; AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1170, 740);
            MinimumSize = new Size(690, 495); StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(view);
            Shown += Initialize; FormClosing += EndSession;
            directory = defaultDir;
            if (File.Exists(Preferences))
            {
                string value = File.ReadAllText(Preferences).Trim();
                // A saved value is used only if it is a rooted path; otherwise the default folder
                // stays.
                if (Path.IsPathRooted(value)) directory = value;
            }
        }
        /// <summary>
        /// Runs on Shown. Every handler and setting is installed before Navigate, so the first
        /// request for Page is already intercepted and filtered.
        /// </summary>
        private async void Initialize(object sender, EventArgs args)
        {
            try
            {
                // GetManifestResourceStream returns null for an unknown name, which fails at
                // CopyTo and lands in the general catch.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuantumFile.Workspace"))
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory); page = memory.ToArray();
                }
                // Loads the WebView2 loader DLL from the application folder.
                CoreWebView2Environment.SetLoaderDllFolderPath(root);
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(local, "WebView2"), null);
                await view.EnsureCoreWebView2Async(env);
                CoreWebView2 core = view.CoreWebView2;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                // Any navigation to an address other than Page is cancelled. New windows are
                // swallowed, permissions denied and downloads cancelled.
                core.NavigationStarting += (s, e) => { if (e.Uri != Page) e.Cancel = true; };
                core.NewWindowRequested += (s, e) => { e.Handled = true; };
                core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
                core.DownloadStarting += (s, e) => { e.Cancel = true; };
                // Only document requests for Page are intercepted, and any other request is not
                // served from memory.
                core.AddWebResourceRequestedFilter(Page, CoreWebView2WebResourceContext.Document);
                core.WebResourceRequested += (s, e) =>
                {
                    // Each request gets a fresh read-only stream over the same byte array, so the
                    // page can be served again.
                    if (e.Request.Uri == Page)
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(page, false), 200, "OK",
                            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
                };
                core.WebMessageReceived += OnRequest;
                core.Navigate(Page);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(this, "此电脑需要 Microsoft Edge WebView2 Runtime 来显示界面。打开微软官方下载页？",
                    Product, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(RuntimePage);
                Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.GetBaseException().Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
        /// <summary>
        /// The checks run in order. closing lets the second Close (from finally) through, a running
        /// probe lets the close proceed but marks closing so its reply is dropped, other work
        /// cancels the close, and without a session the close proceeds at once.
        /// </summary>
        private async void EndSession(object sender, FormClosingEventArgs e)
        {
            if (closing) return;
            if (probing) { closing = true; return; }
            if (working) { e.Cancel = true; return; }
            if (!api.Active) return;
            e.Cancel = true; closing = true; Enabled = false;
            // ServiceError is an IOException, so backend and network failures during logout do not
            // block closing.
            try { await Task.Run(() => api.Logout()); }
            catch (IOException) { }
            // Mono ignores Close on a disabled form, so the form is enabled again just before it.
            finally { Enabled = true; Close(); }
        }
        private async void OnRequest(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages are ignored while closing, or unless both the sender and the view's current
            // address are Page.
            if (closing || e.Source != Page || view.Source.AbsoluteUri != Page) return;
            int id = 0;
            try
            {
                string message = e.WebMessageAsJson;
                // Oversized messages, and messages with a missing or non-numeric id, get no reply
                // because there is no id to answer.
                if (message.Length > 8192) return;
                Dictionary<string, string> request = json.Deserialize<Dictionary<string, string>>(message);
                if (request == null || !request.ContainsKey("id") || !int.TryParse(request["id"], out id)) return;
                // A second request during work gets a "busy" error reply instead of running
                // concurrently.
                if (working) { Reply(id, false, null, "正在处理上一项操作。", "busy"); return; }
                working = true;
                try
                {
                    string drop = null;
                    if (request["action"] == "drop")
                    {
                        IReadOnlyList<object> objects = e.AdditionalObjects;
                        // Only a drop carrying exactly one file object is accepted.
                        if (objects.Count == 1 && objects[0] is CoreWebView2File file) drop = file.Path;
                        if (drop == null) throw new IOException("未能读取拖入文件，请使用“选择文件”。");
                    }
                    object data = await Dispatch(request, drop);
                    // A missing "action" key throws KeyNotFoundException, which is reported with
                    // the request's id like any other error.
                    Reply(id, true, data, "", "");
                }
                finally { working = false; }
            }
            catch (Exception error) { ServiceError service = error as ServiceError; Reply(id, false, null, error.Message, service != null ? service.Code : ""); }
        }
        /// <summary>
        /// Replies are skipped after disposal or once closing. signedIn is read at reply time, so a
        /// session cleared by a 401 is reflected.
        /// </summary>
        private void Reply(int id, bool ok, object data, string error, string code)
        {
            if (IsDisposed || closing) return;
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
                id, ok, data, error, code, signedIn = api.Active
            }));
        }
        /// <summary>
        /// Every call registers a new random id, so picking the same file twice gives two ids. kind
        /// and recipient are null for plain picks.
        /// </summary>
        private object FileInfoFor(string path, string kind = null, string recipient = null)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("文件已移动或删除，请重新选择。");
            string key = Guid.NewGuid().ToString("N");
            files.Add(key, info.FullName);
            return new { id = key, name = info.Name, size = info.Length,
                encrypted = Workflow.IsPackage(path), folder = info.DirectoryName,
                kind, recipient };
        }
        private string Resolve(string id)
        {
            string path;
            // An unknown id, or a file that no longer exists, gives the same error.
            if (!files.TryGetValue(id, out path) || !File.Exists(path))
                throw new IOException("文件已移动或删除，请重新选择。");
            return path;
        }
        /// <summary>
        /// Accepts only drive-letter paths such as "D:\Out" or "D:/Out". "C:" is too short,
        /// "\\server\share" is UNC and "\Out" has no drive, so all three are rejected.
        /// </summary>
        private string SaveDirectory(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)
                || value.StartsWith(@"\\", StringComparison.Ordinal)
                || value.Length < 3 || value[1] != ':' || (value[2] != '\\' && value[2] != '/'))
                throw new IOException("请填写本机文件夹的完整路径，或使用“选择文件夹”。");
            value = Path.GetFullPath(value);
            // The drive type is checked after normalisation, so a mapped network drive is refused.
            if (new DriveInfo(Path.GetPathRoot(value)).DriveType == DriveType.Network)
                throw new IOException("请选择本机的输出目录。");
            Directory.CreateDirectory(value); Directory.CreateDirectory(local);
            // The preference is written to a temporary file and then replaced or moved into place,
            // so it is never half-written. Any leftover temporary file is deleted.
            string temporary = Path.Combine(local, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, value, Encoding.UTF8);
                if (File.Exists(Preferences)) File.Replace(temporary, Preferences, null);
                else File.Move(temporary, Preferences);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // The in-memory folder changes only after the preference was saved.
            directory = value;
            return value;
        }
        /// <summary>
        /// Each case either returns a payload or breaks to return null. Missing request keys throw
        /// KeyNotFoundException, which OnRequest reports.
        /// </summary>
        private async Task<object> Dispatch(Dictionary<string, string> r, string drop)
        {
            switch (r["action"])
            {
                case "versionInfo":
                    return new { platform = "Windows x64",
                        version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3) };
                case "init":
                    return new { dir = directory, defaultDir };
                case "pick":
                {
                    // A cancelled dialog returns null.
                    using (OpenFileDialog dialog = new OpenFileDialog { CheckFileExists = true, Filter = "所有文件 (*.*)|*.*" })
                        return dialog.ShowDialog(this) == DialogResult.OK ? FileInfoFor(dialog.FileName) : null;
                }
                case "sample": return FileInfoFor(Path.Combine(root, "assets", "量子文件加密示例.txt"));
                case "drop": return FileInfoFor(drop);
                case "pickFolder":
                {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择本机输出目录" })
                    {
                        // The dialog starts in the requested folder if it exists, otherwise in the
                        // current output folder.
                        dialog.SelectedPath = Directory.Exists(r["directory"]) ? r["directory"] : directory;
                        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
                    }
                }
                case "saveFolder": return SaveDirectory(r["directory"]);
                case "code":
                    // Only the "reset" purpose adds a purpose field; other requests send just the
                    // email.
                    await Task.Run(() => api.Post("code", r["purpose"] == "reset"
                        ? new { email = r["mail"], purpose = "reset" } as object : new { email = r["mail"] }, false));
                    break;
                case "signup":
                case "login":
                    // r["confirmPassword"] is read for both actions and must be present. A plain
                    // login passes a null code, so Login does not send it.
                    await Task.Run(() => api.Login(r["mail"], r["password"], r["action"] == "signup" ? r["code"] : null, r["confirmPassword"]));
                    // ready is the activation state returned by the login call.
                    return new { ready = api.Verified };
                case "probe":
                    probing = true;
                    try { return await Task.Run(() => Probe()); }
                    finally { probing = false; }
                case "changePassword":
                    // Uses the login endpoint with purpose "change" and the current token; the
                    // reply is discarded.
                    await Task.Run(() => api.Post("login", new { purpose = "change", oldPassword = r["oldPassword"], password = r["password"], confirmPassword = r["confirmPassword"] }));
                    break;
                case "reset":
                    // Reset is sent without a token, since the user cannot sign in.
                    await Task.Run(() => api.Post("login", new { email = r["mail"], password = r["password"], code = r["code"], confirmPassword = r["confirmPassword"], purpose = "reset" }, false));
                    break;
                case "logout":
                    // File ids are cleared even when logout fails.
                    try { await Task.Run(() => api.Logout()); } finally { files.Clear(); }
                    break;
                case "reveal":
                    // 有选中项的 explorer.exe /select 属于文件资源管理器的稳定命令行行为。
                    Process.Start("explorer.exe", "/select,\"" + Resolve(r["fileId"]) + "\"");
                    break;
                case "official":
                {
                    string url = r["url"];
                    // Only these three fixed addresses are opened; any other request silently
                    // returns null.
                    if (url == RuntimePage || url == "https://dotnet.microsoft.com/zh-cn/download/dotnet-framework/net48"
                        || url == "https://learn.microsoft.com/zh-cn/cpp/windows/latest-supported-vc-redist")
                        Process.Start(url);
                    break;
                }
                case "process":
                {
                    // Processing needs a session and a verified activation.
                    if (!api.Active || !api.Verified) throw new IOException("请先登录并完成量子安全服务检测。");
                    string path = Resolve(r["fileId"]); string mode = r["mode"];
                    // The mode must be "share" or match the file as it is now. A package must be
                    // "decrypt" and anything else "encrypt", so a file that changed kind since it
                    // was picked is refused.
                    if (mode != "share" && mode != (Workflow.IsPackage(path) ? "decrypt" : "encrypt")) throw new IOException("文件类型已变化，请重新选择。");
                    // Each mode writes into its own subfolder of the output folder.
                    string destination = Path.Combine(directory, mode == "share" ? "分享给他人" : mode == "encrypt" ? "我的密文" : "已解密");
                    string peer = mode == "share" ? r["recipient"] : null;
                    // Folder creation and the Workflow run happen off the UI thread. The output is
                    // registered as a new file id carrying its kind label.
                    string output = await Task.Run(() => { Directory.CreateDirectory(destination);
                        return new Workflow(api, root).Run(mode, path, destination, peer); });
                    return FileInfoFor(output, mode == "share" ? "收件人分享包" : mode == "encrypt" ? "本人密文" : "已解密", peer);
                }
                default: throw new ArgumentException("无法识别的操作。");
            }
            return null;
        }
        /// <summary>
        /// Returns early if the backend already reports the activation as verified. Otherwise it
        /// runs one Qss call and reports the result through Observe, and the server's answer
        /// becomes ready.
        /// </summary>
        private object Probe()
        {
            if (api.Observe("status", "")) return new { ready = true };
            string state = "joined", detail = "windows_joined", message = ""; bool retry = false;
            // Builds a Qss from the session's account and settings, creates a key, and treats an
            // empty result from the returned function as a failure.
            try { using (Qss qss = new Qss(root, api.Account, api.Sdk)) { string keyId; if (qss.Create(api.Account, out keyId)(new byte[] { 81, 75, 68 }).Length == 0) throw new InvalidDataException("未收到本机加密检测结果。"); } }
            catch (Exception error)
            {
                Qss.StatusError status = error as Qss.StatusError;
                // A Qss.StatusError with one status counts as pending, and two others count as
                // invalid.
                bool pending = status != null && status.Status == 13631490, invalid = status != null && (status.Status == 12582914 || status.Status == 12582915);
                // A message containing "退出" marks a cleanup failure, which overrides pending.
                bool cleanup = error.Message.Contains("退出"); state = pending && !cleanup ? "pending" : "error";
                // Status details use eight uppercase hex digits; for example, status 255 gives
                // "windows_0x000000FF".
                detail = cleanup ? "windows_cleanup" : status == null ? "windows_sdk" : "windows_0x" + status.Status.ToString("X8");
                // | binds tighter than &&, so retry is true when there was no cleanup failure and
                // the status was either pending or invalid.
                retry = !cleanup && pending | invalid; message = cleanup ? "软模块退出失败，请关闭程序后重新打开。" : pending ? "工单已受理，量子平台仍在开通服务。" : invalid ? "量子平台连接超时或网络异常，请检查网络。" : error.Message;
            }
            // The computed state and detail are reported, and the server's answer becomes ready.
            return new { ready = api.Observe(state, detail), retry, message };
        }
        [STAThread]
        private static void Main()
        {
            // Backend calls made through HttpWebRequest use TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Sets the working directory to a per-user folder, creating it if needed.
                Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuantumVault", "Production")).FullName);
                // Failures while building or running the form, such as an invalid backend address,
                // are shown in a message box.
                Application.Run(new Desktop());
            }
            catch (Exception error) { MessageBox.Show(error.GetBaseException().Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
