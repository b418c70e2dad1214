using System;
using System.Windows.Forms;

namespace GoogleLib.Authentication
{
    /// <summary>
    /// Closes the sign-in window on the thread that owns it.
    /// </summary>
    public delegate void CloseWindowHandler();

    /// <summary>
    /// Sign-in window of AuthMode.InternetExplorer: an embedded browser that shows Google's sign-in page.
    /// Closing it by hand leaves DialogResult.Cancel, which ends the sign-in.
    /// </summary>
    public class AuthorizeWindow : Form
    {
        private WebBrowser _browser;

        /// <summary>
        /// The account being signed in, handed to the sign-in page as login_hint.
        /// </summary>
        public string Email { get; set; }

        public AuthorizeWindow()
        {
            this.Text = "Google";
            this.ClientSize = new System.Drawing.Size(480, 640);
            this.StartPosition = FormStartPosition.CenterScreen;
            this._browser = new WebBrowser() { Dock = DockStyle.Fill };
            this.Controls.Add(this._browser);
        }

        public void Initialize(Uri authorizationUrl)
        {
            this._browser.Navigate(authorizationUrl + "&login_hint=" + Uri.EscapeDataString(this.Email ?? string.Empty));
        }

        /// <summary>
        /// Ends the dialog once the code has been received.
        /// </summary>
        public void CloseWindow()
        {
            this.DialogResult = DialogResult.OK;
        }
    }
}
