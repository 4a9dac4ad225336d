/*
 * Shows the active call in a WPF control and drives microphone transmission for it. When the call
 * manager reports a call start, the control takes the active call and main window, opens the
 * optional overlay, starts the redraw timer and sets up transmission for the chosen recording
 * mode. It also subscribes to settings updates, window closing and call end, and call end undoes
 * each of these steps. Settings changes rebuild transmission or the overlay when the relevant
 * values differ. Closing the main window during a call waits until the call stops or one second
 * passes.
 */
using System;
using Forms = System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static Zenronor.Setting;
using Timer = System.Timers.Timer;

namespace Zenronor {
    public partial class CallDisplay : UserControl {

        CallManager Manager;

        SettingsManagement SettingsManagement;

        VoiceChatOverlay overlay;

        /// <summary>
        /// Set at each call start and read by the timer, the key handlers and the settings handler,
        /// so those paths assume a call has started.
        /// </summary>
        Call Call;

        Window window;

        private Timer redrawOverlayAndCallPanelTimer = new Timer() { Interval = 100 };

        /// <summary>
        /// Only created for push-to-talk; the push-to-talk branch of DeinitTransmission relies on
        /// it existing.
        /// </summary>
        GlobalKeyboardHook globalKeyboardHook;
        public CallDisplay(CallManager manager, SettingsManagement settingsManagement) {
            InitializeComponent();

            Manager = manager;
            SettingsManagement = settingsManagement;
            // Subscribed once for the control's lifetime, while the call-end, settings and window
            // handlers are attached per call.
            manager.onCallStart += handleCallStart;
            // The timer raises Elapsed on a thread-pool thread, so the handler marshals onto
            // the dispatcher itself. At 100 ms this redraws about ten times a second. It is
            // subscribed once here, as the timer only runs between call start and call end.
            redrawOverlayAndCallPanelTimer.Elapsed += (object sender, ElapsedEventArgs e) => { UpdateOverlayAndCallPanelLabels(); };
        }

        void handleCallStart() {
            // Call must be assigned before InitializeOverlay and the timer start, because
            // UpdateOverlayAndCallPanelLabels reads Call.Participants and Call.Info.
            Dispatcher.Invoke(() => {
                Call = Manager.ActiveCall;
                window = Application.Current.MainWindow;
                InitializeOverlay();
                redrawOverlayAndCallPanelTimer.Start();
                InitTransmission(SettingsManagement.Setting);
                StackPanel.Visibility = Visibility.Visible;
                window.Closing += EndCallOnWindowClosing;
                SettingsManagement.updatedSettings += handleSettingsUpdate;
                // onCallEnd is attached per call and detached in HandleCallEnd, so repeated calls
                // never stack duplicate handlers.
                Manager.onCallEnd += HandleCallEnd;
            });
        }

        /// <summary>
        /// A mode change tears down the old mode using oldSettings, which removes the right hook or
        /// threshold, and then sets up the new mode. A threshold change alone is pushed only while
        /// voice activation stays active, since InitTransmission already sets the threshold after a
        /// mode switch.
        /// </summary>
        void handleSettingsUpdate(Setting oldSettings) {
            if (SettingsManagement.Setting.VoiceChatRecording != oldSettings.VoiceChatRecording) {
                DeinitTransmission(oldSettings);
                InitTransmission(SettingsManagement.Setting);
            } else if (SettingsManagement.Setting.VoiceChatActivationThreshold != oldSettings.VoiceChatActivationThreshold
                && SettingsManagement.Setting.VoiceChatRecording == VoiceChatRecordingType.VoiceActivation) {
                Call.VoiceActivationThreshold = SettingsManagement.Setting.VoiceChatActivationThreshold;
            }

            // Rebuilding is safe either way: RemoveOverlay does nothing without an overlay, and
            // InitializeOverlay does nothing when the overlay is disabled.
            if (SettingsManagement.Setting.VoiceChatOverlay != oldSettings.VoiceChatOverlay) {
                RemoveOverlay();
                InitializeOverlay();
            }
        }

        void InitializeOverlay() {
            if (SettingsManagement.Setting.VoiceChatOverlay == true) {
                overlay = new VoiceChatOverlay();
                // A stored position is applied only when both coordinates are nonzero. For
                // example, (0, 300) leaves the window's default placement.
                if (SettingsManagement.Setting.VoiceChatOverlayPosition.X != 0 && SettingsManagement.Setting.VoiceChatOverlayPosition.Y != 0) {
                    overlay.Left = SettingsManagement.Setting.VoiceChatOverlayPosition.X;
                    overlay.Top = SettingsManagement.Setting.VoiceChatOverlayPosition.Y;
                }
                // Labels are drawn before Show, so the overlay never opens empty.
                UpdateOverlayAndCallPanelLabels();
                overlay.Show();
            }
        }

        void RemoveOverlay() {
            if (overlay != null) {
                var setting = SettingsManagement.Setting;
                // The overlay position is saved before closing so the next InitializeOverlay
                // restores it. The int casts truncate, so 120.7 becomes 120.
                setting.VoiceChatOverlayPosition = new System.Drawing.Point((int)overlay.Left, (int)overlay.Top);
                overlay.Close();
                overlay = null;
                SettingsManagement.storeSetting(setting);
            }
        }

        void InitTransmission(Setting setting) {
            switch (setting.VoiceChatRecording) {
                case VoiceChatRecordingType.PushToTalk:
                    globalKeyboardHook = new GlobalKeyboardHook();
                    // The key name is parsed case-insensitively into Forms.Keys, and Enum.Parse
                    // throws if the stored name matches no key.
                    globalKeyboardHook.HookedKeys.Add((Forms.Keys)Enum.Parse(typeof(Forms.Keys), SettingsManagement.Setting.PushToTalkKey, true));
                    globalKeyboardHook.KeyDown += new Forms.KeyEventHandler(CallKeyboardHookKeyDown);
                    globalKeyboardHook.KeyUp += new Forms.KeyEventHandler(CallKeyboardHookKeyUp);
                    globalKeyboardHook.Hook();
                    break;
                case VoiceChatRecordingType.AlwaysActive:
                    Call.StartTransmission();
                    break;
                case VoiceChatRecordingType.VoiceActivation:
                    Call.VoiceActivationThreshold = setting.VoiceChatActivationThreshold;
                    break;
            }
        }

        /// <summary>
        /// Mirrors InitTransmission. The passed setting decides which mode to undo, so callers pass
        /// the settings that were active when transmission was set up.
        /// </summary>
        void DeinitTransmission(Setting setting) {
            switch (setting.VoiceChatRecording) {
                case VoiceChatRecordingType.PushToTalk:
                    globalKeyboardHook.HookedKeys.Clear();
                    globalKeyboardHook.Unhook();
                    Call.StopTransmission();
                    break;
                case VoiceChatRecordingType.AlwaysActive:
                    Call.StopTransmission();
                    break;
                case VoiceChatRecordingType.VoiceActivation:
                    Call.VoiceActivationThreshold = null;
                    break;
            }
        }

        /// <summary>
        /// The overlay is removed first so its position is stored before anything else is torn
        /// down.
        /// </summary>
        void HandleCallEnd() {
            Dispatcher.Invoke(() => {
                RemoveOverlay();
                redrawOverlayAndCallPanelTimer.Stop();
                DeinitTransmission(SettingsManagement.Setting);
                StackPanel.Visibility = Visibility.Hidden;
                window.Closing -= EndCallOnWindowClosing;
                SettingsManagement.updatedSettings -= handleSettingsUpdate;
                Manager.onCallEnd -= HandleCallEnd;
            });
        }

        private void CallKeyboardHookKeyDown(Object sender, Forms.KeyEventArgs e) {
            // Handled is copied from the setting on both key down and key up, so the hook treats
            // press and release alike.
            e.Handled = SettingsManagement.Setting.VoiceChatPushToTalkKeyHandled;
            Call.StartTransmission();
        }

        private void CallKeyboardHookKeyUp(Object sender, Forms.KeyEventArgs e) {
            e.Handled = SettingsManagement.Setting.VoiceChatPushToTalkKeyHandled;
            Call.StopTransmission();
        }

        void UpdateOverlayAndCallPanelLabels() {
            // Participants are copied on the timer thread before marshaling, so the loop works on
            // a fixed snapshot even if the call's list changes.
            var participants = Call.Participants.ToList();
            Dispatcher.Invoke(() => {
                if (overlay != null) {
                    overlay.DrawLabels(participants);
                }
                // With nobody joined, the panel only shows a waiting message worded for a single
                // user or a group target.
                if (!participants.Any()) {
                    InfoTextPanel.Children.Clear();
                    InfoTextPanel.Children.Add(
                            new TextBlock() {
                                Text = Call.Info.Target is User ?
                                        $"Waiting for {Call.Info.Target.Name} to join your call" :
                                        $"Waiting for someone to join your call in group {Call.Info.Target.Name}"
                            });
                    return;
                }
                // The whole panel, context menus included, is rebuilt on every tick rather than
                // updated in place.
                InfoTextPanel.Children.Clear();
                InfoTextPanel.Children.Add(new TextBlock() { Text = "On a call with " });
                for (var i = 0; i < participants.Count; i++) {
                    Call.Participant entry = participants[i];

                    // Separators go before every name except the first, and the last one is " and
                    // ". For A, B and C this gives "A", ", ", "B", " and ", "C".
                    if (i > 0) {
                        InfoTextPanel.Children.Add(new TextBlock() { Text = i == participants.Count() - 1 ? " and " : ", " });
                    }

                    var participant = new TextBlock() { Text = entry.user.Name };
                    participant.ContextMenu = new ContextMenu();

                    // A muted participant is struck through and offered Unmute; anyone else is
                    // offered Mute.
                    if (Call.IsMutedUser(entry.user)) {
                        var unmuteMenu = new MenuItem() { Header = "Unmute" };
                        unmuteMenu.Click += (object sender, RoutedEventArgs e) => {
                            Call.UnmuteUser(entry.user);
                        };
                        participant.ContextMenu.Items.Add(unmuteMenu);
                        participant.TextDecorations = TextDecorations.Strikethrough;
                    } else {
                        var muteMenu = new MenuItem() { Header = "Mute" };
                        muteMenu.Click += (object sender, RoutedEventArgs e) => {
                            Call.MuteUser(entry.user);
                        };
                        participant.ContextMenu.Items.Add(muteMenu);
                    }

                    // Remove is offered only for group calls whose group reports Admin as true.
                    if (Call.Info.Target is Group && ((Group)Call.Info.Target).Admin) {
                        var removeMenu = new MenuItem() { Header = "Remove" };
                        removeMenu.Click += async (object sender, RoutedEventArgs e) => {
                            await Manager.RemoveUserFromVoiceChat(entry.user, Call.Message);
                        };
                        participant.ContextMenu.Items.Add(removeMenu);
                    }

                    // Green marks a participant who is talking and red one who is not, recomputed
                    // on each redraw.
                    if (entry.Talking)
                        participant.Foreground = new SolidColorBrush(Color.FromRgb(33, 240, 33));
                    else
                        participant.Foreground = new SolidColorBrush(Color.FromRgb(240, 33, 33));
                    InfoTextPanel.Children.Add(participant);
                }
                // The tail adds the group name for group calls, then the call start time converted
                // to local time.
                InfoTextPanel.Children.Add(new TextBlock() {
                    Text = (Call.Info.Target is Group ? $" in group {Call.Info.Target.Name}" : "") + $" since {Message.GetTimeString(Call.Info.StartTime.LocalDateTime)}"
                });
            });
        }

        void EndCallOnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            // The first close is always cancelled so the call can be stopped before the window
            // goes away.
            e.Cancel = true;
            _ = Task.Run(async delegate {
                // Whichever finishes first ends the wait. If StopCall hangs, the one-second delay
                // detaches this handler so the later Close is not cancelled again; if StopCall
                // wins, HandleCallEnd detaches it.
                await Task.WhenAny(new Task[] {
                    Task.Delay(1000).ContinueWith(delegate (Task t) {
                        Dispatcher.Invoke(() => {
                            window.Closing -= EndCallOnWindowClosing;
                        });
                    }),
                    Manager.StopCall()
                });
                // Close runs on the dispatcher because this continuation runs on a thread-pool
                // thread.
                Dispatcher.Invoke(window.Close);
            });
        }

        /// <summary>
        /// Only the stop is requested here; the UI teardown happens when the manager raises
        /// onCallEnd and HandleCallEnd runs.
        /// </summary>
        async private void EndButton_Click(object sender, RoutedEventArgs e) {
            await Manager.StopCall();
        }
    }
}
