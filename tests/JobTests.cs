using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SybeRo.Tests
{
    /// <summary>
    /// The jobs of the program against the portal stand-in (and squid) that stubs/start runs.
    /// Each test gives the stand-in's data an account of its own for the test's length.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private const string Login = "tester";
        private const string Password = "tester-secret";
        /// <summary>
        /// Window titles that Session.Answer matches exactly against the Text of open forms.
        /// </summary>
        private const string SignIn = "Авторизация на веб-сайте";
        private const string Certificate = "Ошибка серверного сертификата";
        private const string Canceled = "Отменено пользователем.";
        /// <summary>
        /// Tray text expected for the 1234.56 megabytes the constructor records for today; the
        /// periodic test later expects this plus 100, "1,334.56 MB".
        /// </summary>
        private const string Figure = "1,234.56 MB";
        private const string NoData = "Нет данных за текущий месяц.";

        private readonly string _portalData;
        private readonly string _originalData;
        private readonly string _account;

        public JobTests()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Each pass moves one directory up until stubs/portal.data is found; if no ancestor
            // has it, Parent eventually yields null and the next FullName throws
            // NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "portal.data")))
            {
                dir = dir.Parent;
            }
            _portalData = Path.Combine(dir.FullName, "stubs", "portal.data");
            // Kept so Dispose can restore the file whatever a test wrote to it.
            _originalData = File.ReadAllText(_portalData);
            // last month's record has another figure: the link to this month must be the one followed
            _account = string.Format(CultureInfo.InvariantCulture,
                "account {0} {1}\ntraffic {0} {2:yyyy-MM-dd} 999\n", Login, Password, DateTime.Today.AddMonths(-1));
            File.AppendAllText(_portalData, _account);
            // Today's record makes this month's total 1234.56, which the tray shows as Figure.
            AddTraffic(1234.56m);
        }

        public void Dispose()
        {
            // Writing the whole original text back also drops every line AddTraffic appended
            // during the test.
            File.WriteAllText(_portalData, _originalData);
        }

        /// <summary>
        /// Appends one record for today; the invariant culture keeps a decimal point, so 100 is
        /// written as "traffic tester &lt;today&gt; 100".
        /// </summary>
        private void AddTraffic(decimal megabytes)
        {
            File.AppendAllText(_portalData, string.Format(CultureInfo.InvariantCulture,
                "traffic {0} {1:yyyy-MM-dd} {2}\n", Login, DateTime.Today, megabytes));
        }

        [Fact]
        public void CheckTraffic_ShowsThisMonthsFigure_AndAgainOnCheckNow()
        {
            // no traffic yet this month: the statistics page has no link for it
            File.WriteAllText(_portalData, _originalData + _account);
            using (Session session = Session.Start(Login, Password, true))
            {
                Assert.Equal(NoData, session.WaitForTray(NoData));
                AddTraffic(1234.56m);
                // Item 0 of the tray menu checks at once; Session.Exit uses item 1.
                session.Menu(0);
                // The record added just before the click must be picked up by this new check.
                Assert.Equal(Figure, session.WaitForTray(Figure));
            }
        }

        [Fact]
        public void SignIn_RememberedAnswerIsUsedAtNextStart()
        {
            // Null credentials leave the user name and password empty, so the program asks for
            // them in the sign-in dialog.
            using (Session session = Session.Start(null, null, true))
            {
                session.Answer(SignIn, "_ok", true, Login, Password);
                Assert.Equal(Figure, session.WaitForTray(Figure));
                // The stored value is encrypted; decrypting it gives the login back, which shows
                // the remembered answer was saved.
                Assert.Equal(Login, Security.DecryptValue(session.Setting("UserName")));
            }
            // keepSettings keeps what the first start saved, credentials and the trusted issuer
            // alike, so this start reaches Figure without any dialog.
            using (Session session = Session.Start(null, null, false, keepSettings: true))
            {
                Assert.Equal(Figure, session.WaitForTray(Figure));
            }
        }

        [Fact]
        public void SignIn_WrongPasswordAsksAgain()
        {
            using (Session session = Session.Start(null, null, true))
            {
                session.Answer(SignIn, "_ok", false, Login, "wrong");
                session.Answer(SignIn, "_ok", false, Login, Password);
                Assert.Equal(Figure, session.WaitForTray(Figure));
                // Neither answer asked to be remembered, so UserName stays as Run cleared it.
                Assert.Equal("", session.Setting("UserName"));
            }
        }

        [Fact]
        public void SignIn_CancelShowsCanceledAndKeepsRunning()
        {
            using (Session session = Session.Start(null, null, true))
            {
                session.Answer(SignIn, "_cancelButton", false);
                Assert.Equal(Canceled, session.WaitForTray(Canceled));
                // Running is true while the thread that runs Program.Main is still alive.
                Assert.True(session.Running);
            }
        }

        [Fact]
        public void Certificate_AlwaysTrustStoresIssuerAndNextStartDoesNotAsk()
        {
            // trusted is false, so Run leaves TrustedIssuers cleared and the certificate dialog
            // appears.
            using (Session session = Session.Start(Login, Password, false))
            {
                session.Answer(Certificate, "_yes", true);
                Assert.Equal(Figure, session.WaitForTray(Figure));
                // The setting is read as its entries joined with commas; with the single entry
                // saved here that is just the issuer's hash.
                Assert.True(Security.IsMatch(Session.Issuer, session.Setting("TrustedIssuers")));
            }
            // This start passes neither credentials nor trust; both come from what the first start
            // saved.
            using (Session session = Session.Start(null, null, false, keepSettings: true))
            {
                Assert.Equal(Figure, session.WaitForTray(Figure));
            }
        }

        [Fact]
        public void Certificate_NoShowsCanceledAndKeepsRunning()
        {
            using (Session session = Session.Start(Login, Password, false))
            {
                session.Answer(Certificate, "_no", false);
                Assert.Equal(Canceled, session.WaitForTray(Canceled));
                Assert.True(session.Running);
            }
        }

        [Fact]
        public void Proxy_WrongPasswordAsksAgainAndRightOneIsRemembered()
        {
            using (Session session = Session.Start(Login, Password, true, proxy: true))
            {
                session.Answer("Авторизация прокси", "_ok", false, "proxy-user", "wrong");
                session.Answer("Авторизация прокси", "_ok", true, "proxy-user", "proxy-secret");
                Assert.Equal(Figure, session.WaitForTray(Figure));
                Assert.Equal("proxy-user", Security.DecryptValue(session.Setting("ProxyUserName")));
            }
        }

        [Fact]
        public void PeriodicCheck_RepeatsEveryUpdateInterval()
        {
            // The log sits next to the program assembly; deleting it first means the later check
            // sees only this run's entries.
            string log = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), Logger.FileName);
            File.Delete(log);
            using (Session session = Session.Start(Login, Password, true, updateInterval: 1))
            {
                Assert.Equal(Figure, session.WaitForTray(Figure));
                // the portal can't be reached at the first tick: logged, and the next tick works again
                string loginUrl = session.Setting("LoginUrl");
                // Port 1 makes the login address unreachable while the host stays the same; Set
                // changes the setting in the program's domain without saving it.
                session.Set("LoginUrl", loginUrl.Replace("portal.example/", "portal.example:1/"));
                Thread.Sleep(TimeSpan.FromSeconds(65));
                Assert.True(session.Running);
                Assert.Contains("WebException", File.ReadAllText(log));
                // With the address back and 100 more megabytes recorded, a later check gives
                // 1234.56 + 100 = 1334.56, so the wait allows 90 seconds.
                session.Set("LoginUrl", loginUrl);
                AddTraffic(100);
                Assert.Equal("1,334.56 MB", session.WaitForTray("1,334.56 MB", 90));
            }
        }

        [Fact]
        public void Exit_EndsTheProgramAndRemovesTheTrayIcon()
        {
            using (Session session = Session.Start(Login, Password, true))
            {
                Assert.Equal(Figure, session.WaitForTray(Figure));
                // Exit is true only when Main returned within ten seconds and the checker field is
                // null again.
                Assert.True(session.Exit());
            }
        }

        [Fact]
        public void ErrorLog_ErrorAtStartIsAppended()
        {
            // the program without its icon.ico: Initialize fails before Application.Run
            string dir = Path.Combine(Path.GetTempPath(), "sybero-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string exe = typeof(Program).Assembly.Location;
            // Only the executable and its config are copied, so icon.ico is absent from the
            // directory.
            File.Copy(exe, Path.Combine(dir, "SybeRo.exe"));
            File.Copy(exe + ".config", Path.Combine(dir, "SybeRo.exe.config"));
            // Earlier content in the log shows that the error is appended to it rather than
            // replacing it.
            File.WriteAllText(Path.Combine(dir, Logger.FileName), "earlier\n");

            Run(dir, "SybeRo.exe");

            string log = File.ReadAllText(Path.Combine(dir, Logger.FileName));
            // Deleted before the assertions, so a failing assertion does not leave the directory
            // behind.
            Directory.Delete(dir, true);
            Assert.StartsWith("earlier\n[ERROR]:", log);
            Assert.Contains("icon.ico", log);
        }

        [Fact]
        public void Uninstall_RemovesRunValueAndErrorLog()
        {
            string exe = typeof(Program).Assembly.Location;
            string log = Path.Combine(Path.GetDirectoryName(exe), Logger.FileName);
            File.WriteAllText(log, "error");
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
            {
                // The Run value that uninstall must remove.
                run.SetValue("SybeRo", exe);
            }

            // Mono's installutil with /u, run in the assembly's directory so SybeRo.exe resolves.
            const string uninstall = "/usr/lib/mono/4.5/installutil.exe /u SybeRo.exe";
            Assert.DoesNotContain("Can not", Run(Path.GetDirectoryName(exe), uninstall));

            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
            {
                Assert.Null(run.GetValue("SybeRo"));
            }
            Assert.False(File.Exists(log));
            // the value is gone already: uninstall still succeeds
            Assert.DoesNotContain("Can not", Run(Path.GetDirectoryName(exe), uninstall));
        }

        /// <summary>Runs mono with the arguments; returns its error output (Mono's installutil reports a failure there only).</summary>
        private static string Run(string dir, string arguments)
        {
            // Redirecting standard error requires UseShellExecute to be false.
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // A process still running after 60 seconds fails the test here.
                Assert.True(process.WaitForExit(60000));
                return process.StandardError.ReadToEnd();
            }
        }

        [Fact]
        public void Security_StoredValuesComeBackAndHashesMatchOnlyTheirValue()
        {
            // Cyrillic, an umlaut, a colon and an ampersand check that the round trip keeps every
            // character.
            string stored = Security.EncryptValue("пароль: Ärger & 1");
            Assert.NotEqual("пароль: Ärger & 1", stored);
            Assert.Equal("пароль: Ärger & 1", Security.DecryptValue(stored));
            Assert.True(Security.IsMatch(Session.Issuer, Security.GetHash(Session.Issuer)));
            // A hash must match only the value it was made from.
            Assert.False(Security.IsMatch("CN=Other CA", Security.GetHash(Session.Issuer)));
        }
    }
}
