/*
 * Shows the month's incoming traffic from a web portal in a tray balloon. Each check logs in with
 * a form POST, follows the redirect with the returned cookies, and finds the link labelled with
 * the current month. It downloads that page and shows its first number followed by mb. Credentials
 * come from encrypted settings or LoginForm prompts; a failed login or a proxy 407 clears them and
 * the check retries with a new prompt. Initialize must run first: it installs the process-wide
 * certificate callback, loads settings, creates the icon, runs one check and starts the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.IO;

namespace SybeRo
{
    internal class TrafficChecker : IDisposable
    {
        private NotifyIcon _notification;
        private System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Base64 SHA-1 hashes of issuer names accepted in this run, including those loaded from
        /// settings.
        /// </summary>
        private List<string> _trustedIssuers;
        /// <summary>
        /// Plain-text credentials held in memory; null or empty makes the next request prompt for
        /// them.
        /// </summary>
        private string _userName;
        private string _password;
        private string _proxyUserName;
        private string _proxyPassword;

        internal void Initialize()
        {
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

            // When the setting is not null this is the same list object, so an Add to
            // _trustedIssuers also changes the setting's in-memory list.
            _trustedIssuers = Properties.Settings.Default.TrustedIssuers 
                ?? new List<string>();

            // An empty setting means nothing was remembered, so the field stays null and the first
            // check prompts.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.UserName))
            {
                _userName = Security.DecryptValue(Properties.Settings.Default.UserName);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.Password))
            {
                _password = Security.DecryptValue(Properties.Settings.Default.Password);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyUserName))
            {
                _proxyUserName = Security.DecryptValue(Properties.Settings.Default.ProxyUserName);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyPassword))
            {
                _proxyPassword = Security.DecryptValue(Properties.Settings.Default.ProxyPassword);
            }

            _notification = new NotifyIcon();
            _notification.Icon = new Icon("icon.ico");
            _notification.Visible = true;

            _notification.ContextMenuStrip = new ContextMenuStrip();
            _notification.ContextMenuStrip.Items.Add("Проверить сейчас", null, NotificationMenuGetDataNow_Click);
            _notification.ContextMenuStrip.Items.Add("Выход", null, NotificationMenuExit_Click);

            // The first check runs synchronously here, before the timer exists, so any login or
            // certificate prompt appears at startup.
            UpdateIncomingTrafficAmount();

            // With the default UpdateInterval of 30, the interval becomes 30 * 60 * 1000 =
            // 1,800,000 ms.
            _timer = new System.Windows.Forms.Timer();

            // переводим минуты в миллисекунды
            _timer.Interval = Properties.Settings.Default.UpdateInterval * 60 * 1000;
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// Installed for every HTTPS request in the process. Errors other than an untrusted chain
        /// are rejected. An untrusted chain passes when its issuer's hash is already trusted;
        /// otherwise the user decides through ServerCertificateError.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // пользователь может доверять только организации, выпустившей сертификат;
            // несовпадение имени узла или отсутствие сертификата не подтверждаются
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                return false;
            }

            bool res = false;

            string issuer = certificate.Issuer;
            foreach (string trustedIssuer in _trustedIssuers)
            {
                if (Security.IsMatch(issuer, trustedIssuer))
                {
                    res = true;
                    break;
                }
            }

            if (!res)
            {
                using (ServerCertificateError errorForm = new ServerCertificateError())
                {
                    errorForm.SetErrorDetailsText("Организация: " + issuer);
                    if (errorForm.ShowDialog() == DialogResult.OK)
                    {
                        string hash = Security.GetHash(issuer);
                        // Added to the in-memory list so further requests in this run pass without
                        // asking again.
                        _trustedIssuers.Add(hash);

                        if (errorForm.RememberAnswerChecked)
                        {
                            // The setting has no default value, so it is null until something is
                            // first saved.
                            if (Properties.Settings.Default.TrustedIssuers == null)
                            {
                                Properties.Settings.Default.TrustedIssuers = new List<string>();
                            }
                            Properties.Settings.Default.TrustedIssuers.Add(hash);
                            Properties.Settings.Default.Save();
                        }

                        res = true;
                    }
                    else
                    {
                        // Raised inside the TLS handshake, so callers receive it wrapped.
                        // CheckWebExceptionIsNotProxyAuthenticationFailed rethrows it unwrapped
                        // for UpdateIncomingTrafficAmount.
                        throw new UserCanceledException();
                    }
                }
            }

            return res;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // ошибка сети не должна завершать программу: следующая проверка по таймеру
            try
            {
                UpdateIncomingTrafficAmount();
            }
            catch (WebException ex)
            {
                // No balloon is shown on this path, so the tray keeps its previous text until a
                // later tick succeeds.
                Logger.WriteError(ex);
            }
        }

        /// <summary>
        /// Not wrapped in a catch: a WebException here reaches Application_ThreadException in
        /// Program and is logged there.
        /// </summary>
        private void NotificationMenuGetDataNow_Click(object sender, EventArgs e)
        {
            UpdateIncomingTrafficAmount();
        }

        /// <summary>
        /// Repeats a check until it ends with a result or a cancel message. Each authentication
        /// catch clears only the in-memory pair and loops, so the next pass prompts again;
        /// remembered settings keep their old values. Any other exception leaves the loop and
        /// propagates to the caller.
        /// </summary>
        private void UpdateIncomingTrafficAmount()
        {
            bool res = false;
            do
            {
                try
                {
                    // Set before each attempt, so both success and a user cancel end the loop;
                    // only the two authentication catches reset it.
                    res = true;
                    string amount = GetIncomingTrafficAmount();
                    ShowNotification(amount);
                }
                catch (UserCanceledException)
                {
                    ShowNotification("Отменено пользователем.");
                }
                catch (WebAuthenticationFailedException)
                {
                    _userName = string.Empty;
                    _password = string.Empty;
                    res = false;
                }
                catch (ProxyAuthenticationFailedException)
                {
                    _proxyUserName = string.Empty;
                    _proxyPassword = string.Empty;
                    res = false;
                }
            } while (!res);
        }

        /// <summary>
        /// Uses one text for the tooltip, balloon title and body. The balloon timeout setting
        /// defaults to 5000 ms.
        /// </summary>
        private void ShowNotification(string text)
        {
            _notification.Text = text;
            _notification.BalloonTipText = text;
            _notification.BalloonTipTitle = text;
            _notification.BalloonTipIcon = ToolTipIcon.Info;
            _notification.ShowBalloonTip(Properties.Settings.Default.ToolTipDelayTimeout);
        }

        private void NotificationMenuExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// The login, the redirect page and the month page are fetched in that order. The result is
        /// the first run of digits, commas and dots followed by optional spaces and mb, ignoring
        /// case. For example, 1,234.5 MB is returned as written; the result is null when nothing
        /// matches.
        /// </summary>
        private string GetIncomingTrafficAmount()
        {
            HttpWebRequest request = AuthenticateWebUser();
            request = InitializeDetailedViewRequest(request);
            if (request == null)
            {
                // на странице статистики ещё нет ссылки за текущий месяц
                return "Нет данных за текущий месяц.";
            }
            HttpWebResponse response = GetResponse(request);

            string html = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();

            const string regExpTrafficCaption = @"[\d,.]+\s*mb";
            Match m = Regex.Match(HttpUtility.HtmlDecode(html), regExpTrafficCaption, RegexOptions.IgnoreCase);
            string res = null;

            if (m.Success)
            {
                res = m.Value;
            }

            return res;
        }

        /// <summary>
        /// Rethrows the same WebException unless it stands for a proxy 407 or a user cancel, which
        /// become the dedicated exceptions. Redirects come back as ordinary responses when
        /// AllowAutoRedirect is off.
        /// </summary>
        private static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                CheckWebExceptionIsNotProxyAuthenticationFailed(ex);
                throw;
            }
        }

        private static void CheckWebExceptionIsNotProxyAuthenticationFailed(WebException ex)
        {
            string exceptionMessage = ex.ToString();

            string exceptionRegEx = @".*\(407\) Proxy Authentication Required.*";
            // Matches text such as (407) Proxy Authentication Required anywhere in the exception's
            // ToString, ignoring case. Returning normally means the caller rethrows the original.
            if (Regex.IsMatch(exceptionMessage, exceptionRegEx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                throw new ProxyAuthenticationFailedException();
            }

            // отказ пользователя в проверке сертификата приходит внутри WebException
            if (ex.GetBaseException() is UserCanceledException)
            {
                throw new UserCanceledException();
            }
        }

        /// <summary>
        /// Fetches the page for request, the redirect after login. It looks for an &lt;a&gt; whose
        /// text is the current month formatted with LinkDateFormat in invariant culture; the
        /// default MMM-yyyy gives the English three-letter month, a hyphen and the year. Returns a
        /// request for that link with the same Cookie header, or null when no such link exists.
        /// </summary>
        private HttpWebRequest InitializeDetailedViewRequest(HttpWebRequest request)
        {
            // нужно спарсить файлик и непосредственно получить url
            HttpWebResponse response = GetResponse(request);

            string html = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();

            string singleQuote = "singleQuote";
            string doubleQuote = "doubleQuote";
            string linkDateFormat = DateTime.Now.ToString(Properties.Settings.Default.LinkDateFormat, CultureInfo.InvariantCulture);
            // The lookbehind needs an <a tag with href= before the value. An optional opening
            // quote is captured in the singleQuote or doubleQuote group. The value then runs up to
            // the matching quote, or, when unquoted, over non-space characters and must be
            // followed by whitespace. The lookahead requires the rest of the tag, then the month
            // text between > and </a>.
            string regExpLink = string.Format(CultureInfo.InvariantCulture,
                @"(?<=<a[^>]*href=)(?:(?<{0}>')|(?<{1}>""))?(?({0})[^']|(?({1})[^""]|[^\s>]))*(?({0})\k<{0}>|(?({1})\k<{1}>|\s))(?=[^>]*>\s*{2}\s*</a>)",
                singleQuote, doubleQuote, linkDateFormat);
            Match m = Regex.Match(html, regExpLink, RegexOptions.IgnoreCase);
            HttpWebRequest detailedViewRequest = null;

            if (m.Success)
            {
                string link = HttpUtility.HtmlDecode(m.Value);

                if (m.Groups[singleQuote].Success)
                {
                    // The value cannot contain its own quote character, so this removes just the
                    // delimiters.
                    link = link.Replace(m.Groups[singleQuote].Value, string.Empty);
                }
                else if (m.Groups[doubleQuote].Success)
                {
                    link = link.Replace(m.Groups[doubleQuote].Value, string.Empty);
                }

                Uri uri = request.RequestUri;
                // Every link is placed at the site root: the request's scheme, host and port, one
                // slash, then the link without leading slashes. So a/b and /a/b give the same
                // address.
                string absoluteLink = uri.GetLeftPart(UriPartial.Authority) + "/" + link.TrimStart('/');

                detailedViewRequest = CreateHttpWebRequest(absoluteLink);
                detailedViewRequest.Headers[HttpRequestHeader.Cookie] = request.Headers[HttpRequestHeader.Cookie];
            }

            return detailedViewRequest;
        }

        /// <summary>
        /// Builds a request and, when the system proxy applies to url, attaches proxy credentials,
        /// prompting first if none are held. A cancelled prompt throws UserCanceledException
        /// directly, with no WebException around it.
        /// </summary>
        private HttpWebRequest CreateHttpWebRequest(string url)
        {
            HttpWebRequest res = WebRequest.Create(url) as HttpWebRequest;

            // проверим, может на ресурс нужно авторизоваться
            Uri uri = new Uri(url);
            Uri proxyUri = res.Proxy.GetProxy(uri);
            // Uri's != compares values, and GetProxy returns the destination itself when the
            // request bypasses the proxy.
            if (proxyUri != uri)
            {
                // требуется прокси, будем спрашивать у пользователя
                if (string.IsNullOrEmpty(_proxyUserName) || string.IsNullOrEmpty(_proxyPassword))
                {
                    using (LoginForm loginForm = new LoginForm())
                    {
                        loginForm.Text = "Авторизация прокси";
                        if (loginForm.ShowDialog() == DialogResult.OK)
                        {
                            _proxyUserName = loginForm.UserName;
                            _proxyPassword = loginForm.Password;

                            if (loginForm.RememberMeChecked)
                            {
                                Properties.Settings.Default.ProxyUserName = Security.EncryptValue(_proxyUserName);
                                Properties.Settings.Default.ProxyPassword = Security.EncryptValue(_proxyPassword);
                                Properties.Settings.Default.Save();
                            }
                        }
                        else
                        {
                            throw new UserCanceledException();
                        }
                    }
                }

                res.Proxy.Credentials = new NetworkCredential(_proxyUserName, _proxyPassword);
            }

            return res;
        }

        /// <summary>
        /// Joins name=value pairs into a Cookie header: [A=1, B=2] becomes A=1; B=2, and an empty
        /// list gives an empty string.
        /// </summary>
        private static string JoinCookiesForRequest(List<string> cookies)
        {
            StringBuilder res = new StringBuilder();
            foreach (string cookie in cookies)
            {
                if (res.Length != 0)
                {
                    res.Append("; ");
                }
                res.Append(cookie);
            }
            return res.ToString();
        }

        /// <summary>
        /// Takes a Set-Cookie header, where several cookies arrive joined by commas, and keeps each
        /// cookie's leading name=value. For A=1; path=/, B=2 the result is [A=1, B=2]. path=/ is
        /// skipped because it follows a semicolon, not a comma or the start.
        /// </summary>
        private static List<string> SplitCookiesFromResponse(string cookies)
        {
            string cookieValueGroupName = "cookieValue";
            // cookie начинается с имени и "=", поэтому запятая в дате expires их не разделяет
            string regExpCookieValue = string.Format(CultureInfo.InvariantCulture, @"(?:^|,)\s*(?<{0}>[^;,=\s]+=[^;,]*)", cookieValueGroupName);

            MatchCollection matches = Regex.Matches(cookies, regExpCookieValue);
            List<string> cookieValues = new List<string>();
            foreach (Match match in matches)
            {
                if (match.Success)
                {
                    Group group = match.Groups[cookieValueGroupName];
                    if (group.Success)
                    {
                        cookieValues.Add(group.Value);
                    }
                }
            }

            return cookieValues;
        }

        /// <summary>
        /// Logs in by POSTing the url-encoded form, prompting first when either credential is
        /// missing. A reply with fewer than two cookies counts as a failed login. Otherwise it
        /// returns a request for the Location header, which is passed as is and so must be an
        /// absolute URL, carrying those cookies.
        /// </summary>
        private HttpWebRequest AuthenticateWebUser()
        {
            if (string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password))
            {
                UpdateWebUserCredentials();
            }

            HttpWebRequest request = CreateHttpWebRequest(Properties.Settings.Default.LoginUrl);
            // Without this the redirect would be followed, and the login response's Set-Cookie and
            // Location headers would be lost.
            request.AllowAutoRedirect = false;
            byte[] byteArray = Encoding.UTF8.GetBytes("LOGIN=" + HttpUtility.UrlEncode(_userName) + "&PASSWD=" + HttpUtility.UrlEncode(_password) + "&URL=portal.example");

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // Method, type and length must be set before GetRequestStream; they cannot be changed
            // afterwards.
            request.ContentLength = byteArray.Length;

            try
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(byteArray, 0, byteArray.Length);
                }
            }
            catch (WebException ex)
            {
                // The connection is opened when the request stream is requested, so a proxy 407 or
                // a certificate cancel can surface here as well as in GetResponse.
                CheckWebExceptionIsNotProxyAuthenticationFailed(ex);
                throw;
            }

            HttpWebResponse response = GetResponse(request);
            response.Close();

            // A missing Set-Cookie header becomes an empty string, which gives no cookies and so a
            // failed login.
            List<string> cookies = SplitCookiesFromResponse(response.Headers[HttpResponseHeader.SetCookie] ?? string.Empty);
            if (cookies.Count < 2)
            {
                throw new WebAuthenticationFailedException();
            }

            HttpWebRequest redirectRequest = CreateHttpWebRequest(response.Headers[HttpResponseHeader.Location]);

            redirectRequest.Headers[HttpRequestHeader.Cookie] = JoinCookiesForRequest(cookies);

            return redirectRequest;
        }

        /// <summary>
        /// OK keeps the entered pair in memory and, when RememberMeChecked is set, also stores both
        /// values encrypted in user settings. Cancel throws UserCanceledException, which
        /// UpdateIncomingTrafficAmount turns into a balloon message.
        /// </summary>
        private void UpdateWebUserCredentials()
        {
            using (LoginForm loginForm = new LoginForm())
            {
                loginForm.Text = "Авторизация на веб-сайте";
                if (loginForm.ShowDialog() == DialogResult.OK)
                {
                    _userName = loginForm.UserName;
                    _password = loginForm.Password;

                    if (loginForm.RememberMeChecked)
                    {
                        Properties.Settings.Default.UserName = Security.EncryptValue(_userName);
                        Properties.Settings.Default.Password = Security.EncryptValue(_password);
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    throw new UserCanceledException();
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Called from Program's exit handler. Disposing the NotifyIcon removes it from the tray,
        /// and disposing the timer stops further ticks.
        /// </summary>
        public void Dispose()
        {
            if (_notification != null)
            {
                _notification.Dispose();
                _notification = null;
            }
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        #endregion
    }
}
