/*
 * Drives the license login form through its private controls and checks the exact status text it
 * shows when an attempt is refused. Verify fills the email and code boxes, clicks verify and pumps
 * messages until the form's busy flag clears, so each assertion reads the status after the check
 * has finished. Tests that need a server start a BackendServer first and point a fresh config at
 * it. The worker test also calls ApiClient directly before using the form. No test here expects
 * the gate to close with OK, or to store a verified email or session.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DordaNo.Tests
{
    public class LicenseGateTests
    {
        /// <summary>
        /// Reads the private status label by field name; the tests compare it to whole messages, so
        /// any change to the wording breaks them.
        /// </summary>
        private static string Status(LicenseLoginForm gate) { return Ui.Get<Label>(gate, "_lblStatus").Text; }

        /// <summary>
        /// Shared by every test: it types both values, starts the check and returns the status
        /// shown once the check ends.
        /// </summary>
        private static string Verify(LicenseLoginForm gate, string email, string code)
        {
            Ui.Get<TextBox>(gate, "_txtEmail").Text = email;
            Ui.Get<TextBox>(gate, "_txtLicense").Text = code;
            // The click only starts the check and sets _isBusy; reading the status straight away
            // could return text from before the check.
            Ui.Click(Ui.Get<RoundedButton>(gate, "_btnVerify"));
            // Waits for up to 30000 ms for the busy flag to clear.
            Ui.Pump(() => !Ui.Get<bool>(gate, "_isBusy"), 30000);
            return Status(gate);
        }

        [Fact]
        public void ManualCheckRefusesUnknownEmailAndWrongCode()
        {
            using (BackendServer backend = new BackendServer())
            {
                Ui.Run(() =>
                {
                    // Passing false leaves the worker URL empty, so only the API URL of the local
                    // server is configured.
                    AppConfig cfg = TestEnv.FreshConfig(c => backend.Apply(c, false));
                    // The first member license in the default config gives an email the backend
                    // accepts as a member, so the second call gets past the email check and fails
                    // only on the code.
                    string member = cfg.MemberLicenses[0].Email;
                    LicenseLoginForm gate = new LicenseLoginForm(cfg);
                    gate.Show();

                    // An unknown email is refused with the not-registered message, whatever the
                    // code's format.
                    Assert.Equal("Email Google nobody@mail.example belum terdaftar sebagai member aktif.", Verify(gate, "nobody@mail.example", "JRV-LT-1234"));
                    Assert.Equal("Kode verifikasi tidak cocok untuk akun " + member + ".", Verify(gate, member, "WRONG-0000"));
                    Assert.NotEqual(DialogResult.OK, gate.DialogResult);
                    // Reloading from disk proves the refusals stored no verified email.
                    Assert.True(string.IsNullOrEmpty(ConfigStore.Load().LicenseVerifiedEmail));
                });
            }
        }

        [Fact]
        public void FormRefusesEmptyEmailAndShortCodeBeforeAnyCheck()
        {
            // No server is started here, so these messages must come from the form's own input
            // checks.
            Ui.Run(() =>
            {
                LicenseLoginForm gate = new LicenseLoginForm(TestEnv.FreshConfig());
                gate.Show();
                // An empty email and one with nothing before the @ both get the same email
                // message.
                Assert.Equal("Masukkan email pemilik lisensi yang valid.", Verify(gate, "", "ABCD"));
                Assert.Equal("Masukkan email pemilik lisensi yang valid.", Verify(gate, "@mail.example", "ABCD"));
                // With a valid email, a three-character code gets the code message instead. The
                // email is checked before the code.
                Assert.Equal("Masukkan kode verifikasi yang valid.", Verify(gate, "a@mail.example", "ABC"));
            });
        }

        [Fact]
        public void GoogleButtonWithoutOAuthAsksForTheEmailAndChecksIt()
        {
            // No OAuth settings are applied, so the button falls back to a dialog that asks for
            // the email.
            using (BackendServer backend = new BackendServer())
            {
                Ui.Run(() =>
                {
                    LicenseLoginForm gate = new LicenseLoginForm(TestEnv.FreshConfig(c => backend.Apply(c, false)));
                    gate.Show();
                    // The handler is registered before the click so it catches the dialog the
                    // click opens. It types into the dialog's first text box and presses its OK
                    // button.
                    using (DialogWatch watch = Ui.OnNextDialog(f =>
                    {
                        Ui.All(f).OfType<TextBox>().First().Text = "stranger@mail.example";
                        Ui.Click(Ui.All(f).OfType<RoundedButton>().First(b => b.Text == "OK"));
                    }))
                    {
                        Ui.Click(Ui.Get<RoundedButton>(gate, "_btnGoogle"));
                        // The check runs after the dialog closes, so the test waits until the
                        // status names the typed email.
                        Ui.Pump(() => Status(gate).Contains("stranger@mail.example"), 30000);
                        Assert.Contains("Masukkan email Google pemilik lisensi aktif", watch.SeenText);
                    }
                    Assert.Equal("Email Google stranger@mail.example belum terdaftar sebagai member aktif.", Status(gate));
                    // The email typed in the dialog is also copied into the form's email box.
                    Assert.Equal("stranger@mail.example", Ui.Get<TextBox>(gate, "_txtEmail").Text);
                });
            }
        }

        [Fact]
        public void WorkerRefusalIsFinalEvenForALocalMember()
        {
            using (BackendServer backend = new BackendServer())
            {
                // Passing true sets the worker URL to the server's base URL, so the worker is
                // configured as well as the API.
                AppConfig cfg = TestEnv.FreshConfig(c => backend.Apply(c, true));
                string member = cfg.MemberLicenses[0].Email;
                // The empty third argument still yields a local pass, and its VerificationCode is
                // the code the member would type.
                AccessCheckResult local = ConfigStore.EvaluateLocalMemberAccess(cfg, member, "", DateTime.UtcNow);
                Assert.True(local.Verified);

                // The worker refuses that code even though the local check passed; its reply still
                // carries Data.
                ApiResult worker = ApiClient.VerifyMemberWithCloudflareAsync(cfg, member, local.VerificationCode, "").Result;
                Assert.False(worker.Success);
                Assert.NotNull(worker.Data);
                ApiResult script = ApiClient.VerifyDesktopLicenseAsync(cfg, member, local.VerificationCode).Result;
                Assert.False(script.Success);

                Ui.Run(() =>
                {
                    LicenseLoginForm gate = new LicenseLoginForm(cfg);
                    gate.Show();
                    // The form shows the worker's message verbatim, so the worker's refusal
                    // overrides local membership.
                    Assert.Equal(worker.Message, Verify(gate, member, local.VerificationCode));
                    Assert.NotEqual(DialogResult.OK, gate.DialogResult);
                    // No valid session is stored after the refusal.
                    Assert.False(ConfigStore.IsCurrentSessionAccessValid(ConfigStore.Load(), DateTime.UtcNow));
                });
            }
        }
    }
}
