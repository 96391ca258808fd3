/*
 * Gates the program behind an online licence tied to a hash of this machine's adapters and name.
 * LoginForm loads the saved state and, on login, first re-verifies a cached token with the server.
 * If the server can't be reached, it allows offline use while that token's expiry is still ahead.
 * Otherwise it activates with the typed licence code. OnlineLicenseClient posts JSON to the
 * activate and verify endpoints under the LicenseServer setting and keeps the state in
 * license.json. UpdateClient reads an update manifest from the same server and caches the shop
 * address in shop.txt, which LoginForm loads before the Buy button can use it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    /// <summary>
    /// Closes with DialogResult.OK only from DoLogin's success paths; Exit, Esc and the window's
    /// close button all give Cancel.
    /// </summary>
    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Computed once per form; DoLogin compares the stored state against this value.
        /// </summary>
        private readonly string machineCode;
        private TextBox txtMachine;
        private TextBox txtCode;
        private Label lblStatus;
        private Button btnLogin;
        private CheckBox chkRemember;
        /// <summary>
        /// Used here only to pre-fill the code box; DoLogin reloads the state from disk.
        /// </summary>
        private OnlineLicenseState savedState;

        public LoginForm()
        {
            machineCode = LicenseUtil.MachineCode();
            // Runs before any button can be clicked, so a shop address cached by an earlier update
            // check replaces the config value for Buy.
            UpdateClient.LoadCachedShopUrl();
            savedState = OnlineLicenseClient.LoadState();
            // Codes are compared ignoring case. State saved for another machine is discarded so
            // its licence code is not offered here.
            if (!string.Equals(savedState.Machine, machineCode, StringComparison.OrdinalIgnoreCase))
            {
                savedState = new OnlineLicenseState();
                savedState.Machine = machineCode;
            }

            Text = "云帆软件工作室 - " + Application.ProductName + " - 授权登录";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;

            var title = new Label();
            title.Text = Application.ProductName;
            title.Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 22);
            Controls.Add(title);

            var desc = new Label();
            desc.Text = "联网授权登录。授权码只对当前机器有效。";
            desc.ForeColor = Color.FromArgb(90, 90, 90);
            desc.AutoSize = true;
            desc.Location = new Point(31, 65);
            Controls.Add(desc);

            var machineLabel = new Label();
            machineLabel.Text = "本机机器码：";
            machineLabel.AutoSize = true;
            machineLabel.Location = new Point(31, 105);
            Controls.Add(machineLabel);

            txtMachine = new TextBox();
            txtMachine.ReadOnly = true;
            txtMachine.Location = new Point(130, 102);
            txtMachine.Size = new Size(340, 25);
            txtMachine.Text = machineCode;
            Controls.Add(txtMachine);

            var btnCopy = new Button();
            btnCopy.Text = "复制";
            btnCopy.Location = new Point(482, 100);
            btnCopy.Size = new Size(100, 28);
            btnCopy.Click += delegate
            {
                Clipboard.SetText(machineCode);
                MessageBox.Show(this, "机器码已复制。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Controls.Add(btnCopy);

            var codeLabel = new Label();
            codeLabel.Text = "授权码：";
            codeLabel.AutoSize = true;
            codeLabel.Location = new Point(31, 150);
            Controls.Add(codeLabel);

            txtCode = new TextBox();
            txtCode.Location = new Point(130, 147);
            txtCode.Size = new Size(340, 25);
            txtCode.MaxLength = 64;
            txtCode.Text = savedState.License;
            txtCode.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    DoLogin();
                }
            };
            Controls.Add(txtCode);

            chkRemember = new CheckBox();
            chkRemember.Text = "记住本机授权";
            // Checked by default; when unchecked, a successful login leaves license.json as it
            // was.
            chkRemember.Checked = true;
            chkRemember.AutoSize = true;
            chkRemember.Location = new Point(130, 185);
            Controls.Add(chkRemember);

            btnLogin = new Button();
            btnLogin.Text = "登录";
            btnLogin.Location = new Point(130, 225);
            btnLogin.Size = new Size(150, 34);
            btnLogin.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            btnLogin.Click += delegate
            {
                DoLogin();
            };
            Controls.Add(btnLogin);

            var btnExit = new Button();
            btnExit.Text = "退出";
            btnExit.Location = new Point(310, 225);
            btnExit.Size = new Size(150, 34);
            btnExit.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(btnExit);

            var btnBuy = new Button();
            btnBuy.Text = "购买授权码";
            btnBuy.Location = new Point(476, 225);
            btnBuy.Size = new Size(132, 34);
            btnBuy.Click += delegate
            {
                try
                {
                    // Any failure to launch, including an empty ShopUrl, is shown in a message
                    // rather than thrown.
                    Process.Start(OnlineLicenseClient.ShopUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开商城失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            Controls.Add(btnBuy);

            // 授权窗口也提供检查更新入口（复用 UpdateClient）
            var btnUpdate = new Button();
            btnUpdate.Text = "检查更新";
            btnUpdate.Location = new Point(476, 268);
            btnUpdate.Size = new Size(132, 28);
            btnUpdate.Click += delegate
            {
                // The check runs synchronously on the UI thread, so the button is disabled and the
                // wait cursor shown until it returns; finally restores both.
                btnUpdate.Enabled = false;
                Cursor = Cursors.WaitCursor;
                try
                {
                    UpdateClient.CheckAndPrompt(this);
                }
                finally
                {
                    Cursor = Cursors.Default;
                    btnUpdate.Enabled = true;
                }
            };
            Controls.Add(btnUpdate);

            lblStatus = new Label();
            lblStatus.AutoSize = true;
            lblStatus.ForeColor = Color.FromArgb(90, 90, 90);
            lblStatus.Location = new Point(31, 276);
            lblStatus.Text = "请输入授权码登录";
            Controls.Add(lblStatus);

            var note = new Label();
            note.Text = "服务器连不上时，可用已缓存令牌离线登录到令牌到期时间。";
            note.ForeColor = Color.FromArgb(120, 120, 120);
            note.AutoSize = true;
            note.Location = new Point(31, 308);
            Controls.Add(note);

            AcceptButton = btnLogin;
            CancelButton = btnExit;
        }

        /// <summary>
        /// Tries, in order: re-verifying the cached token, offline entry on a network failure while
        /// that token has not expired, and activation with the typed code. Each success path
        /// validates the token and optionally saves it before closing with OK.
        /// </summary>
        private void DoLogin()
        {
            string license = (txtCode.Text ?? "").Trim();
            string machine = machineCode;
            if (license.Length == 0)
            {
                MessageBox.Show(this, "未填写授权，请填写授权后使用。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtCode.Focus();
                return;
            }

            // DoEvents lets the status text paint before the blocking network calls; the disabled
            // button keeps a second click from starting another login meanwhile.
            btnLogin.Enabled = false;
            Cursor = Cursors.WaitCursor;
            lblStatus.Text = "正在连接授权服务器...";
            Application.DoEvents();
            try
            {
                // A state from another machine is wiped here, so its token is never sent with this
                // machine code.
                OnlineLicenseState state = OnlineLicenseClient.LoadState();
                if (!string.Equals(state.Machine, machine, StringComparison.OrdinalIgnoreCase))
                {
                    state.Machine = machine;
                    state.License = "";
                    state.Token = "";
                    state.TokenExpires = "";
                }

                // 1. 已有本机缓存令牌：先重验令牌。
                if (state.Token.Length > 0)
                {
                    OnlineLicenseResult verify = OnlineLicenseClient.Verify(state.Token, machine);
                    if (verify.Ok)
                    {
                        // The server's answer may carry a renewed token and expiry, and these
                        // replace the cached ones before validation.
                        state.Token = verify.Token;
                        state.TokenExpires = verify.TokenExpires;
                        // Rejects an empty token, a state for another machine, or an expiry that
                        // is unparseable or already past, even though the server said Ok.
                        if (!OnlineLicenseClient.IsTokenValid(state))
                        {
                            lblStatus.Text = "授权数据校验失败。";
                            MessageBox.Show(this, "授权服务器返回的数据校验失败，请稍后重试或联系作者。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        if (license.Length > 0)
                        {
                            state.License = license;
                        }
                        if (chkRemember.Checked)
                        {
                            // The state is written only when Remember is checked; otherwise the
                            // old file stays as it is.
                            OnlineLicenseClient.SaveState(state);
                        }
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    // 2. 重验返回的是"网络/服务异常"，缓存令牌仍在有效期内 → 允许离线进入。
                    if (verify.Code == "network")
                    {
                        if (OnlineLicenseClient.IsTokenValid(state))
                        {
                            MessageBox.Show(this, "连接授权服务器失败，但本机缓存授权还在有效期内。\r\n\r\n到期时间："
                                + OnlineLicenseClient.LocalExpireText(state.TokenExpires) + "\r\n\r\n请尽快联网验证。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                        lblStatus.Text = "服务器连接失败，且缓存授权已过期。";
                        MessageBox.Show(this, verify.Message + "\r\n\r\n缓存授权已过期，请联网后重新登录。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // 3. 其他失败：按授权码重新激活。
                }

                // 4. 需要使用授权码激活（首次登录或旧令牌已无效）
                if (license.Length == 0)
                {
                    license = state.License;
                }
                if (license.Length == 0)
                {
                    lblStatus.Text = "未填写授权。";
                    MessageBox.Show(this, "未填写授权，请填写授权后使用。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtCode.Focus();
                    return;
                }

                // Reached with no cached token, or after verify failed for any reason other than
                // "network".
                OnlineLicenseResult activate = OnlineLicenseClient.Activate(license, machine);
                if (!activate.Ok)
                {
                    lblStatus.Text = "授权失败：" + activate.Message;
                    MessageBox.Show(this, activate.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtCode.Focus();
                    txtCode.SelectAll();
                    return;
                }

                // The stored code becomes the one that just activated, so a later login can fall
                // back on it.
                state.License = license;
                state.Token = activate.Token;
                state.TokenExpires = activate.TokenExpires;
                if (!OnlineLicenseClient.IsTokenValid(state))
                {
                    lblStatus.Text = "授权数据校验失败。";
                    MessageBox.Show(this, "授权服务器返回的数据校验失败，请稍后重试或联系作者。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (chkRemember.Checked)
                {
                    OnlineLicenseClient.SaveState(state);
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // This also catches a SaveState write failure. In that case the login is reported
                // as an error and the form stays open, even though the server accepted it.
                lblStatus.Text = "登录异常：" + ex.Message;
                MessageBox.Show(this, "登录异常：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every early return as well, including after Close.
                btnLogin.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
    }

    /// <summary>
    /// Serialized by field name to license.json. LoadState turns null fields into "", so callers
    /// can use .Length without null checks. TokenExpires stays a string until IsTokenValid parses
    /// it.
    /// </summary>
    public sealed class OnlineLicenseState
    {
        public string Machine = "";
        public string License = "";
        public string Token = "";
        public string TokenExpires = "";
    }

    /// <summary>
    /// Filled from the server's JSON by field name, and Post replaces null strings with "". Code
    /// "network" is also produced locally by Post for transport or parse failures.
    /// </summary>
    public sealed class OnlineLicenseResult
    {
        public bool Ok;
        public string Code = "";
        public string Message = "";
        public string Token = "";
        public string TokenExpires = "";
        public string LicenseExpire = "";
    }
    /// <summary>
    /// This machine's code: a hash of the network adapters' physical addresses and the machine
    /// name, the same from run to run.
    /// </summary>
    public static class LicenseUtil
    {
        /// <summary>
        /// Ordinal sorting makes the result independent of adapter enumeration order, and adapters
        /// with no physical address are skipped. Adding or removing an adapter changes the code.
        /// The hex is upper-case and cut to 16 characters, then grouped as four blocks of four
        /// joined by dashes.
        /// </summary>
        public static string MachineCode()
        {
            var parts = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal)
                .ToList();
            parts.Add(Environment.MachineName);
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts.ToArray())));
            }
            string hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }
    }

    /// <summary>
    /// Talks to the licence server named by the LicenseServer setting and keeps the login state
    /// as JSON under the user's application-data folder.
    /// </summary>
    public static class OnlineLicenseClient
    {
        /// <summary>
        /// Starts from the config value; LoadCachedShopUrl and CheckAndPrompt may overwrite it
        /// while the program runs.
        /// </summary>
        public static string ShopUrl = ConfigurationManager.AppSettings["ShopUrl"] ?? "";

        internal static string ServerUrl
        {
            // Trailing slashes are trimmed and exactly one is added back, so "host/api" and
            // "host/api//" both become "host/api/" before an action name is appended.
            get { return (ConfigurationManager.AppSettings["LicenseServer"] ?? "").TrimEnd('/') + "/"; }
        }

        /// <summary>
        /// The single folder under the user's roaming application data that holds both license.json
        /// and shop.txt.
        /// </summary>
        internal static string DataFile(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DummyConfiguratorV2");
            return Path.Combine(dir, name);
        }

        private static string StateFile
        {
            get { return DataFile("license.json"); }
        }

        public static OnlineLicenseState LoadState()
        {
            // A missing or unreadable file gives a new empty state.
            try
            {
                if (File.Exists(StateFile))
                {
                    // The serializer maps JSON keys onto the public fields of the same name.
                    var state = new JavaScriptSerializer().Deserialize<OnlineLicenseState>(File.ReadAllText(StateFile, Encoding.UTF8));
                    if (state != null)
                    {
                        state.Machine = state.Machine ?? "";
                        state.License = state.License ?? "";
                        state.Token = state.Token ?? "";
                        state.TokenExpires = state.TokenExpires ?? "";
                        return state;
                    }
                }
            }
            catch { }
            return new OnlineLicenseState();
        }

        /// <summary>
        /// Creates the folder first. Write errors are not caught here and reach the caller.
        /// </summary>
        public static void SaveState(OnlineLicenseState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllText(StateFile, new JavaScriptSerializer().Serialize(state), Encoding.UTF8);
        }

        public static OnlineLicenseResult Activate(string license, string machine)
        {
            return Post("activate", new { License = license, Machine = machine });
        }

        public static OnlineLicenseResult Verify(string token, string machine)
        {
            return Post("verify", new { Token = token, Machine = machine });
        }

        /// <summary>
        /// UploadString sends the body as a POST to ServerUrl plus the action. Transport failures
        /// with no readable body, and answers that can't be parsed, both come back as Code
        /// "network" rather than throwing.
        /// </summary>
        private static OnlineLicenseResult Post(string action, object body)
        {
            var serializer = new JavaScriptSerializer();
            string answer;
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answer = client.UploadString(ServerUrl + action, serializer.Serialize(body));
                }
            }
            catch (WebException ex)
            {
                // A refusal that comes with an error status still carries the server's answer.
                answer = null;
                if (ex.Response != null)
                {
                    try
                    {
                        // Error statuses such as 4xx still deliver a JSON answer here, which is
                        // then parsed like a normal reply.
                        using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) answer = reader.ReadToEnd();
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(answer))
                    return new OnlineLicenseResult { Code = "network", Message = "连接授权服务器失败：" + ex.Message };
            }
            try
            {
                var result = serializer.Deserialize<OnlineLicenseResult>(answer);
                // A JSON body of "null" deserializes to null and is treated as unreadable.
                if (result == null) throw new FormatException();
                result.Code = result.Code ?? "";
                result.Message = result.Message ?? "";
                result.Token = result.Token ?? "";
                result.TokenExpires = result.TokenExpires ?? "";
                result.LicenseExpire = result.LicenseExpire ?? "";
                return result;
            }
            catch (Exception)
            {
                return new OnlineLicenseResult { Code = "network", Message = "授权服务器返回的数据无法识别。" };
            }
        }

        /// <summary>
        /// Recomputes the machine code on each call. An expiry with no offset is read as UTC, while
        /// one carrying "+08:00" is shifted back eight hours before comparing with UtcNow.
        /// </summary>
        public static bool IsTokenValid(OnlineLicenseState state)
        {
            DateTime expires;
            return state != null
                && !string.IsNullOrEmpty(state.Token)
                && string.Equals(state.Machine, LicenseUtil.MachineCode(), StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(state.TokenExpires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires)
                && expires > DateTime.UtcNow;
        }

        /// <summary>
        /// An unparseable value is returned unchanged for display. Otherwise the UTC time is shown
        /// in local time, to the second.
        /// </summary>
        public static string LocalExpireText(string expires)
        {
            DateTime value;
            if (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return expires;
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Reads the update manifest (Version, Url, ShopUrl) from the licence server and caches the
    /// shop address it names.
    /// </summary>
    public static class UpdateClient
    {
        private static string ShopCacheFile
        {
            get { return OnlineLicenseClient.DataFile("shop.txt"); }
        }

        /// <summary>
        /// Errors are ignored, and a blank file keeps the current ShopUrl.
        /// </summary>
        public static void LoadCachedShopUrl()
        {
            try
            {
                if (!File.Exists(ShopCacheFile)) return;
                string url = File.ReadAllText(ShopCacheFile, Encoding.UTF8).Trim();
                if (url.Length > 0) OnlineLicenseClient.ShopUrl = url;
            }
            catch { }
        }

        /// <summary>
        /// Downloads the manifest with a GET and requires a non-empty Version. It refreshes the
        /// shop address, then tells the user whether a newer version exists and offers to open its
        /// Url.
        /// </summary>
        public static void CheckAndPrompt(IWin32Window owner)
        {
            const string title = "检查更新";
            UpdateManifest manifest;
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(client.DownloadString(OnlineLicenseClient.ServerUrl + "update"));
                }
                if (manifest == null || string.IsNullOrEmpty(manifest.Version)) throw new FormatException("更新信息无法识别。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "检查更新失败：\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The shop address is cached before the version check, so every successful check
            // refreshes it, even when no update is offered.
            if (!string.IsNullOrEmpty(manifest.ShopUrl))
            {
                OnlineLicenseClient.ShopUrl = manifest.ShopUrl;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ShopCacheFile));
                    File.WriteAllText(ShopCacheFile, manifest.ShopUrl, Encoding.UTF8);
                }
                catch { }
            }
            Version latest;
            Version current = typeof(UpdateClient).Assembly.GetName().Version;
            if (!Version.TryParse(manifest.Version, out latest) || latest <= current)
            {
                MessageBox.Show(owner, "已是最新版本。\r\n\r\n当前版本：" + current.ToString(3), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(owner, "发现新版本 " + manifest.Version + "，当前版本 " + current.ToString(3) + "。\r\n\r\n是否打开下载页面？", title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                // An empty or bad Url makes the launch fail, and the failure is shown in the catch
                // below.
                Process.Start(manifest.Url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "打开下载页面失败：\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Filled by field name from the update endpoint's JSON; fields absent from the answer keep
        /// their "" defaults.
        /// </summary>
        internal sealed class UpdateManifest
        {
            public string Version = "";
            public string Url = "";
            public string ShopUrl = "";
        }
    }
}
