/*
 * Turns incoming push messages into Android notifications. A message with a "site" entry becomes a
 * standalone notification that opens that address. Any other message has its "data" payload
 * decoded as either a chat message or a read receipt. Read receipts raise the per-chat read
 * maximum and cancel shown notifications at or below it. Chat messages become a child
 * notification, plus an inbox-style group summary from the second one on. A chat with nothing
 * shown is buffered in pendingNotifications and posted after a delay, minus anything a receipt has
 * covered meanwhile.
 */
using Android.App;
using System.Linq;

using Android.OS;
using Android.Media;
using Android.Media.Session;
using Android.Content;
using Firebase.Messaging;
using AndroidX.Core.App;



using Android.Net;
using Zenronor.Notification;


namespace Zenronor
{

    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        // Buffered notifications per chat id, keyed by the (tag, id) pair later passed to Notify.
        // A chat has an entry only while its delay window is running.
        Dictionary<long, Dictionary<(string, long), Android.App.Notification>> pendingNotifications = new();
        // Highest read message id per chat, consulted by the delayed flush to drop notifications
        // that were read in the meantime.
        Dictionary<long, long> maxReadMsgIds = new();

        // Number of messages a summary covers, stored in the summary's extras and read back when
        // the next message arrives.
        const string NotificationCount = "Zenronor.NotificationCount";
        const string NOTIFICATION_TARGET_CHAT_ID = "TargetChatId";
        const string NOTIFICATION_MESSAGE_ID = "MessageId";

        // Maps a non-negative message id into [2^30, 2^31) for use as notification id and
        // PendingIntent request code, e.g. 5 gives 1073741829; ids differing by a multiple of 2^30
        // map to the same value.
        int hashMsgId(long msgId)
        {
            return (1 << 30) + (int)(msgId % (1 << 30));
        }

        // Longer strings are cut to exactly length characters including the dots, e.g. 150
        // characters at length 100 give 97 plus "..."; length must be at least 3.
        static string MakeEllipsisString(string str, int length)
        {
            if (str.Length <= length)
            {
                return str;
            }
            return str.Substring(0, length - 3) + "...";
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            var notificationManager = (NotificationManager)Application.Context.GetSystemService(NotificationService);

            if (message.Data.TryGetValue("site", out var url))
            {
                var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)).AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                var notification = new NotificationCompat.Builder(this, "General")!
                    .SetAutoCancel(true)!
                    .SetContentIntent(PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable))!
                    .SetContentTitle(message.GetNotification().Title)!
                    .SetSmallIcon(Resource.Drawable.fullicon)!
                    .SetContentText(message.GetNotification().Body)
                    .Build();
                // Tag "firebase#" plus the message id keeps each such notification separate even
                // though every one uses id 0.
                notificationManager.Notify("firebase#" + message.MessageId, 0, notification);
                return;
            }


            Utils.Debug("From: " + message.From);
            Utils.Debug("Notification Message Body: " + message.Data["data"]);

            ParsedNotification parsed = ParsedNotification.ParseBase64(message.Data["data"]);
            ParsedMessageNotification? parsedMessage = parsed as ParsedMessageNotification;
            if (parsedMessage == null)
            {
                ParsedReadMsg? parsedReadMsg = parsed as ParsedReadMsg;
                if (parsedReadMsg == null) {
                    return;
                }

                // The recorded maximum only grows, so a late older receipt does not lower it. It
                // also filters notifications still waiting in the delay window.
                maxReadMsgIds[parsedReadMsg.ReadMsg.ChatId] = Math.Max(maxReadMsgIds.GetValueOrDefault(parsedReadMsg.ReadMsg.ChatId, long.MinValue), parsedReadMsg.ReadMsg.MaxReadChatMsgId);
                // A notification without a chat id reads long.MinValue and never matches; one
                // without a message id reads long.MaxValue and is never cancelled.
                foreach (var activeNotification in notificationManager.GetActiveNotifications().Where(n => parsedReadMsg.ReadMsg.ChatId == n.Notification!.Extras!.GetLong(NOTIFICATION_TARGET_CHAT_ID, long.MinValue)).Where(n => n.Notification!.Extras!.GetLong(NOTIFICATION_MESSAGE_ID, long.MaxValue) <= parsedReadMsg.ReadMsg.MaxReadChatMsgId))
                {
                    notificationManager.Cancel(activeNotification.Tag, activeNotification.Id);
                }
                return;
            }

            Android.App.Notification? summaryNotification = null;
            // A shown child under tag "msg#<chatId>" means the chat is already visible, so this
            // message is posted at once instead of being buffered.
            var n = notificationManager.GetActiveNotifications()!.Where(n => n.Tag == "msg#" + parsedMessage.Message.Chat.Id.ToString()).FirstOrDefault();
            var baseNotification = n?.Notification;

            if (n != null)
            {
                // Summaries are posted under tag "summary" with the chat id as notification id, so
                // both must match.
                summaryNotification = notificationManager.GetActiveNotifications()!.Where(n => n.Tag == "summary" && n.Id == parsedMessage.Message.Chat.Id).FirstOrDefault()?.Notification;
            }
            else if (pendingNotifications.TryGetValue(parsedMessage.Message.Chat.Id, out var pnsList))
            {
                // With nothing shown but a delay window running, the last buffered entry serves as
                // the earlier message for building the summary.
                baseNotification = pnsList.LastOrDefault().Value!;
                summaryNotification = pnsList.Where(kv => kv.Key.Item1 == "summary").FirstOrDefault().Value;
            }
            if (baseNotification != null)
            {
                // {0} is filled with the message count, e.g. "Received 3 messages from Bob".
                var format = "Received {0} messages " + (parsedMessage.Message.Chat is Group ? "in group '" + parsedMessage.Message.Chat.Name + "'" : "from " + parsedMessage.Message.Chat.Name);
                if (summaryNotification != null)
                {
                    // The existing summary object is changed in place and posted again or
                    // re-buffered below; a new summary starts at 2, so the third message makes 3.
                    var count = summaryNotification.Extras!.GetInt(NotificationCount) + 1;
                    summaryNotification.Extras!.PutInt(NotificationCount, count);
                    // The summary carries the newest message id, so a read receipt for older
                    // messages does not cancel it along with unread children.
                    summaryNotification.Extras!.PutLong(NOTIFICATION_MESSAGE_ID, parsedMessage.Message.Id);
                    summaryNotification.Extras!.PutCharSequence("android.title.big", string.Format(format, count));
                    // These are the InboxStyle line and big-title extras. The newest line goes
                    // first and at most three are kept: [b, a] plus c gives [c, b, a], and then d
                    // gives [d, c, b].
                    var lines = summaryNotification.Extras!.GetCharSequenceArray("android.textLines")!.ToList();
                    lines.Insert(0, MakeEllipsisString(parsedMessage.Message.GetText()!, 100));
                    if (lines.Count > 3)
                    {
                        lines.RemoveAt(3);
                    }
                    summaryNotification.Extras!.PutCharSequenceArray("android.textLines", Android.Runtime.CharSequence.ArrayFromStringArray(lines.ToArray()));
                }
                else
                {
                    // The chat id as request code gives one PendingIntent per chat, whose extras
                    // UpdateCurrent refreshes on each rebuild.
                    var intent = new Intent(this, typeof(MainActivity))!
                        .SetAction(Intent.ActionMain)!
                        .AddCategory(Intent.CategoryLauncher)!
                        .AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop)!
                        .PutExtra(NOTIFICATION_TARGET_CHAT_ID, parsedMessage.Message.Chat.Id)!
                        .PutExtra(NOTIFICATION_MESSAGE_ID, parsedMessage.Message.Id)!
                        .PutExtra(NotificationCount, 2);
                    // A new summary lists the new message above the earlier one's text
                    // ("android.text") and groups the children by the chat id string.
                    summaryNotification = new NotificationCompat.Builder(this, "General")!
                        .SetAutoCancel(true)!
                        .SetContentIntent(PendingIntent.GetActivity(this, (int)parsedMessage.Message.Chat.Id, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable))!
                        .SetSmallIcon(Resource.Drawable.fullicon)!
                        .SetContentText("bööh")!
                        .SetContentTitle("eisbär")!
                        .SetStyle(new AndroidX.Core.App.NotificationCompat.InboxStyle()!
                            .AddLine(MakeEllipsisString(parsedMessage.Message.GetText()!, 100))!
                            .AddLine(MakeEllipsisString(baseNotification.Extras!.GetCharSequence("android.text")!, 100))!
                            .SetBigContentTitle(string.Format(format, 2))!
                            .SetSummaryText(parsedMessage.Message.Chat.Name)
                        )!
                        .SetGroupSummary(true)!
                        .SetGroup(parsedMessage.Message.Chat.Id.ToString()!)!
                        .Build();
                    // Extras set after Build let read receipts and the delayed flush find the
                    // summary by chat and newest message id.
                    summaryNotification.Extras.PutLong(NOTIFICATION_TARGET_CHAT_ID, parsedMessage.Message.Chat.Id);
                    summaryNotification.Extras.PutLong(NOTIFICATION_MESSAGE_ID, parsedMessage.Message.Id);
                    summaryNotification.Extras.PutInt(NotificationCount, 2);
                }
            }

            // hashMsgId as request code keeps each message's PendingIntent separate; a shared code
            // would let UpdateCurrent overwrite the extras of an earlier one.
            var intentChild = new Intent(this, typeof(MainActivity))!
                    .SetAction(Intent.ActionMain)!
                    .AddCategory(Intent.CategoryLauncher)!
                    .AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop)!
                    .PutExtra(NOTIFICATION_TARGET_CHAT_ID, parsedMessage.Message.Chat.Id)!
                    .PutExtra(NOTIFICATION_MESSAGE_ID, parsedMessage.Message.Id);
            var notificationChild = new NotificationCompat.Builder(this, "General")!
                .SetAutoCancel(true)!
                .SetContentIntent(PendingIntent.GetActivity(this, hashMsgId(parsedMessage.Message.Id), intentChild, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable))!
                .SetContentTitle(parsedMessage.Message.Sender!.Name + ": ")!
                .SetSmallIcon(Resource.Drawable.fullicon)!
                .SetContentText(parsedMessage.Message.GetText())!
                .SetGroup(parsedMessage.Message.Chat.Id.ToString()!)!
                .Build();
            // These extras drive read-receipt cancelling and the flush filter.
            notificationChild.Extras.PutLong(NOTIFICATION_TARGET_CHAT_ID, parsedMessage.Message.Chat.Id);
            notificationChild.Extras.PutLong(NOTIFICATION_MESSAGE_ID, parsedMessage.Message.Id);


            if (n == null)
            {
                var pendingNotificationsDict = new Dictionary<(string, long), Android.App.Notification>();
                // TryAdd succeeds only for the first message in a window, which alone starts the
                // timer. Later messages fill the same dictionary until the flush, which waits
                // longer when HasAlternativeSessions is set.
                if (pendingNotifications.TryAdd(parsedMessage.Message.Chat.Id, pendingNotificationsDict))
                {
                    Task.Delay(parsedMessage.HasAlternativeSessions ? 5000 : 1000).ContinueWith(t =>
                    {
                        // The entry is removed before posting, so a message arriving during or
                        // after the flush starts a new window.
                        pendingNotifications.Remove(parsedMessage.Message.Chat.Id);
                        foreach (var kv in pendingNotificationsDict)
                        {
                            var chatId = kv.Value.Extras!.GetLong(NOTIFICATION_TARGET_CHAT_ID, long.MaxValue);
                            var msgId = kv.Value.Extras!.GetLong(NOTIFICATION_MESSAGE_ID, long.MaxValue);
                            // Example: with a read maximum of 40, a child for 38 is dropped, while
                            // 42 and a summary carrying 42 are posted.
                            if (!maxReadMsgIds.TryGetValue(chatId, out var maxId) || msgId > maxId)
                            {
                                notificationManager.Notify(kv.Key.Item1, (int)kv.Key.Item2, kv.Value);
                            }
                        }
                    });
                }
                else if (!pendingNotifications.TryGetValue(parsedMessage.Message.Chat.Id, out pendingNotificationsDict))
                {
                    return;
                }
                // Keys match the later Notify call, so storing the summary again replaces the
                // older version with the updated one.
                pendingNotificationsDict[("msg#" + parsedMessage.Message.Chat.Id.ToString(), hashMsgId(parsedMessage.Message.Id))] = notificationChild;
                if (summaryNotification != null)
                {
                    pendingNotificationsDict[("summary", parsedMessage.Message.Chat.Id)] = summaryNotification;
                }
            }
            else
            {
                // The summary is posted again so its new count and lines show.
                notificationManager.Notify("msg#" + parsedMessage.Message.Chat.Id.ToString(), hashMsgId(parsedMessage.Message.Id), notificationChild);

                if (summaryNotification != null)
                {
                    notificationManager.Notify("summary", (int)parsedMessage.Message.Chat.Id, summaryNotification);
                }
            }

        }
    }
}
