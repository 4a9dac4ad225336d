/*
 * Presents a settings page that loads per-user chat and voice settings and app-wide settings into
 * its controls, then writes the control values back and raises leaveSettings when the back button
 * is pressed. Per-user values are read and stored only when settingsManagement has a signed-in
 * user. While the page is loaded and the voice chat tab is selected, a microphone capture feeds a
 * live level bar, so the activation threshold slider can be set against real input. CheckSelection
 * starts and stops that capture on load and on tab changes, and Unloaded releases it. A new
 * push-to-talk key is captured by subscribing to KeyDown until the next key press.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using static Zenronor.Setting;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        private SettingsManagement settingsManagement;
        /// <summary>
        /// Non-null exactly while a capture is running; every start and stop path checks and resets
        /// it, so only one device is open at a time.
        /// </summary>
        private WaveInEvent waveIn = null;
        /// <summary>
        /// Invoked with no null check as the last step of the back button, so a subscriber must be
        /// attached before the page is used.
        /// </summary>
        public event Action leaveSettings;
        public Settings(SettingsManagement settingsManagement)
        {
            InitializeComponent();

            // The text and voice tabs are switched on here only when a user is signed in, since
            // their values belong to that user.
            if (settingsManagement.user != null)
            {
                TextChatSettingTab.IsEnabled = true;
                VoiceChatSettingTab.IsEnabled = true;
            }
            

            foreach (string sound in AudioPlayer.sounds)
                SoundToPlayComboBox.Items.Add(sound);

            // Items are added in Enum.GetValues order, because the combo index is cast straight to
            // and from the enum when loading and saving.
            foreach (VoiceChatRecordingType type in Enum.GetValues(typeof(VoiceChatRecordingType)))
                RecordingSettingComboBox.Items.Add(GetVoiceChatRecordingTypeName(type));
            

            this.settingsManagement = settingsManagement;

            AppSetting appSetting = settingsManagement.AppSetting;

            if (settingsManagement.user != null)
            {

                Setting setting = settingsManagement.Setting;
                SoundToPlayComboBox.SelectedItem = setting.SoundToPlay;
                MessagesFromHistoryBox.Text = "" + setting.NumberOfMessagesFromHistory;
                // Colour strings are stored in the form ColorConverter parses, and the brush is
                // frozen so the picker gets an immutable copy.
                OwnColorPicker.Brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(setting.OwnColor)).GetCurrentValueAsFrozen();
                OtherColorPicker.Brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(setting.OtherColor)).GetCurrentValueAsFrozen();
                MessageReceiveSoundRadioYes.IsChecked = setting.PlaySound;
                MessageReceiveSoundRadioNo.IsChecked = !setting.PlaySound;
                MessageReceiveFlashRadioYes.IsChecked = setting.FlashWindow;
                MessageReceiveFlashRadioNo.IsChecked = !setting.FlashWindow;
                UseMessageCenterRadioYes.IsChecked = setting.UseMessageCenter;
                UseMessageCenterRadioNo.IsChecked = !setting.UseMessageCenter;
                ShowMessageContentRadioYes.IsChecked = setting.ShowMessageContent;
                ShowMessageContentRadioNo.IsChecked = !setting.ShowMessageContent;
                ShowSecondsTimestampRadioYes.IsChecked = setting.ShowSecondsInTimestamp;
                ShowSecondsTimestampRadioNo.IsChecked = !setting.ShowSecondsInTimestamp;
                ShowSymbolsRadioYes.IsChecked = setting.ShowIncomingOutgoingSymbols;
                ShowSymbolsRadioNo.IsChecked = !setting.ShowIncomingOutgoingSymbols;
                NotifyOnFriendOnlineRadioYes.IsChecked = setting.NotifyOnFriendOnline;
                NotifyOnFriendOnlineRadioNo.IsChecked = !setting.NotifyOnFriendOnline;
                PushToTalkButtonLabel.Content = "" + setting.PushToTalkKey;
                RecordingSettingComboBox.SelectedIndex = (int) setting.VoiceChatRecording;
                // This pair is inverted: "Yes" means the key is not marked handled, matching how
                // the value is saved from the "No" button.
                PushToTalkKeyHandledRadioYes.IsChecked = !setting.VoiceChatPushToTalkKeyHandled;
                PushToTalkKeyHandledRadioNo.IsChecked = setting.VoiceChatPushToTalkKeyHandled;
                VoiceChatOverlayRadioYes.IsChecked = setting.VoiceChatOverlay;
                VoiceChatOverlayRadioNo.IsChecked = !setting.VoiceChatOverlay;
                VoiceChatActivationSlider.Value = setting.VoiceChatActivationThreshold;
                AutoSendScreenshotsRadioYes.IsChecked = setting.AutoSendScreenshots;
                AutoSendScreenshotsRadioNo.IsChecked = !setting.AutoSendScreenshots;
                
                


            }

            AutoSigninRadioYes.IsChecked = appSetting.AutoSignInLastUser;
            AutoSigninRadioNo.IsChecked = !appSetting.AutoSignInLastUser;
            AutoStartRadioYes.IsChecked = appSetting.AutoStart;
            AutoStartRadioNo.IsChecked = !appSetting.AutoStart;

                // Opening on the app tab means no microphone capture starts until the user
                // switches to the voice tab.
                SettingTabControl.SelectedItem = AppSettingTab;



        }

        private void SettingTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckSelection();
        }

        private void CheckSelection()
        {
            // SelectionChanged also bubbles up from combo boxes inside the tabs, so this can run
            // repeatedly, and the null checks make repeated calls harmless.
            if (VoiceChatSettingTab.IsSelected && WaveIn.DeviceCount > 0)
            {
                if (waveIn != null)
                    return;

                // Gives 16-bit PCM in 50 ms buffers; for instance, at 48000 Hz mono each buffer
                // would hold 2400 samples, or 4800 bytes.
                waveIn = new WaveInEvent
                {
                    BufferMilliseconds = 50,
                    WaveFormat = new WaveFormat((int)Audio.samplingRate, 16, (int)Audio.channels)
                };
                waveIn.DataAvailable += OnMicrophoneDataAvailable;
                waveIn.StartRecording();

            }
            else
            {
                if (waveIn == null)
                    return;
                // The device is disposed and the field cleared so that returning to the tab
                // creates a fresh capture.
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
               

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CheckSelection();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases the microphone when the page leaves the tree, even if the voice tab is
            // still selected; Loaded restarts it through CheckSelection.
            if (waveIn == null)
                return;
            waveIn.StopRecording();
            waveIn.Dispose();
            waveIn = null;
        }

        private void SettingsBackButton_Click(object sender, RoutedEventArgs e)
        {
            AppSetting appSetting = settingsManagement.AppSetting;
            if (settingsManagement.user != null)
            {


                Setting setting = settingsManagement.Setting;
                // A missing, non-digit or over-8-character count aborts the whole save and the
                // page stays open; 8 digits (at most 99,999,999) always fit int.Parse.
                if (!VerifyInput(MessagesFromHistoryBox.Text, "0123456789") || MessagesFromHistoryBox.Text.Length>8)
                    return;

                setting.NumberOfMessagesFromHistory = int.Parse(MessagesFromHistoryBox.Text);
                // Color.ToString yields a #AARRGGBB string that ColorConverter reads back on the
                // next load.
                setting.OwnColor = OwnColorPicker.Color.ToString();
                setting.OtherColor = OtherColorPicker.Color.ToString();
                setting.PlaySound = (bool)MessageReceiveSoundRadioYes.IsChecked;
                setting.FlashWindow = (bool) MessageReceiveFlashRadioYes.IsChecked;
                setting.UseMessageCenter = (bool)UseMessageCenterRadioYes.IsChecked;
                setting.ShowMessageContent = (bool)ShowMessageContentRadioYes.IsChecked;
                setting.NotifyOnFriendOnline = (bool)NotifyOnFriendOnlineRadioYes.IsChecked;
                setting.PushToTalkKey = "" + PushToTalkButtonLabel.Content;
                setting.VoiceChatRecording = (VoiceChatRecordingType)RecordingSettingComboBox.SelectedIndex;
                setting.VoiceChatPushToTalkKeyHandled = (bool)PushToTalkKeyHandledRadioNo.IsChecked;
                setting.VoiceChatOverlay = (bool)VoiceChatOverlayRadioYes.IsChecked;
                setting.VoiceChatActivationThreshold = VoiceChatActivationSlider.Value;
                setting.AutoSendScreenshots = (bool)AutoSendScreenshotsRadioYes.IsChecked;
                // Concatenating with an empty string turns a missing selection into an empty
                // string rather than null.
                setting.SoundToPlay ="" + SoundToPlayComboBox.SelectedItem;
                setting.ShowSecondsInTimestamp = (bool) ShowSecondsTimestampRadioYes.IsChecked;
                setting.ShowIncomingOutgoingSymbols = (bool) ShowSymbolsRadioYes.IsChecked;
                settingsManagement.storeSetting(setting);
                
            }
            
            

            appSetting.AutoSignInLastUser = (bool)AutoSigninRadioYes.IsChecked;
            // The last user's name is recorded only when auto sign-in is on and someone is
            // actually signed in.
            if (appSetting.AutoSignInLastUser && settingsManagement.user != null)
                appSetting.LastSignedInUser = settingsManagement.user.Name;
            appSetting.AutoStart = (bool)AutoStartRadioYes.IsChecked;

            settingsManagement.storeAppSetting(appSetting);
            
            leaveSettings();
        }

        /// <summary>
        /// Returns true only for non-empty input whose every character occurs in pattern; "12a"
        /// fails at 'a', and "" fails at once.
        /// </summary>
        private bool VerifyInput(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input))
                return false;
            foreach(char c in input)
            {
                if (pattern.IndexOf(c) < 0)
                    return false;
            }
            return true;
        }

        private void ChangePushToTalkButton_Click(object sender, RoutedEventArgs e)
        {
            PushToTalkButtonLabel.Foreground = Brushes.Red;
            
            // The next key press that reaches this control sets the label; the handler removes
            // itself so later keys are ignored.
            KeyDown += ChangePushToTalkButtonKeyDown;
        }

        private void ChangePushToTalkButtonKeyDown(object sender, KeyEventArgs e)
        {
            // The key name, such as "F5", is what the back button later stores as PushToTalkKey.
            PushToTalkButtonLabel.Content = e.Key.ToString();
            PushToTalkButtonLabel.Foreground = Brushes.Black;
            KeyDown -= ChangePushToTalkButtonKeyDown;
        }

        private void PreviewSoundButton_Click(object sender, RoutedEventArgs e)
        {
            // Plays the currently selected sound name without saving it.
            AudioPlayer player = new AudioPlayer((string) SoundToPlayComboBox.SelectedItem);
            player.Play();
        }

        private void MessageReceiveSoundRadio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = (RadioButton) sender;

            // The Yes and No buttons share this handler, so the button's name decides which one
            // fired; Hidden keeps the layout space reserved.
            if(radioButton.Name.Contains("Yes") && (bool) radioButton.IsChecked)
            {
                SoundLabel.Visibility = Visibility.Visible;
                SoundToPlayComboBox.Visibility = Visibility.Visible;
                PreviewSoundButton.Visibility = Visibility.Visible;
            }
            else
            {
                SoundLabel.Visibility = Visibility.Hidden;
                SoundToPlayComboBox.Visibility = Visibility.Hidden;
                PreviewSoundButton.Visibility = Visibility.Hidden;
            }
        }

        private void UseMessageCenterRadio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = (RadioButton)sender;

            // The message-content option is only meaningful with the message center on, so it is
            // hidden otherwise.
            if (radioButton.Name.Contains("Yes") && (bool)radioButton.IsChecked)
            {
                ShowMessageContentGroupBox.Visibility = Visibility.Visible;
            }
            else
            {
                ShowMessageContentGroupBox.Visibility = Visibility.Hidden;
            }
        }

        void OnMicrophoneDataAvailable(object sender, WaveInEventArgs e)
        {
            // Each 16-bit sample is two bytes, so 4800 recorded bytes become 2400 shorts.
            short[] samples = new short[e.BytesRecorded / 2];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, e.BytesRecorded);

            // Clamps the level to the bar's 0–100 range; a NaN result passes through Math.Min and
            // Math.Max unchanged, hence the check below.
            double calc = Math.Min(100, Math.Max(0, Call.CalculateDecibelRootMeanSquare(samples)));
            if (!double.IsNaN(calc))
                Dispatcher.Invoke(() => VoiceChatActivationBar.Value = calc);
        }

        
    }
}
