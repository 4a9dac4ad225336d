/*
 * Runs the sign-in screen: the name typed in AuthenticateNameBox drives authentication,
 * registration and access requests through the shared Main instance, and each outcome is shown as
 * text in LoginErrorLabel. Pressing Enter in the box takes the same path as the authenticate
 * button, and any edit to the box hides the label again. Leaving for settings and coming back both
 * go through the transition callback supplied by the caller.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace Zenronor {
	public partial class Login: UserControl {
		/// <summary>
		/// Back end whose methods carry out the authenticate, register and access-request calls;
		/// also the source of the version text.
		/// </summary>
		private Main Main;
		/// <summary>
		/// Swaps the displayed view; the settings screen uses it both to open and to return to this
		/// control.
		/// </summary>
		private Action<FrameworkElement> transitionTo;
		public Login(Main main, Action<FrameworkElement> transitionHandler) {
			this.InitializeComponent();
			this.Main = main;
			this.transitionTo = transitionHandler;
			
			this.VersionLabel.Content = $"v{ Main.version }";

			this.AuthenticateNameBox.Focus();
		}
		
		private async void RequestAccessButton_ClickAsync(object sender, RoutedEventArgs e) {
			// Both request-access buttons share this handler, and a sender whose Name contains
			// "No" declines, so renaming the buttons changes which branch runs.
			if (((Button)sender).Name.Contains("No")) {
				// Clearing also fires TextChanged, which hides the label that offered the request.
				this.AuthenticateNameBox.Clear();
				this.AuthenticateNameBox.Focus();
			} else {
				string id = await this.Main.SendAccessRequest(this.AuthenticateNameBox.Text);
				this.Dispatcher.Invoke(() => {
					this.LoginErrorLabel.Text = $"Okay, I've asked { this.AuthenticateNameBox.Text } to grant you access to this account." + Environment.NewLine + "Now you just have to accept the request on an authorized device!" + Environment.NewLine + "Here is an ID to verify the request: " + id;
					this.LoginErrorLabel.Visibility = Visibility.Visible;
				});
			}
			// Either choice hides both buttons, so another request needs a new authenticate that
			// returns ACCESS_REQUEST_POSSIBLE.
			this.RequestAccessButtonNo.Visibility = Visibility.Hidden;
			this.RequestAccessButtonYes.Visibility = Visibility.Hidden;
		}
		private async void RegisterButton_ClickAsync(object sender, RoutedEventArgs e) {
			// Empty or whitespace-only names are ignored without any message.
			if (!string.IsNullOrWhiteSpace(this.AuthenticateNameBox.Text)) {
				bool successfulRegistration = await this.Main.RegisterUser(this.AuthenticateNameBox.Text);
				// Only failure is reported; a true result leaves the screen unchanged.
				if (!successfulRegistration) {
					Dispatcher.Invoke(() => {
						this.LoginErrorLabel.Text = "For some reason, your account could not be created.";
						this.LoginErrorLabel.Visibility = Visibility.Visible;
					});
				}
			}
		}

		private async void AuthenticateButton_ClickAsync(object sender, RoutedEventArgs e) {
			if (!string.IsNullOrWhiteSpace(this.AuthenticateNameBox.Text)) {
				Main.AuthenticationResult result = await this.Main.Authenticate(this.AuthenticateNameBox.Text);
				this.Dispatcher.Invoke(() => {
					// A result with no case below leaves the label as it was, so this handler
					// shows nothing for it.
					switch (result) {
						case Main.AuthenticationResult.ACCESS_REQUEST_PENDING:
							this.LoginErrorLabel.Text = "You have requested access to this account, but the request has not been handled yet.";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
						case Main.AuthenticationResult.ACCESS_REQUEST_DENIED:
							this.LoginErrorLabel.Text = "You have requested access to this account, but the request has been declined.";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
						case Main.AuthenticationResult.SERVER_FAILURE:
							this.LoginErrorLabel.Text = "The guy responsible for the server fucked up. Everyone else is terribly sorry about this.";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
						// The only outcome that shows the Yes/No buttons, which lead into
						// RequestAccessButton_ClickAsync.
						case Main.AuthenticationResult.ACCESS_REQUEST_POSSIBLE:
							this.RequestAccessButtonYes.Visibility = Visibility.Visible;
							this.RequestAccessButtonNo.Visibility = Visibility.Visible;
							this.LoginErrorLabel.Text = "The key pair for this account could not be found here." + Environment.NewLine + "However, an account with this name exists and we can request access to it!";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
						case Main.AuthenticationResult.INVALID_KEYS:
							this.LoginErrorLabel.Text = "The keys for this account are present, but not valid.";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
						case Main.AuthenticationResult.NO_SUCH_ACCOUNT:
							this.LoginErrorLabel.Text = "Aww, we could not find an account with this name.";
							this.LoginErrorLabel.Visibility = Visibility.Visible;
							break;
					}
				});
			}
		}

		public void SetUsername(string username) {
			// Goes through the Dispatcher so callers on other threads can fill the box; the change
			// also hides the label.
			base.Dispatcher.Invoke(() => this.AuthenticateNameBox.Text = username);
		}

		private void AppSettingButton_Click(object sender, RoutedEventArgs e) {
			Settings settings = new Settings(this.Main.settingsManagement);
			this.transitionTo(settings);
			// Leaving settings brings back this same Login instance, with the typed name still in
			// place.
			settings.leaveSettings += () => this.transitionTo(this);
		}

		private void AuthenticateNameBox_KeyDown(object sender, KeyEventArgs e) {
			if(e.Key == Key.Enter) {
				this.AuthenticateButton_ClickAsync(this.AuthenticateButton, new RoutedEventArgs(Button.ClickEvent));
			}
		}

		private void AuthenticateNameBox_TextChanged(object sender, TextChangedEventArgs e) {
			// Keeps an old message from lingering once the name no longer matches the one it
			// described.
			this.LoginErrorLabel.Visibility = Visibility.Hidden;
		}
	}
}
