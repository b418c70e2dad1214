using System;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;

namespace GoogleLib.Service
{
    /// <summary>
    /// Code Receiver for installed applications
    ///
    /// This allows to use a loopback address (i.e. http://localhost:port/authorize/) as a redirect URI to 
    /// receive the user's code on installed applications.
    /// 
    /// It opens a HTTP Listener on a random port, shows the authorization code URL in a login window
    /// or in the default browser, intercepts the redirect to the loopback address, and stops the listener.
    ///  
    /// Use this code receiver as a way to avoid being prompted to copy and paste the token, and to avoid
    /// using the OOB (urn:ietf:wg:oauth:2.0:oob) uri.
    /// </summary>
    internal class NativeServiceCodeReceiver : Google.Apis.Auth.OAuth2.ICodeReceiver
    {
        // loopback callback "http://localhost:{0}/authorize/"
        const string LoopbackCallback = "http://localhost:{0}/authorize/";

        // response to user after code has been received
        const string ClosePageResponse =
          @"<html>
          <head><title>OAuth 2.0 Authentication Token Received</title></head>
          <body>
            Received verification code. Closing...
            <script type='text/javascript'>
              window.setTimeout(function() {
                  window.open('', '_self', ''); 
                  window.close(); 
                }, 1000);
              // if (window.opener) { window.opener.checkToken(); }
              window.close();
            </script>
          </body>
        </html>";

        // callback redirect URL (random if empty)
        private string redirectUri;

        public AuthMode AuthMode { get; set; }
        /// <summary>
        /// NativeServiceCodeReceiver contstructor
        /// </summary>
        public NativeServiceCodeReceiver()
        {
            this.AuthMode = AuthMode.InternetExplorer;
        }

        /// <summary>
        /// Gets the URI to redirect to. 
        /// This property returns a loopback address on a random port:
        ///   http://localhost:port/authorize/
        /// </summary>
        public string RedirectUri
        {
            get
            {
                // The port is chosen once and cached, so the listener prefix and the redirect URI
                // sent in the authorization request stay identical across calls.
                if (string.IsNullOrEmpty(this.redirectUri))
                    return this.redirectUri = string.Format(LoopbackCallback, GetRandomUnusedPort());
                return this.redirectUri;
            }
        }

        /// <summary>
        /// Returns true on Windows XP and Windows Server 2003
        /// </summary>
        private static bool IsWindowsXP()
        {
            // Major version 5 with a non-zero minor covers 5.1 and 5.2; Windows 2000 (5.0) is
            // excluded.
            return Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor != 0;
        }

        /// <summary>
        /// Returns a free port on the loopback adapter, on Windows XP a random port above 8088
        /// </summary>
        private static int GetRandomUnusedPort()
        {
            if (IsWindowsXP())
                return 8088 + new Random().Next(1, 4000);
            // Port 0 lets the OS pick a free loopback port; the listener is stopped right away, so
            // another process could take the port before HttpListener binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                listener.Stop();
            }
        }

        public string Username { get; set; }

        /// <summary>
        /// Receives the authorization code.
        /// </summary>
        // !Awaits user input in window dialog...
        public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(
            AuthorizationCodeRequestUrl url,
            CancellationToken taskCancellationToken)
        {
            var authorizationUrl = url.Build().ToString();
            NameValueCollection _authValues = new NameValueCollection();
            System.Diagnostics.Process pro = null;
            // The prefix must end with a slash, which the LoopbackCallback format guarantees.
            using (var listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add(this.RedirectUri);
                try
                {
                    listener.Start();

                    GoogleLib.Authentication.AuthorizeWindow _authWindow = null;
                    Thread windowThread = null;

                    if (this.AuthMode == GoogleLib.Service.AuthMode.Native)
                    {
                        // The username is escaped so an address containing '+' or '&' cannot
                        // corrupt the query string; a null username sends an empty hint.
                        pro = launchBrowser(authorizationUrl + "&login_hint=" + Uri.EscapeDataString(this.Username ?? string.Empty));
                        // A browser already running takes the page from the one started here,
                        // which then exits at once; only a window of its own (-nomerge, or the
                        // first instance) tells by exiting that it was closed.
                        // If the browser is closed without completing sign-in, a request to our
                        // own redirect URI unblocks GetContextAsync so the await does not hang
                        // forever.
                        pro.EnableRaisingEvents = pro.StartInfo.Arguments.StartsWith("-nomerge ")
                            || !Process.GetProcessesByName(Path.GetFileNameWithoutExtension(pro.StartInfo.FileName)).Any(x => x.Id != pro.Id);
                        pro.Exited += (sender, args) =>
                        {
                            if (!_authValues.HasKeys())
                            {
                                using (WebClient wClient = new WebClient())
                                {
                                    wClient.DownloadStringAsync(new Uri(this.RedirectUri));
                                }
                            }
                        };
                    }
                    if (this.AuthMode == GoogleLib.Service.AuthMode.InternetExplorer)
                    {
                        // The embedded window needs its own STA thread with a modal loop, since
                        // the awaiting caller must stay free to accept the redirect.
                        windowThread = new System.Threading.Thread(() =>
                        {
                            try
                            {
                                using (_authWindow = new Authentication.AuthorizeWindow())
                                {
                                    _authWindow.Email = this.Username;
                                    _authWindow.Initialize(new Uri(authorizationUrl));
                                    _authWindow.ShowDialog();
                                    // On cancel, hitting the redirect URI with no query values
                                    // releases the listener; the result then has no code.
                                    if (_authWindow.DialogResult == DialogResult.Cancel)
                                    {
                                        using (var webclient = new WebClient())
                                        {
                                            webclient.DownloadData(this.RedirectUri);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The error is handed to the listener, so the sign-in fails with it
                                // instead of waiting for a redirect that cannot come.
                                using (var webclient = new WebClient())
                                {
                                    webclient.DownloadDataAsync(new Uri(this.RedirectUri + "?error=" + Uri.EscapeDataString(ex.Message)));
                                }
                            }
                        });

                        windowThread.SetApartmentState(ApartmentState.STA);
                        windowThread.Start();
                    }

                    // Completes on the first request to the prefix, whether it is the real
                    // redirect or one of the self-requests above, unless the caller cancels first.
                    var getContext = listener.GetContextAsync();
                    await Task.WhenAny(getContext, Task.Delay(Timeout.Infinite, taskCancellationToken)).ConfigureAwait(false);
                    taskCancellationToken.ThrowIfCancellationRequested();
                    var context = await getContext.ConfigureAwait(false);
                    // Captured before responding so the exited handler sees keys and skips its
                    // wake-up request.
                    _authValues = context.Request.QueryString;
                    var response = context.Response;

                    // answer the browser with a page that closes itself
                    using (var sw = new StreamWriter(response.OutputStream))
                    {
                        sw.WriteLine(ClosePageResponse);
                        sw.Flush();
                    }
                    response.OutputStream.Close();

                    // The window belongs to the STA thread, so it must be closed through
                    // BeginInvoke rather than directly from this thread.
                    if (_authWindow != null && _authWindow.Visible)
                        _authWindow.BeginInvoke(new Authentication.CloseWindowHandler(_authWindow.CloseWindow));

                    if (pro != null && !pro.HasExited)
                        pro.CloseMainWindow();

                }
                catch (Exception ex) when (!taskCancellationToken.IsCancellationRequested)
                {
                    // Errors are shown rather than thrown, so the caller receives whatever values
                    // were captured, possibly none. A cancellation is thrown to the caller.
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    listener.Close();
                }
                // Only the first value per key is kept when the query repeats a key.
                return new AuthorizationCodeResponseUrl(_authValues.AllKeys.ToDictionary(k => k, k => _authValues[k]));
            }
        }

        /// <summary>
        /// determine broswer to use, as fallback use IE
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public Process launchBrowser(string url) {
            // Falls back to iexplore.exe when no user choice is registered or the ProgId matches
            // none of the listed names.
            String browserPath = "iexplore.exe";
            using (Microsoft.Win32.RegistryKey userChoiceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    object progIdValue = userChoiceKey.GetValue("Progid");
                    if (progIdValue != null)
                    {
                        // ProgId is matched by substring, case-insensitive.
                        if (progIdValue.ToString().ToLower().Contains("chrome"))
                            browserPath = "chrome.exe";
                        else if (progIdValue.ToString().ToLower().Contains("firefox"))
                            browserPath = "firefox.exe";
                        else if (progIdValue.ToString().ToLower().Contains("safari"))
                            browserPath = "safari.exe";
                        else if (progIdValue.ToString().ToLower().Contains("opera"))
                            browserPath = "opera.exe";
                    }
                }
            }
            bool usesIE = browserPath == "iexplore.exe";
            Process pro = null;
            try
            {
                pro = Process.Start(
                    new ProcessStartInfo(browserPath, (usesIE ? "-nomerge " : "") + url)
                );
            }
            catch {
                // If the chosen browser executable cannot be started, IE is retried; a failure
                // here propagates to the caller.
                pro = Process.Start(new ProcessStartInfo("iexplore.exe", (usesIE ? "-nomerge " : "") + url));
            }
            return pro;
        }

    }
}
