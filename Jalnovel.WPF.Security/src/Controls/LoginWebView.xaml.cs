using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;
using Serilog;
using Thinktecture.IdentityModel.Client;

namespace Jalnovel.WPF.Security.Controls
{
    /// <summary>
    /// Shows the identity server's sign-in page and catches its redirect to the callback URI. The
    /// window hides instead of closing, so the same instance can be shown at every sign-in.
    /// </summary>
    public partial class LoginWebView : Window
    {
        private readonly ILogger logger;
        private Uri callbackUri;

        public LoginWebView(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            InitializeComponent();
        }

        /// <summary>
        /// Raised with the authorize response read from the callback URL.
        /// </summary>
        public event EventHandler<AuthorizeResponse> Done;

        /// <summary>
        /// Opens the sign-in page; the navigation to the callback URI ends the sign-in.
        /// </summary>
        public void Start(Uri startUri, Uri callbackUri)
        {
            this.callbackUri = callbackUri;
            this.webBrowser.Navigate(startUri);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null || !e.Uri.AbsoluteUri.StartsWith(this.callbackUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Cancel = true;
            this.logger.Information("Sign-in callback received");
            this.Done?.Invoke(this, new AuthorizeResponse(e.Uri.AbsoluteUri));
            this.Hide();
        }
    }
}
