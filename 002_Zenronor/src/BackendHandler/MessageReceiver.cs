/*
 * Turns messages received from the server into local chat messages, stores them in the history and
 * shows them in the chat view. It also refills holes ("gaps") in the stored history by requesting
 * their id ranges from the server. HandleProtocolMessage finds the chat and decodes either a meta
 * payload through MessageParser.ParseMeta or a raw text payload decrypted with the contact's key.
 * It then writes the message to History and posts it to ChatHandler on the main thread.
 * FetchRecentGaps picks gaps from History.GetGaps and hands them to FetchGap, which streams
 * MessageList batches back through HandleProtocolMessage. FetchingGaps is shared between the two
 * so that a gap already in flight is skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Plugin.Maui.Audio;
using Zenronor;
using Zenronor.Connection;
using Zenronor.FrontendHandler;
using Zenronor.MessageData;
using Zenronor.Properties;
using Zenronor.Protocol;
using Sodium;

namespace Zenronor.BackendHandler;

public static class MessageReceiver
{
    public static async Task HandleProtocolMessage(Zenronor.Protocol.Message message)
    {
        // A negative sender id is not looked up at all; it only produces the debug log in the
        // outer else.
        if (message.SenderId >= 0)
        {
            // A negative TargetId is used as the chat id itself; otherwise the sender's id keys
            // the lookup. For example, TargetId -5 looks up contact -5, while TargetId 42 with
            // SenderId 7 looks up contact 7.
            Contact? c = ContactListHandler.GetKnownContact(message.TargetId < 0 ? message.TargetId : message.SenderId);
            if (c is not null)
            {
                // When the current user is the sender, the message belongs to the target's chat.
                // In every case c, not chat, supplies the key for decrypting raw text below.
                Contact? chat = message.SenderId == User.CurrentUser!.Id
                    ? ContactListHandler.GetKnownContact(message.TargetId)
                    : c;
                if (chat is not null)
                {
                    Zenronor.Message newMessage = new()
                    {
                        Id = message.MsgId,
                        Sender = (User)ContactListHandler.GetContact(message.SenderId, message.SenderName),
                        Chat = chat,
                        ChatMsgId = message.ChatMsgId,
                        SendTime = DateTimeOffset.FromUnixTimeMilliseconds(message.SendTime).LocalDateTime,
                        ServerTime = DateTimeOffset.FromUnixTimeMilliseconds(message.Time).LocalDateTime,
                    };
                    try
                    {
                        if (message.MetaMessage is not null)
                        {
                            // When ParseMeta returns false, the message is dropped without being
                            // stored or shown. Any file task it starts is awaited before the
                            // message reaches the history.
                            if (!MessageParser.ParseMeta(newMessage, message.MetaMessage, out Task? fileTask))
                            {
                                return;
                            }

                            if (fileTask is not null)
                            {
                                await fileTask;
                            }
                        }
                        else
                        {
                            // A message with neither a meta part nor raw bytes is marked
                            // unavailable in the history under its chat message id instead of
                            // being added.
                            if (message.Raw.Message is null)
                            {
                                MauiUtils.CatchError(History.Current.MarkSingleMessageUnavailable(chat.Id,
                                    message.ChatMsgId));
                                Utils.Debug($"Got fully empty message (id: {message.MsgId})");
                                return;
                            }

                            newMessage.MessageData = new Base
                            {
                                Text = Encoding.UTF8.GetString(
                                    EncryptionHandler.DecryptMessage(message.Raw.Message, c)),
                            };
                        }

                        // The history write and the UI update are not awaited. Errors in them go
                        // to MauiUtils.CatchError, and the UI part runs on the main thread.
                        MauiUtils.CatchError(History.Current.AddMessage(newMessage));
                        MauiUtils.CatchError(MauiUtils.RunOnMainThread(async () =>
                        {
                            await ChatHandler.AddMessage(newMessage);
                        }));
                    }
                    catch (ProtoBuf.ProtoException e)
                    {
                        MauiUtils.CatchError(History.Current.MarkSingleMessageUnavailable(chat.Id,
                            message.ChatMsgId));
                        Utils.Debug($"Got invalid proto message (id: {message.MsgId}), skipping: {e}");
                    }
                    catch (CryptographicException e)
                    {
                        MauiUtils.CatchError(History.Current.MarkSingleMessageUnavailable(chat.Id,
                            message.ChatMsgId));
                        Utils.Debug($"Got invalid encrypted message (id: {message.MsgId}), skipping: {e}");
                    }
                }
                else
                {
                    Utils.Debug($"Got message (id: {message.MsgId}) for unknown target id {message.TargetId}");
                }
            }
            else
            {
                Utils.Debug(
                    $"Got message (id: {message.MsgId}) for unknown chat id {(message.TargetId < 0 ? message.TargetId : message.SenderId)}");
            }
        }
        else
        {
            Utils.Debug(
                $"Got message (id: {message.MsgId}) for unknown chat id {(message.TargetId < 0 ? message.TargetId : message.SenderId)}");
        }
    }

    /// <summary>
    /// Used as a concurrent set of gaps currently being fetched; the bool value is only ever set to
    /// true.
    /// </summary>
    public static ConcurrentDictionary<History.Gap, bool> FetchingGaps = new();

    /// <summary>
    /// Rescans all gaps from the history until a full pass fetches none, so gaps found after
    /// earlier fetches are picked up in the same call.
    /// </summary>
    public static async Task FetchRecentGaps()
    {
        try
        {
            bool fetchedGaps = false;
            do
            {
                fetchedGaps = false;
                foreach ((long chatId, (List<History.Gap> gaps, long chatMsgId)) in await History.Current.GetGaps())
                {
                    History.Gap? gap;
                    while (true)
                    {
                        try
                        {
                            // Takes the newest gap that is not marked persistent. The read is
                            // simply retried whenever it throws IndexOutOfRangeException.
                            gap = gaps.LastOrDefault(g => !g.Persistent);
                            break;
                        }
                        catch (IndexOutOfRangeException)
                        {
                            // ignored
                        }
                    }

                    if (gap is null || FetchingGaps.ContainsKey(gap))
                    {
                        continue;
                    }

                    // Gaps with End of -1 are skipped here and again in FetchGap.
                    if (gap.End == -1)
                    {
                        continue;
                    }

                    // A gap ending at the chat's latest chat message id means the newest messages
                    // are missing, so it is always fetched. Otherwise the server time of the
                    // message just after the gap decides. With the default of 7 days, a message 3
                    // days old gives 3 < 7 and the gap is fetched. If that message cannot be
                    // loaded, the difference is null, the comparison is false and the gap is
                    // skipped.
                    bool hasNewMessages = gap.End == chatMsgId;
                    if (!hasNewMessages)
                    {
                        TimeSpan? timeSinceLastMessage =
                            DateTime.Now -
                            (await History.Current.LoadSingleMessageByChatId(chatId, gap.End + 1))?.ServerTime;
                        hasNewMessages = timeSinceLastMessage <
                                         TimeSpan.FromDays(Settings.ActiveSettings.AutoDownloadMessagesOfLastDays);
                    }

                    if (!hasNewMessages)
                    {
                        continue;
                    }

                    // skipRetry makes a closed connection propagate to the outer catch, which ends
                    // the whole scan until the next call.
                    await FetchGap(chatId, gap, true);
                    fetchedGaps = true;
                }
            } while (fetchedGaps);
        }
        catch (ServerCommunicationHandler.ConnectionClosedException)
        {
            // Do it next time
        }
        catch (Exception e)
        {
            // Any other failure is rethrown on the main thread, wrapped with its stack trace.
            MauiUtils.RunOnMainThread(() => throw new Exception("Catch Error in gap fetcher " + e.StackTrace, e));
        }
    }

    /// <summary>
    /// Works through a queue that starts with the given gap. Each gap is requested as a
    /// MinId..MaxId range and registered in FetchingGaps until its request ends. Without skipRetry,
    /// a closed connection re-queues the parts of the range that are still missing.
    /// </summary>
    public static async Task FetchGap(long contactId, History.Gap gap, bool skipRetry = false)
    {
        Queue<History.Gap> gaps = new();
        gaps.Enqueue(gap);
        while (gaps.TryDequeue(out History.Gap? activeGap))
        {
            if (activeGap.End == -1)
            {
                continue;
            }

            FetchingGaps[activeGap] = true;
            RequestMessageChatRange request = new() { ChatId = contactId, MinId = activeGap.Start, MaxId = activeGap.End };
            try
            {
                try
                {
                    Zenronor.Connection.Stream stream = ConnectionHandler.serverCommunicationHandler.SendStreamNoWait(request);
                    MessageList list = await stream.Receive<MessageList>();
                    // A complete but empty first reply means the server has nothing for the range.
                    // The gap is then marked persistent, which excludes it from FetchRecentGaps.
                    if (list.Complete && list.Messages.Count == 0)
                    {
                        await History.Current.MarkGapPersistent(contactId, activeGap);
                        continue;
                    }

                    foreach (Zenronor.Protocol.Message message in list.Messages)
                    {
                        await MessageReceiver.HandleProtocolMessage(message);
                    }

                    // The server may split the range over several MessageList replies on the same
                    // stream; reading continues until one arrives with Complete set.
                    while (!list.Complete)
                    {
                        list = await stream.Receive<MessageList>();
                        foreach (Zenronor.Protocol.Message message in list.Messages)
                        {
                            await MessageReceiver.HandleProtocolMessage(message);
                        }
                    }
                }
                catch (ServerCommunicationHandler.ConnectionClosedException)
                {
                    if (skipRetry)
                    {
                        throw;
                    }

                    // After a dropped connection, the gaps that remain between MinId and MaxId are
                    // looked up again. Only those ending at or before MaxId are queued, so the
                    // retry stays inside the original range.
                    foreach (History.Gap newGap in await History.Current.SearchGapsNewerThan(contactId, request.MinId))
                    {
                        if (newGap.End <= request.MaxId)
                        {
                            gaps.Enqueue(newGap);
                        }
                    }
                }
            }
            finally
            {
                // Removed in finally so that a failed fetch does not block the gap from later
                // scans.
                FetchingGaps.TryRemove(activeGap, out _);
            }
        }
    }
}
