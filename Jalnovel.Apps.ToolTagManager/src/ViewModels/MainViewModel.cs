/*
 * Drives the main window. The constructor subscribes to the API manager's error event and creates
 * a single shared login view whose Done event runs Login_Done. RequestLogin opens that view.
 * Login_Done authorizes the response, then loads resellers, manufacturers and sometimes tools
 * before showing the write-tags page. A successful sign-in starts a timer that tries to refresh
 * the access token once half its lifetime has passed, and restarts the application when refresh
 * fails after expiry.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Jalnovel.Apps.ToolTagManager.Service;
using Jalnovel.Apps.ToolTagManager.Views;
using Jalnovel.RFID.Driver;
using Jalnovel.WPF.Core;
using Jalnovel.WPF.Core.DesignPattern;
using Jalnovel.WPF.Core.ViewModels;
using Jalnovel.WPF.Resources.Controls;
using Jalnovel.WPF.Security.Controls;
using Jalnovel.WPF.Security.Core;
using Jalnovel.WPF.Security.Models;
using Jalnovel.WPF.Service;
using Serilog;
using Thinktecture.IdentityModel.Client;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
	/// <summary>
	/// View model for the main window
	/// </summary>
	internal class MainViewModel : ViewModelBase, IMainViewModel
	{
		#region Fields

		/// <summary>
		/// Static so the static RequestLogin can use it. The constructor assigns it, so
		/// RequestLogin needs a MainViewModel built first, and a later instance replaces it.
		/// </summary>
		private static ILogger _logger;
		private readonly IApiManager _apiManager;

		private string _token = string.Empty;
		private string _userName = string.Empty;
		private System.Timers.Timer _tokenTimer;
		/// <summary>
		/// Shared with RequestLogin. Each construction creates a new view and subscribes that
		/// instance's Login_Done to it.
		/// </summary>
		private static LoginWebView _login;
		#endregion Fields

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="MainViewModel"/> class.
		/// </summary>
		public MainViewModel(IPageManager pageManager, IApiManager apiManager, ILogger logger)
		{
			this._apiManager = apiManager ?? throw new ArgumentNullException(nameof(apiManager));
			MainViewModel._logger = logger ?? throw new ArgumentNullException(nameof(logger));

			this.PageManager = pageManager ?? throw new ArgumentNullException(nameof(pageManager));

			this._apiManager.ErrorRaised += this.ApiManager_ErrorRaised;

			_login = new LoginWebView(_logger);
			_login.Done += Login_Done;
		}

		#endregion Constructor

		#region Property

		public IPageManager PageManager { get; }

		/// <summary>
		/// Gets or sets the token.
		/// </summary>
		public string Token
		{
			get => _token;
			set
			{
				_token = value;
				OnPropertyChanged(nameof(Token));
			}
		}

		/// <summary>
		/// Gets or sets the user name.
		/// </summary>
		public string UserName
		{
			get => _userName;
			set
			{
				_userName = value;
				OnPropertyChanged(nameof(UserName));
			}
		}

		#endregion Property

		#region Command

		/// <summary>
		/// Gets the close command.
		/// </summary>
		public ICommand CloseCommand => new DelegateCommand(Close);

		/// <summary>
		/// Gets the home command.
		/// </summary>
		public ICommand HomeCommand => new DelegateCommand(Home);

		/// <summary>
		/// Gets the info command.
		/// </summary>
		public ICommand InfoCommand => new DelegateCommand(Info);

		#endregion Command

		#region Public Method

		/// <summary>
		/// Starts the login process
		/// </summary>
		public static void RequestLogin()
		{
			var requestUrl = Identity.GetIdentityRequestUrl();

			_logger.Information($"Requesting user login from url {requestUrl}");

			// The identity request URL is the start address and IdentityConstants.CallbackUri is
			// the callback. The dialog is shown only after Start and Activate.
			_login.Start(new Uri(requestUrl), new Uri(IdentityConstants.CallbackUri));
			_login.Activate();

			_logger.Information("Proceeding to show login dialog.");

			_login.ShowDialog();
		}

		/// <summary>
		/// Handles login done event
		/// </summary>
		/// <param name="sender">source sender</param>
		/// <param name="e">AuthorizeResponse object</param>
		public async void Login_Done(object sender, AuthorizeResponse e)
		{
			_logger.Information("Login Done called, initializing user identity");

			// A failed authorization shows an error window and leaves App.UserIsAuthenticated
			// unchanged here, so the branch below depends on its earlier value.
			await InitializeIdentityAsync(e);

			if (App.UserIsAuthenticated)
			{
				PageManager.ShowLoaderPage();

				_logger.Information("Login Done, user successfully authenticated, contacting api to Initialize Resellers");
				await _apiManager.InitializeResellersAsync();

				// Not awaited, so loading manufacturers overlaps with loading tools. RequestLogin
				// is passed in as a callback.
				var manufacturer = _apiManager.InitializeManufacturersAsync(RequestLogin);

				// Tools are skipped when there are more than two customers and CustomerID is
				// positive. For example, 3 customers with ID 5 skip tools, while 2 customers load
				// them. Task.Delay(1) still gives WhenAll a second task to wait on.
				var tools = (_apiManager.CustomerList.Count > 2 && _apiManager.CustomerID > 0)
					? Task.Delay(1)
					: _apiManager.InitializeToolsAsync(RequestLogin);

				await Task.WhenAll(manufacturer, tools);
				// Runs only after both loads finish, and before switching to the write-tags page.
				await _apiManager.LogAppUserVersionAsync();

				PageManager.ShowWriteTagsPage();
			}
			else
			{
				_logger.Information("Login Done, user is not authenticated");
			}
		}

		/// <summary>
		/// Invoked when the window is loaded
		/// </summary>
		public void OnLoaded()
		{
			PageManager.ShowWelcomePage();

			// An incompatible browser only produces an error window. The login view then has no
			// owner, but login is not blocked here.
			if (global::Jalnovel.WPF.Service.Jalnovel.JalnovelEnvironment.BrowserIsCompatible)
			{
				_login.Owner = Application.Current.MainWindow;
			}
			else
			{
				var message = new MessageWindow("Invalid Browser", "Internet Explorer 9 or greater is required",
					"Please upgrade your browser and try again.", MessageType.Error)
				{
					ShowActivated = true
				};
				message.Show();
			}
		}

		#endregion Public Method

		#region Private Method

		private void ApiManager_ErrorRaised(object sender, EventArgs e)
		{
			// Events that carry any other EventArgs type are ignored.
			var apiException = e as ApiErrorEventArgs;

			if (apiException != null)
			{
				ShowError(apiException.Message, string.Empty);
			}
		}

		/// <summary>
		/// Close the window
		/// </summary>
		private void Close()
		{
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Go to the home page
		/// </summary>
		private void Home()
		{
			PageManager.ShowWelcomePage();
		}

		/// <summary>
		/// Get information about the version
		/// </summary>
		private void Info()
		{
			var version = Assembly.GetEntryAssembly().GetName().Version;
			var message = new MessageWindow("INFO",
				$"Current version: {version.Major}.{version.Minor} build {version.Build}", string.Empty,
				MessageType.Information);
			message.Show();
		}

		private async Task InitializeIdentityAsync(AuthorizeResponse e)
		{
			if (!await Identity.AuthorizeAsync(e))
			{
				var message = new MessageWindow("Error", "Authorisation Failed", string.Empty,
					MessageType.Error);
				message.Show();
			}
			else
			{
				App.UserIsAuthenticated = true;

				UserName = "User: " + Identity.UserIdToken.Name;

				// A new timer is created on every successful sign-in, replacing the previous one.
				SetupTokenTimer();
			}
		}

		private void SetupTokenTimer()
		{
			// Disposing the previous timer stops its ticks, so only one check timer stays live.
			_tokenTimer?.Dispose();
			// The interval is in milliseconds. For example, TokenExpirationCheckMinutes of 5 gives
			// 300000.
			_tokenTimer = new System.Timers.Timer
			{
				Interval = 60000 * IdentityConstants.TokenExpirationCheckMinutes
			};

			_tokenTimer.Elapsed += TokenTimer_Elapsed;
			_tokenTimer.Enabled = true;
			_tokenTimer.Start();
		}

		/// <summary>
		/// Calls are removed in non-DEBUG builds, so Token only changes in debug builds.
		/// BeginInvoke moves the update onto the UI thread from the timer thread.
		/// </summary>
		[Conditional("DEBUG")]
		private void ShowTokenInfo(string status)
		{
			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
				new Action(() => Token = status));
		}

		private void TokenTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// With NotBefore at 10:00 and Expires at 11:00, the session is 3600 s and half is 1800
			// s. From 10:30 onward, each tick attempts a refresh.
			var sessionLength = (Identity.UserAccessToken.Expires - Identity.UserAccessToken.NotBefore);
			var fiftyPercentOfSession = sessionLength.TotalSeconds / 2;

			if (Identity.UserAccessToken.Expires.AddSeconds(-fiftyPercentOfSession) < DateTime.Now)
			{
				// Blocks the timer thread until the refresh completes. If refresh fails before
				// expiry, nothing happens and the next tick retries.
				if (Identity.RefreshUserAccessToken().Result)
				{
					var message =
						$"Access token will expire at {Identity.UserAccessToken.Expires.ToString("dd/MM/yyyy HH:mm:ss")}";
					ShowTokenInfo(message);
				}
				else if (Identity.UserAccessToken.Expires <= DateTime.Now)
				{
					// Reached only when refresh failed and the token has already expired. Restart
					// is requested before the current instance shuts down.
					MessageBox.Show("Token Expired");
					System.Windows.Forms.Application.Restart();
					// The timer runs on a thread-pool thread, and Shutdown must run on the UI thread.
					Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
				}
			}
			else
			{
				// Before the midpoint, each tick only reports the remaining lifetime, truncated to
				// whole seconds.
				var message =
					$"Access token expires in {(int)(Identity.UserAccessToken.Expires - DateTime.Now).TotalSeconds} seconds";
				ShowTokenInfo(message);
			}
		}

		#endregion Private Method
	}
}
