/*
 * Keeps a top bar's login status, credit balance and auth button text in step with an auth service
 * and a usage-reporting service, raising property change notifications for each shown value. The
 * constructor subscribes to both services' events and reads the current login state, and Dispose
 * removes those subscriptions. LoginAsync and TryAutoLoginAsync update the login flags, then fetch
 * profile and usage together to fill in the email and credit text. The button command either logs
 * out and resets the credits, or raises LoginRequested so the UI can collect credentials and call
 * LoginAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Almetec.Core.Constants;
using Almetec.Core.Helpers;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;

namespace Almetec.Core.ViewModels
{
    public class TopBarViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly IAuthService _authService;
        private readonly IAlmetecSettings _settings;
        private readonly IAgenticService _agenticService;

        private bool _isLoggedIn;
        private bool _isLowCredit;
        private string _statusText = "Not logged in";
        private string _creditText = "0";

        public TopBarViewModel(IAuthService authService, IAlmetecSettings settings, IAgenticService agenticService)
        {
            _authService = authService;
            _settings = settings;
            _agenticService = agenticService;

            // Both services keep a reference to this instance through these handlers until Dispose
            // unsubscribes them.
            _authService.AuthStateChanged += OnAuthStateChanged;
            _agenticService.UsageUpdated += OnUsageUpdated;

            AuthCommand = new RelayCommand(ExecuteAuthCommand);
            CreditClickCommand = new RelayCommand(() => BrowserHelper.OpenUrl("https://vendor.example/pricing"));

            // Reads the state now, so a session that is already active shows as logged in, while
            // credits stay at "0" until usage is loaded.
            UpdateAuthState();
        }

        #region Properties

        /// <summary>
        /// Whether the user is currently logged in
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            private set
            {
                // AuthButtonText is computed from _isLoggedIn, so it is notified only when the
                // login flag actually changes.
                if (SetProperty(ref _isLoggedIn, value))
                {
                    OnPropertyChanged(nameof(AuthButtonText));
                }
            }
        }

        /// <summary>
        /// Whether the credit balance is low (warning color)
        /// </summary>
        public bool IsLowCredit
        {
            get => _isLowCredit;
            private set => SetProperty(ref _isLowCredit, value);
        }

        /// <summary>
        /// Status text: email or "Not logged in"
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Credit balance text
        /// </summary>
        public string CreditText
        {
            get => _creditText;
            private set => SetProperty(ref _creditText, value);
        }

        /// <summary>
        /// Auth button text: "Login" or "Logout"
        /// </summary>
        public string AuthButtonText => _isLoggedIn ? "Logout" : "Login";

        /// <summary>
        /// Command for login/logout button
        /// </summary>
        public ICommand AuthCommand { get; }

        /// <summary>
        /// Command for opening pricing page
        /// </summary>
        public ICommand CreditClickCommand { get; }

        /// <summary>
        /// API base URL setting
        /// </summary>
        public string ApiBaseUrl
        {
            // Passes straight through to settings with no backing field, and raises no
            // PropertyChanged of its own.
            get => _settings.ApiBaseUrl;
            set => _settings.ApiBaseUrl = value;
        }

        #endregion

        /// <summary>
        /// Event raised when login should be shown.
        /// </summary>
        public event EventHandler LoginRequested;

        /// <summary>
        /// Requests login - raises event for UI to handle.
        /// </summary>
        public void RequestLogin()
        {
            LoginRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Performs login with provided credentials.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string email, string password)
        {
            var result = await _authService.LoginAsync(email, password);

            // On failure the result is returned as is and no shown state changes.
            if (result.Success)
            {
                // Updating state first switches the button and status before the slower requests
                // finish, and StatusText may later be replaced by the profile email.
                UpdateAuthState();
                // Load profile and usage after login
                await LoadProfileAndUsageAsync();
            }

            return result;
        }

        /// <summary>
        /// Attempts auto-login using stored tokens.
        /// </summary>
        public async Task TryAutoLoginAsync()
        {
            // A valid session is used as is, and a token refresh is tried only when the service
            // reports one is possible. If neither applies, nothing changes.
            if (_authService.IsLoggedIn)
            {
                UpdateAuthState();
                await LoadProfileAndUsageAsync();
            }
            else if (_authService.CanRefresh && await _authService.RefreshTokenAsync())
            {
                UpdateAuthState();
                await LoadProfileAndUsageAsync();
            }
        }

        public void Dispose()
        {
            _authService.AuthStateChanged -= OnAuthStateChanged;
            _agenticService.UsageUpdated -= OnUsageUpdated;
        }

        /// <summary>
        /// async void because ICommand execution cannot be awaited, so logout errors are caught
        /// here rather than left to escape.
        /// </summary>
        private async void ExecuteAuthCommand()
        {
            if (IsLoggedIn)
            {
                try
                {
                    await _authService.LogoutAsync();
                    UpdateAuthState();
                    // Credits are reset only after a successful logout, so on failure the old
                    // balance stays visible.
                    CreditText = "0";
                    IsLowCredit = false;
                }
                catch
                {
                    // Logout failed - show the state the auth service still reports
                    UpdateAuthState();
                }
            }
            else
            {
                RequestLogin();
            }
        }

        private void OnAuthStateChanged(object sender, EventArgs e)
        {
            UpdateAuthState();
        }

        private async void OnUsageUpdated(object sender, EventArgs e)
        {
            // Fetch fresh usage data asynchronously
            try
            {
                // The event carries no figures, so each notification starts a new usage request,
                // and a failure leaves the last shown balance.
                var usage = await _authService.GetUsageAsync();
                if (usage != null)
                {
                    UpdateCreditDisplay(usage.CreditBalance);
                }
            }
            catch
            {
                // Silently fail - credit display is not critical
            }
        }

        private void UpdateAuthState()
        {
            IsLoggedIn = _authService.IsLoggedIn;
            // Uses "Logged in" when the service has no email for the session.
            StatusText = IsLoggedIn ? (_authService.UserEmail ?? "Logged in") : "Not logged in";
        }

        private void UpdateCreditDisplay(decimal creditBalance)
        {
            // "N0" rounds to a whole number with the current culture's group separators, so
            // 1234.56 shows as "1,235" under en-US.
            CreditText = creditBalance.ToString("N0");
            // The comparison is inclusive, so a balance exactly at the threshold counts as low.
            IsLowCredit = creditBalance <= AppConstants.LowCreditThreshold;
        }

        private async Task LoadProfileAndUsageAsync()
        {
            try
            {
                // Both requests start before either is awaited, so they run at the same time.
                var profileTask = _authService.GetProfileAsync();
                var usageTask = _authService.GetUsageAsync();

                // WhenAll throws if either task faults, and the catch swallows that, so one failed
                // request also skips the other's display update.
                await Task.WhenAll(profileTask, usageTask);

                // The task has already finished, so this await just returns its result.
                var profile = await profileTask;
                if (profile != null)
                {
                    StatusText = profile.Email;
                }

                var usage = await usageTask;
                if (usage != null)
                {
                    UpdateCreditDisplay(usage.CreditBalance);
                }
            }
            catch
            {
                // Silently fail - don't block UI
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values return false and raise no notification, which is what lets IsLoggedIn
            // skip its extra AuthButtonText notice.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
