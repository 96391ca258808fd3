/*
 * Checks login, licence and update behaviour against the licence server started by the
 * LicenseServer fixture. The saved login state is deleted before each test, so every test begins
 * unlicensed, and message box texts are collected through Ui.Answer and compared in full.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DummyConfiguratorV2;
using Xunit;

namespace DummyConfigurator.Tests
{
    public class LicenseTests : IClassFixture<LicenseServer>
    {
        private readonly LicenseServer server;

        public LicenseTests(LicenseServer server)
        {
            this.server = server;
            // Every test starts with no saved login, as a new user does.
            string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DummyConfiguratorV2", "license.json");
            if (File.Exists(state)) File.Delete(state);
        }

        [Fact]
        public void EnteredCodeIsRefusedByTheServer()
        {
            using (var login = new LoginForm())
            {
                Ui.Get<TextBox>(login, "txtCode").Text = "ABCD-EFGH-1234";
                var texts = Ui.Answer(() => Ui.Call(login, "DoLogin"));
                Assert.Equal(new[] { "授权码无效，请联系作者购买授权。" }, texts);
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
                // A refused code must leave no saved token behind.
                Assert.Equal("", OnlineLicenseClient.LoadState().Token);
            }
        }

        [Fact]
        public void BlankCodeIsRefused()
        {
            using (var login = new LoginForm())
            {
                Ui.Get<TextBox>(login, "txtCode").Text = "  ";
                var texts = Ui.Answer(() => Ui.Call(login, "DoLogin"));
                Assert.Equal(new[] { "未填写授权，请填写授权后使用。" }, texts);
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
            }
        }

        [Fact]
        public void InstallAndApplyAreRefusedWithoutToken()
        {
            using (MainForm form = Ui.Form())
            {
                bool ok = true;
                // ok starts true so the assert proves the check really returned false.
                var texts = Ui.Answer(() => ok = (bool)Ui.Call(form, "EnsureLicenseOnline"));
                Assert.False(ok);
                Assert.Equal(new[] { "本机授权已失效，请关闭配置器重新登录。" }, texts);
            }
        }

        [Fact]
        public void UpdateCheckReadsManifestAndCachesShopUrl()
        {
            string manifest = File.ReadAllText(Path.Combine(Ui.Stubs, "update.json"));
            // The shop URL is taken from the same manifest the test server hands out, so the test
            // needs no copy of it.
            string shop = Regex.Match(manifest, "\"ShopUrl\":\\s*\"([^\"]+)\"").Groups[1].Value;
            using (var login = new LoginForm())
            {
                var texts = Ui.Answer(() => UpdateClient.CheckAndPrompt(login));
                Assert.Single(texts);
                Assert.StartsWith("已是最新版本", texts[0]);
            }
            // Clearing the static value first shows that LoadCachedShopUrl restores it from the
            // cache the update check wrote.
            OnlineLicenseClient.ShopUrl = "";
            UpdateClient.LoadCachedShopUrl();
            Assert.Equal(shop, OnlineLicenseClient.ShopUrl);
        }

        [Fact]
        public void ServerDownGivesNetworkCode()
        {
            // Stopping the server makes Verify fail to connect, reported as the network code;
            // finally restarts it so later tests in the class still reach it.
            server.Stop();
            try
            {
                OnlineLicenseResult result = OnlineLicenseClient.Verify("token", LicenseUtil.MachineCode());
                Assert.False(result.Ok);
                Assert.Equal("network", result.Code);
            }
            finally { server.Start(); }
        }
    }
}
