/*
 * Runs one start of the program inside a new application domain: CreateInstanceAndUnwrap gives the
 * test a proxy, so every Session call executes in that domain, where Run prepares the settings and
 * starts Program.Main on a background STA thread. Tray and Checker reach the program's private
 * state by reflection, and WaitForTray and Answer poll every 100 ms until a deadline. Answer
 * records each form it handles, so a second dialog with the same title is answered only once a new
 * form appears. Dispose exits through the tray menu while the program is still running.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SybeRo.Tests
{
    /// <summary>
    /// One start of the program as Program.Main runs it, in an application domain of its own:
    /// Mono's Windows Forms runs one message loop a domain. Answers its dialogs and reads its tray.
    /// </summary>
    public sealed class Session : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Run stores this issuer's hash in TrustedIssuers when trusted is true.
        /// </summary>
        internal const string Issuer = "CN=Portal Stand-in CA";
        /// <summary>
        /// Covers the private static members of Program and the private instance field of
        /// TrafficChecker that this class reads.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private readonly List<Form> _answered = new List<Form>();
        private Thread _thread;

        public bool Running { get { return _thread.IsAlive; } }

        internal static Session Start(string userName, string password, bool trusted, bool keepSettings = false,
            int updateInterval = 30, bool proxy = false)
        {
            // The new domain reuses the current setup, so it loads the same assemblies and
            // configuration.
            AppDomain domain = AppDomain.CreateDomain("SybeRo", null, AppDomain.CurrentDomain.SetupInformation);
            // The Session is a MarshalByRefObject, so the test receives a proxy and Run executes
            // in the new domain.
            Session session = (Session)domain.CreateInstanceAndUnwrap(typeof(Session).Assembly.FullName, typeof(Session).FullName);
            session.Run(userName, password, trusted, keepSettings, updateInterval, proxy);
            return session;
        }

        public void Run(string userName, string password, bool trusted, bool keepSettings, int updateInterval, bool proxy)
        {
            Properties.Settings settings = Properties.Settings.Default;
            if (!keepSettings)
            {
                // Cleared and saved, so each start begins with no credentials and no trusted
                // issuers unless keepSettings keeps the previous start's saved values.
                settings.UserName = settings.Password = settings.ProxyUserName = settings.ProxyPassword = "";
                settings.TrustedIssuers = null;
                settings.Save();
            }
            if (userName != null)
            {
                // Set after Save, so these stay in memory unless the program saves them itself.
                settings.UserName = Security.EncryptValue(userName);
                settings.Password = Security.EncryptValue(password);
            }
            if (trusted)
            {
                settings.TrustedIssuers = new List<string> { Security.GetHash(Issuer) };
            }
            settings["UpdateInterval"] = updateInterval;
            if (proxy)
            {
                // Changes the default proxy of this domain only.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3128");
            }

            _thread = new Thread(() =>
            {
                try
                {
                    // Main is looked up with the private flags and invoked with no arguments.
                    typeof(Program).GetMethod("Main", Private).Invoke(null, null);
                }
                catch (TargetInvocationException)
                {
                    // the program ended with an error; the test sees that in its tray
                }
            });
            // Windows Forms needs an STA thread; a background thread does not keep the test
            // process alive.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
        }

        private static TrafficChecker Checker
        {
            // Null until Program sets the field, and again once Main has returned.
            get { return (TrafficChecker)typeof(Program).GetField("_trafficChecker", Private).GetValue(null); }
        }

        private static NotifyIcon Tray
        {
            get { return Checker == null ? null : (NotifyIcon)typeof(TrafficChecker).GetField("_notification", Private).GetValue(Checker); }
        }

        public string Setting(string name)
        {
            object value = Properties.Settings.Default[name];
            // List<string> values are joined with commas; any other value is cast to string, so a
            // non-string setting such as UpdateInterval throws InvalidCastException.
            return value is List<string> ? string.Join(",", (List<string>)value) : (string)value;
        }

        public void Set(string name, object value)
        {
            Properties.Settings.Default[name] = value;
        }

        /// <summary>Waits for the tray's text to become <paramref name="expected"/>; returns the last text seen.</summary>
        public string WaitForTray(string expected, int seconds = 30)
        {
            string text = null;
            // The last text seen is returned even on timeout, so a failing assertion shows what
            // the tray said.
            Wait(() => (text = Tray == null ? null : Tray.Text) == expected, seconds);
            return text;
        }

        /// <summary>Waits for a dialog not answered before, fills it and presses one of its buttons.</summary>
        public void Answer(string title, string button, bool remember, string userName = null, string password = null)
        {
            Form form = null;
            Wait(() => (form = Find(title)) != null, 30);
            if (form == null)
            {
                // The message includes the tray text, which tells why no dialog came.
                throw new TimeoutException("no dialog " + title + "; tray: " + (Tray == null ? null : Tray.Text));
            }
            // Recorded before the click, so the next Answer for the same title waits for a new
            // form.
            _answered.Add(form);
            // Runs on the form's own UI thread; controls are found by name.
            form.Invoke(new Action(() =>
            {
                LoginForm login = form as LoginForm;
                if (login != null)
                {
                    login.UserName = userName;
                    login.Password = password;
                }
                ((CheckBox)form.Controls["_rememberAnswer"]).Checked = remember;
                ((Button)form.Controls[button]).PerformClick();
            }));
        }

        public void Menu(int item)
        {
            ContextMenuStrip menu = Tray.ContextMenuStrip;
            // BeginInvoke does not wait, so a click that opens a dialog or ends the message loop
            // does not block the test thread.
            menu.BeginInvoke(new Action(() => menu.Items[item].PerformClick()));
        }

        /// <summary>"Выход"; true when Program.Main has returned and let go of the tray icon.</summary>
        public bool Exit()
        {
            Menu(1);
            return _thread.Join(10000) && Checker == null;
        }

        public void Dispose()
        {
            // A null tray means the program has no checker yet or has already exited, so there is
            // no menu to click.
            if (Running && Tray != null)
            {
                Exit();
            }
        }

        private Form Find(string title)
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Invoke needs a created handle, so forms still being built are skipped until
                    // a later poll.
                    if (form.Text == title && form.IsHandleCreated && !_answered.Contains(form))
                    {
                        return form;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // the list changed while it was read: look again
            }
            return null;
        }

        private static void Wait(Func<bool> condition, int seconds)
        {
            // On timeout the loop just returns; each caller checks the outcome itself.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
        }
    }
}
