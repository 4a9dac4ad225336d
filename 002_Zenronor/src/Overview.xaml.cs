/*
 * Builds the main chat screen from a chat input, chat log, chat list and call display, plus two
 * nested handler classes that connect them to the OverviewBase back end. Construction order
 * matters: the chat list must exist before OverviewHandlers reads its base, and the call display
 * needs that handler's call manager. SwitchToChat keeps the list marker, the log and the input
 * target on the same chat. Subscreens are shown through the transition callback and return here by
 * subscribing to their leave events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenronor {
	public partial class Overview: UserControl {
		public OverviewBase @base;
		
		private ChatLog chatLog;
		/// <summary>
		/// The log's ContentControl sits inside the ChatInput control, so this cast works only
		/// after ChatInput.Content holds a ChatInput, which the constructor sets before creating
		/// the log.
		/// </summary>
		public ContentControl ChatLog => ((ChatInput)this.ChatInput.Content).ChatLog;
		private ChatInput chatInput;
		private ChatList chatList;
		private CallDisplay callDisplay;
		private Action<FrameworkElement> transitionTo;

		public SettingsManagement settingsManagement;
		
		/// <summary>
		/// Read fresh on every access, so settingsManagement must be assigned before the first use.
		/// </summary>
		private User OwnUser {
			get {
				return this.settingsManagement.user;
			}
		}
		public Overview(SettingsManagement settingsManagement, Action<FrameworkElement> transitionHandler) {
			this.InitializeComponent();
			this.settingsManagement = settingsManagement;
			this.transitionTo = transitionHandler;

			this.ChatInput.Content = this.chatInput = new ChatInput() {
				AutoSendScreenshots = settingsManagement.Setting.AutoSendScreenshots
			};

			this.ChatLog.Content = this.chatLog = new ChatLog(settingsManagement);
			this.ChatList.Content = this.chatList = new ChatList(OwnUser, new ChatListHandlers(this));

			
			// Must follow the chatList assignment, because OverviewHandlers passes
			// overview.chatList.@base to its base constructor.
			this.@base = new OverviewHandlers(this);

			// When the back end reports a chat as read, its unread mark in the list is cleared.
			this.@base.ReadChat += chatObject => {
				this.chatList.MarkAsRead(chatObject);
			};
			
			
			// Created after @base because it takes the call manager from it.
			this.CallDisplay.Content = this.callDisplay = new CallDisplay(this.@base.callManager, settingsManagement);
			this.ChatInfoTextBlock.Text = "User: " + this.OwnUser.Name;
			this.ChatInfoTextBlock.Text += Environment.NewLine + "Version: " + Main.version;
		}

		/// <summary>
		/// Updating marker, log and input together keeps what is viewed and where messages are sent
		/// on the same chat.
		/// </summary>
		public void SwitchToChat(ChatObject chatObject) {
			this.chatList.SwitchMarkedChat(chatObject);
			this.chatLog.SwitchToChat(chatObject);
			this.chatInput.ActiveChat = chatObject;

		}

		private void CreateGroupButton_Click(object sender, RoutedEventArgs e) {
			var selection = new CreateGroupChat();
			// Creating a group does not leave this screen; the return happens only through
			// leaveGroupChatCreation.
			selection.createGroupChat += async name => {
				await this.@base.groupManagement.CreateNewGroupChat(name);
			};
			selection.leaveGroupChatCreation += () => {
				this.transitionTo(this);
			};

			this.transitionTo(selection);
		}

		private void UserControl_KeyDown(object sender, KeyEventArgs e) {
			// Only the left Ctrl key counts; the picker offers every friend followed by every
			// group.
			if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.D) {
				e.Handled = true;

				InputDialog dialog = new InputDialog(this.chatList.@base.friends.Values.Cast<ChatObject>().Concat(this.chatList.@base.groups.Values)) {
					Owner = Window.GetWindow(this)
				};

				bool? result = dialog.ShowDialog();

				// Unless the dialog returns true the current chat stays; focus goes back to the
				// input either way.
				if (result.GetValueOrDefault() == true) {
					this.SwitchToChat(dialog.SelectedChatObject);
				}

				this.chatInput.Focus();
			}
		}

		private void SettingsButton_Click(object sender, RoutedEventArgs e) {
			var selection = new Settings(this.settingsManagement);
			this.transitionTo(selection);
			selection.leaveSettings += () => {
				this.transitionTo(this);
			};
		}

		private void ChangeLogButton_Click(object sender, RoutedEventArgs e) {
			Changelog changelog = new Changelog();
			this.transitionTo(changelog);
			changelog.leaveChangelog += () => {
				this.transitionTo(this);
			};
		}

		public void UpdateConnectionState(bool connected) {
			// false shows the reconnect panel and true collapses it; the Dispatcher lets any
			// thread call this.
			this.Dispatcher.Invoke(() => this.ReconnectPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible);
		}

		private class OverviewHandlers: OverviewBase {
			public Overview overview;
			public OverviewHandlers(Overview overview): base(overview.settingsManagement, overview.chatList.@base) {
				this.overview = overview;
			}

			/// <summary>
			/// Notifications built by the base open the chat they belong to when triggered.
			/// </summary>
			public override Action DefaultNotificationHandler(ChatObject targetChat) {
				return () => this.overview.SwitchToChat(targetChat);
			}
			public override void Ready() {
				this.InitializeInput(this.overview.chatInput.@base);
				this.InitializeChatLog(this.overview.chatLog.@base);

				// After wiring input and log, the Main.ZenronorUser chat is shown first.
				this.overview.chatLog.SwitchToChat(Main.ZenronorUser);

				this.overview.@base.chatList.OnUpdate += this.OnChatListUpdated;

				// AutoSendScreenshots is copied on every settings change, but chats are redrawn
				// only when the history length changed, e.g. from 50 to 100, not for other edits.
				this.overview.settingsManagement.updatedSettings += oldSettings => {
					this.overview.chatInput.AutoSendScreenshots = this.overview.settingsManagement.Setting.AutoSendScreenshots;

					if(oldSettings.NumberOfMessagesFromHistory != this.overview.settingsManagement.Setting.NumberOfMessagesFromHistory) {
						this.overview.chatLog.RedrawAllChats();
					}
				};
			}

			/// <summary>
			/// Both dictionaries are ignored; any list change just refreshes the chat currently
			/// shown, on the UI thread.
			/// </summary>
			private void OnChatListUpdated(IDictionary<int, User> friends, IDictionary<int, Group> groups) {
				this.overview.Dispatcher.Invoke(this.overview.chatLog.UpdateDisplayedChat);
			}
		}

		private class ChatListHandlers: ChatList.ChatHandlers {
			public Overview overview;
			public ChatListHandlers(Overview overview) {
				this.overview = overview;
			}

			public override async void InitiateCall(ChatObject chatObject) {
				await this.overview.@base.InitiateCall(chatObject);
			}

			public override bool IsActive(ChatObject chatObject) {
				// A chat counts as active when it is the one the log currently shows.
				return this.overview.chatLog.@base.ActiveChat == chatObject;
			}
			public override DateTimeOffset LastActivity(ChatObject chatObject) {
				return this.overview.chatLog.@base.lastActivity(chatObject);
			}
			public override void LeaveGroup(Group group) {
				this.overview.@base.groupManagement.LeaveGroup(group);
			}
			public override void ShowGroupManagement(Group group) {
				var groupManagement = new AdminGroup(this.overview.@base.groupManagement, group, this.overview.@base.OwnUser, this.overview.@base.chatList.friends.Values);
				this.overview.transitionTo(groupManagement);
				groupManagement.leaveGroupManagement += switchToZenronor => {
					// When the group view asks for it, the active chat moves to Main.ZenronorUser
					// before returning.
					if (switchToZenronor) {
						this.overview.SwitchToChat(Main.ZenronorUser);
					}

					this.overview.transitionTo(this.overview);
				};
			}

			public override void ShowGroupSettings(Group group) {
				// The dialog starts from the group's currently stored setting.
				var groupSettings = new GroupSettings(this.overview.@base.Setting.GetGroupSetting(group), group);

				this.overview.transitionTo(groupSettings);
				groupSettings.leaveGroupSettings += groupSetting => {
					// The settings object is read again when leaving, the edited group setting is
					// written into it and stored, and only then does the view switch back.
					var setting = this.overview.@base.Setting;
					setting.SetGroupSetting(group, groupSetting);
					this.overview.settingsManagement.storeSetting(setting);
					this.overview.transitionTo(this.overview);
				};
			}

			public override void SwitchChat(ChatObject chatObject) {
				this.overview.SwitchToChat(chatObject);
			}
		}
	}
}
