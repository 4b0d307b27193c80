using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace QuantumVault.Tests
{
    /// <summary>
    /// Business and Workflow against the backend stand-in that tests/run starts, joined as Desktop
    /// joins them.
    /// </summary>
    public class BackendTests
    {
        private const string Password = "Quantum2026";
        private static readonly string Address = Environment.GetEnvironmentVariable("QUANTUMVAULT_BACKEND");

        internal static string Mail(string email, string purpose) { return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("QUANTUMVAULT_MAILBOX"), email + "." + purpose)); }

        internal static Business SignUp(out string email)
        {
            email = Guid.NewGuid().ToString("N") + "@example.com";
            Business api = new Business(Address);
            api.Post("code", new { email }, false);
            api.Login(email, Password, Mail(email, "signup"), Password);
            return api;
        }

        private static ServiceError Refused(Action call) { return Assert.Throws<ServiceError>(call); }

        private static object Change(string old, string password, string confirm) { return new { purpose = "change", oldPassword = old, password, confirmPassword = confirm }; }

        [Fact]
        public void SignUpWithAMailedCodeThenSignIn()
        {
            string email;
            Business first = SignUp(out email), api = new Business(Address);
            Assert.True(first.Active);
            Assert.False(first.Verified);
            Assert.True(first.Observe("joined", "windows_joined"));
            api.Login(email, Password, null);
            Assert.True(api.Verified);
            Assert.Equal(first.UserId, api.UserId);
            Assert.Equal(first.Account, api.Account);
        }

        [Fact]
        public void WrongPasswordAndWrongCodeGiveTheirMessages()
        {
            string email;
            SignUp(out email);
            Assert.Equal("邮箱或密码有误。首次使用请先注册。", Refused(() => new Business(Address).Login(email, "Wrong2026x", null)).Message);
            string other = Guid.NewGuid().ToString("N") + "@example.com";
            new Business(Address).Post("code", new { email = other }, false);
            Assert.Equal("验证码无效或已过期，请重新获取。", Refused(() => new Business(Address).Login(other, Password, "x" + Mail(other, "signup"), Password)).Message);
            Assert.Equal("操作较频繁，请稍后再试。", Refused(() => new Business(Address).Post("code", new { email = other }, false)).Message);
            Assert.Equal("invalid_email", Refused(() => new Business(Address).Post("code", new { email = "nobody" }, false)).Code);
        }

        [Fact]
        public void ChangeAndResetThePassword()
        {
            string email;
            Business api = SignUp(out email);
            Assert.Equal("invalid_credentials", Refused(() => api.Post("login", Change("Wrong2026x", "Changed2026", "Changed2026"))).Code);
            Assert.Equal("password_mismatch", Refused(() => api.Post("login", Change(Password, "Changed2026", "Changed2027"))).Code);
            Assert.Equal("password_length", Refused(() => api.Post("login", Change(Password, "short1", "short1"))).Code);
            api.Post("login", Change(Password, "Changed2026", "Changed2026"));
            new Business(Address).Login(email, "Changed2026", null);
            Business reset = new Business(Address);
            reset.Post("code", new { email, purpose = "reset" }, false);
            reset.Post("login", new { email, password = "Reset2026", code = Mail(email, "reset"), confirmPassword = "Reset2026", purpose = "reset" }, false);
            Refused(() => new Business(Address).Login(email, "Changed2026", null));
            new Business(Address).Login(email, "Reset2026", null);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            string email;
            Business api = SignUp(out email), copy = new Business(Address);
            FieldInfo token = typeof(Business).GetField("token", BindingFlags.NonPublic | BindingFlags.Instance);
            token.SetValue(copy, token.GetValue(api));
            api.Logout();
            Assert.False(api.Active);
            Assert.Throws<InvalidOperationException>(() => api.Observe("status", ""));
            // Another holder of the ended token gets 401, which ends its local session too.
            Refused(() => copy.Observe("status", ""));
            Assert.False(copy.Active);
        }
    }
}
