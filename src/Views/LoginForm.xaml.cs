/*
 * Code-behind for the login page plus a toolbar badge for the API request queue. Sign-in can start
 * from the button or from finishing the password field; both use one handler that runs the Auth0
 * login behind a loading indicator when App.UseAuth0 is set. The Remember Me switch is saved to
 * secure storage each time it changes. The badge item subscribes to static Api events when it is
 * built and shows either the queue length or a shield icon.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Behaviors;
using Duende.IdentityModel.OidcClient;
using Microsoft.Maui.Devices;
using MauiRouteApp.Datatier.Messages;


using Newtonsoft.Json;

namespace MauiRouteApp.Views
{
    public partial class LoginForm : ContentPage
    {
        /// <summary>
        /// Outcome of comparing the app version with the required version; the field below starts
        /// at None.
        /// </summary>
        public enum VersionCheckState
        {
            None,
            FailedToCheck,
            NeedsUpdate,
            UpdateToDate
        }

        CrossStorage _crossStorage;
        VersionCheckState _versionCheckState = VersionCheckState.None;
        uint _imageTaps;
        uint _versionLabelTaps;


        public LoginForm()
        {
            InitializeComponent();

            VersionLabel.Text = $"Version {AppInfo.VersionString} ({AppInfo.BuildString}) ";

            _crossStorage = new();

            SignInButton.PressedAsync = SignInButton_PressedAsync;   // wires up double-tap prevention
        }


        /// <summary>
        /// The switch state is written under the key "LoginForm.RememberMe" on every toggle, so
        /// storage always holds the latest value.
        /// </summary>
        async void RememberMeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (sender is Switch switchControl)
            {
                Console.WriteLine("Attempting to save RememberMe to secure storage");
                await _crossStorage.Secure.InsertObject("LoginForm.RememberMe", switchControl.IsToggled);
                Console.WriteLine("RememberMe saved to secure storage");
            }
        }


        /// <summary>
        /// When App.UseAuth0 is false, this only logs the tap. Exceptions from the login are caught
        /// and logged, so callers that do not await it see no failure.
        /// </summary>
        async Task SignInButton_PressedAsync()
        {
            Console.WriteLine("SignInButton tapped");
            if (App.UseAuth0)
            {
                try
                {
                    await LoadingIndicator.ShowUntilDone(() => App.OnAuth0Login(SignInButton));
                }
                catch (Exception ex)
                {
                    // Handle any exceptions that occur
                    Console.WriteLine("Exception in SignInButton.Clicked: " + ex.Message);
	                Console.WriteLine("Stack Trace: " + ex.StackTrace);
                }
            }
        }


        void PasswordField_Completed(object sender, EventArgs e)
        {
            if (sender is Entry entry)
            {
                entry.IsEnabled = false;        // Workaround for double-call issue on Android
                entry.IsEnabled = true;

                // The returned task is not awaited, so this handler returns before the login
                // finishes.
                SignInButton_PressedAsync();    // As if the user had tapped the Sign In button
            }
        }


        /// <summary>
        /// Fetches system settings while the loading indicator shows, then takes the Android
        /// required version on Android and the iOS field on every other platform.
        /// </summary>
        async Task CheckAppVersion()
        {
            GetSystemSettingsResponse response =
                await LoadingIndicator.ShowUntilDone(() => Api.GetSystemSettings());

            string requiredVersionString = "";
            if (DeviceInfo.Platform == DevicePlatform.Android)
                requiredVersionString = response.systemSettings.cylaTroAndroidVersion;
            else
                requiredVersionString = response.systemSettings.cylaTroIOSVersion;

            Version appVersion = Utils.ParseVersion(App.Version);

        }


        void HandleVersionLabelTapped(object? sender, EventArgs e)
        {
            _versionLabelTaps++;
        }
    }

    public class RequestQueueBadgeToolbarItem : ToolbarItem
    {
        public RequestQueueBadgeToolbarItem()
        {
            UpdateImageForQueueCount(Api.RequestQueue.Count);

            Api.ProcessQueueChanged += HandleApiProcessQueueChanged;
            Api.IsThrottlingRequestsChanged += HandleApiThrottlingRequestsChanged;
            Clicked += App.HandleRequestBadgeClicked;
        }


        ~RequestQueueBadgeToolbarItem()
        {
            Api.ProcessQueueChanged -= HandleApiProcessQueueChanged;
            Api.IsThrottlingRequestsChanged -= HandleApiThrottlingRequestsChanged;
        }


        /// <summary>
        /// A count of 0 clears the text and shows the shield icon; a count of 3 sets the text to
        /// "3" and removes the icon.
        /// </summary>
        void UpdateImageForQueueCount(int count)
        {
            if (count == 0)
            {
                Text = null;
                IconImageSource = ImageSource.FromFile("shield_check_light");
            }
            else
            {
                Text = $"{count}";
                IconImageSource = null;
            }
        }


        Task<bool> HandleApiProcessQueueChanged(AsyncPriorityQueue<Request> requestQueue)
        {
            // The update is posted to the main thread because toolbar properties belong to the UI.
            // The count is read when the posted action runs.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                UpdateImageForQueueCount(requestQueue.Count);
            });
            return Task.FromResult(false);
        }


        void HandleApiThrottlingRequestsChanged(bool throttling)
        {
        }
    }
}
