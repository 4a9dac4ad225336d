/*
 * Plays notification sounds and tells the server how long to hold notifications back. The static
 * player is shared and is replaced by Start and by Settings.Save when the sound setting changes.
 * SetIdleTime keeps IsIdle current from the reported inactivity, and each change sends a
 * NotificationHold: 0 seconds while idle, otherwise the configured delay.
 * QueueNotificationSuppressionMessage gathers bursts of calls into one SuppressAllNotifications
 * request after 300 ms, or records in HasQueuedNotifications that suppression did not apply.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Plugin.Maui.Audio;
using Zenronor.Connection;
using Zenronor.FrontendHandler;
using Zenronor.Properties;
using Zenronor.Protocol;

namespace Zenronor.BackendHandler;

public static class NotificationHandler
{
    /// <summary>
    /// Starts with the marimba sound until Start swaps in the configured one.
    /// </summary>
    public static AudioPlayer player = new(Settings.Sounds.Marimba);
    public static bool IsIdle { get; private set; } = false;
    public static bool HasQueuedNotifications = false;

    public class AudioPlayer
    {
        private IAudioPlayer player;

        public AudioPlayer(Settings.Sounds sound)
        {
            player = AudioManager.Current.CreatePlayer(GetSoundResource(sound));
        }

        /// <summary>
        /// Any unlisted value falls back to the marimba sound.
        /// </summary>
        private UnmanagedMemoryStream GetSoundResource(Settings.Sounds sound)
        {
            return sound switch
            {
                Settings.Sounds.Bell => Resources.bellsound,
                Settings.Sounds.Bubble => Resources.bubblesound,
                Settings.Sounds.Marimba => Resources.marimbasound,
                Settings.Sounds.Piano => Resources.pianosound,
                Settings.Sounds.Whistle => Resources.whistlesound,
                _ => Resources.marimbasound
            };
        }

        public void Play()
        {
            player.Play();
        }

        public void Dispose()
        {
            player.Dispose();
        }
    }

    public static void Start()
    {
        // The old player is disposed before the new one replaces it.
        player.Dispose();
        player = new AudioPlayer(Settings.ActiveSettings.NotificationSound);
    }


    /// <summary>
    /// Notify the user and tell them about a received message
    /// Does not actually handle the decryption of the message and checks.
    /// This message may not be loaded yet.
    /// </summary>
    /// <param name="message">The message object of the message to notify about</param>
    public static void NotifyUser(Message message)
    {
        // Messages at or below the chat's highest read id make no sound.
        if (message.ChatMsgId <= message.Chat.MaxReadMsgId)
        {
            return;
        }

        if (ApplicationIsActivated())
        {
            // While the app is active, a sound plays only when the message is for another chat
            // than the open one, or no chat view is shown.
            if (message.Chat != ChatHandler.activeChat || !ChatHandler.InChat)
            {
                if (Settings.ActiveSettings.PlaySound)
                {
                    player.Play();
                }
            }
        }
        else if (Settings.ActiveSettings.PlaySound)
        {
            player.Play();
        }
    }

    public static void FriendNotification(User friend)
    {
    }

    public static void NotificationOpenChat(long chatId, string currentUserName)
    {
        // Already logged in: the chat is switched to at once on the main thread, but only if
        // ChatHandler has it.
        if (ChatViewHandler.AlreadyLoggedIn())
        {
            if (ContactListHandler.knownContacts.TryGetValue(chatId, out Contact? contact))
            {
                MauiUtils.RunOnMainThread(() =>
                {
                    if (ChatHandler.chats.ContainsKey(contact))
                    {
                        ChatHandler.SwitchChat(contact, false);
                    }
                });
            }
        }
        else
        {
            // When not logged in, the chat is opened from an OnLoggedIn handler. FinishedLogin
            // clears OnLoggedIn before running it, so the handler runs only at the next login.
            AppSettings.ActiveSettings.NextLoginUser = currentUserName;
            ChatViewHandler.OnLoggedIn += () =>
            {
                if (ContactListHandler.knownContacts.TryGetValue(chatId, out Contact? contact))
                {
                    MauiUtils.RunOnMainThread(() =>
                    {
                        if (ChatHandler.chats.ContainsKey(contact))
                        {
                            ChatHandler.SwitchChat(contact, false);
                        }
                    });
                }
            };
        }
    }

    public static void MarkChatAsRead(Contact contact)
    {
    }

    public static bool ApplicationIsActivated()
    {
        return true;
    }
    
    public static void SetIdleTime(uint seconds)
    {
        if (ChatViewHandler.AlreadyLoggedIn())
        {
            // With the default of 60 seconds, a report of 61 seconds counts as idle and one of 60
            // does not.
            bool idle = seconds > Settings.ActiveSettings.SecondsOfInactivityBeforeInstantaneousNotification;
            // The hold message is sent only when the idle state flips, not on every report.
            if (IsIdle != idle)
            {
                IsIdle = idle;
                SendNotificationHoldMessage();
            }
        }
    }

    public static void SendNotificationHoldMessage()
    {
        ServerCommunicationHandler connection = ConnectionHandler.serverCommunicationHandler;
        connection.SendStreamNoWait(new NotificationHold
        {
            Seconds = IsIdle ? 0 : Settings.ActiveSettings.SecondsBeforeSendingNotification,
        });
    }

    /// <summary>
    /// Set while a delayed suppression send is pending, so further calls in that window add no
    /// second task.
    /// </summary>
    static bool ActivelySendingNotificationSuppression = false;

    public static void QueueNotificationSuppressionMessage()
    {
        // Suppression applies only when the user is not idle, the setting is on and the app is
        // active. Calls within 300 ms of the first one share a single request.
        if (!IsIdle && Settings.ActiveSettings.SuppressAllNotificationsIfAppActive && Zenronor.App.IsActive)
        {
            if (!ActivelySendingNotificationSuppression)
            {
                ActivelySendingNotificationSuppression = true;
                Task.Run(async () =>
                {
                    await Task.Delay(300);
                    ActivelySendingNotificationSuppression = false;
                    ConnectionHandler.serverCommunicationHandler.SendStreamNoWait(new SuppressAllNotifications());
                });
            }

            HasQueuedNotifications = false;
        }
        else
        {
            // Records that suppression did not apply to this notification.
            HasQueuedNotifications = true;
        }
    }
}
