/*
 * Sends a batch of messages to one chat as a single SendMessage request, then uploads the file
 * contents in encrypted chunks over the same reply stream. A first pass builds one payload per
 * message. Text is encrypted for the user's own key and the chat's key, and files carry encrypted
 * keys, an encrypted filename and the first chunk. The reply assigns server ids by position.
 * History and UI updates run at once for text and for files with nothing to upload, and are
 * otherwise deferred through FileState.storeHistory until the file's chunks are sent. Every file
 * opened for the batch is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Plugin.Maui.Audio;
using Zenronor.Connection;
using Zenronor.FrontendHandler;
using Zenronor.MessageData;
using Zenronor.Properties;
using Zenronor;
using Zenronor.Protocol;
using Sodium;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Message = Zenronor.Message;

namespace Zenronor.BackendHandler;

class MessageSender
{
    /// <summary>
    /// Plaintext bytes per chunk. Each encrypted chunk is 16 bytes longer because SecretBox adds
    /// its authentication tag, which gives 65016.
    /// </summary>
    private const int chunkSize = 65000;
    private const int encryptedChunkSize = 65016;

    /// <summary>
    /// Per-file upload state, kept at the same index as its message. file stays null when the file
    /// could not be found.
    /// </summary>
    private class FileState : IAsyncDisposable
    {
        public FileStream? file;
        public long size;
        public LocalFileData fileData = null!;
        public Action storeHistory = null!;

        public ValueTask DisposeAsync()
        {
            return file?.DisposeAsync() ?? ValueTask.CompletedTask;
        }
    }

    public static async Task SendMessages(List<Message> messages)
    {
        // The chat id and send time come from the first message only, so every message in the
        // batch goes to that chat. An empty list throws here.
        Message fm = messages[0];
        SendMessage sendMessage = new()
        {
            ChatId = fm.Chat.Id,
            SendTime = Utils.ConvertTime(fm.SendTime),
        };
        // Holds null for text messages. A non-null entry marks a file message and is disposed at
        // the end.
        FileState?[] fileStates = new FileState?[messages.Count];
        for (int i = 0; i < messages.Count; i++)
        {
            Message message = messages[i];
            LocalFileData? fileData = message.MessageData.LocalFileData;
            if (fileData != null)
            {
                string path = message.DownloadPath();
                FileState fileState = new() { fileData = fileData };
                byte[]? dataBuffer = null;
                try
                {
                    // Tries a shared read/write open first and then read-only sharing. If both
                    // fail, the message is dropped from the batch and i is stepped back to match.
                    // A missing file goes to the FileNotFoundException catch below instead.
                    try
                    {
                        fileState.file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch (IOException e) when (e is not FileNotFoundException)
                    {
                        try
                        {
                            fileState.file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        catch (IOException)
                        {
                            messages.RemoveAt(i--);
                            continue;
                        }
                    }

                    // Reads up to one chunk for the initial upload. A 1000-byte file leaves a
                    // 1000-byte buffer after the resize.
                    fileState.size = fileState.file.Length;
                    dataBuffer = new byte[chunkSize];
                    int readLength = await fileState.file.ReadAsync(dataBuffer, 0, chunkSize);
                    if (readLength < chunkSize)
                    {
                        Array.Resize(ref dataBuffer, readLength);
                    }
                }
                catch (FileNotFoundException)
                {
                }

                SendFileData file = new()
                {
                    Nonce = fileData.Nonce,
                    KeyForTarget = message.Chat.Id == 0 ? Array.Empty<byte>() : EncryptionHandler.EncryptMessage(fileData.Key, message.Chat.PublicKey),
                    KeyForOwn = message.Chat is Group ? Array.Empty<byte>() : EncryptionHandler.EncryptMessage(fileData.Key, User.CurrentUser!.PublicKey),
                    Filename = SecretBox.Create(Encoding.UTF8.GetBytes(fileData.Image ? Path.GetExtension(path) : Path.GetFileName(path)), fileData.Nonce, fileData.Key),
                    Image = fileData.Image,
                    ImageHeight = fileData.ImageHeight,
                    ImageWidth = fileData.ImageWidth,
                    EncryptedLength = -1,
                };
                if (dataBuffer != null)
                {
                    file.EncryptedLength = Message.EncryptedFileSize(fileState.size);
                    // Chunk k is sealed with the nonce plus k+1, so chunk 0 uses nonce+1 and the
                    // base nonce stays reserved for the filename.
                    file.InitialChunk = SecretBox.Create(dataBuffer, Utilities.Increment((byte[])fileData.Nonce.Clone()), fileData.Key);
                }

                sendMessage.Datas.Add(new Zenronor.Protocol.MessageData { File = file });
                fileStates[i] = fileState;
            }
            else
            {
                sendMessage.Datas.Add(new Zenronor.Protocol.MessageData
                {
                    Text = new MessageText
                    {
                        MsgEncrpytedWithOwnPubkey = message.Chat is Group ? Array.Empty<byte>() : EncryptionHandler.EncryptMessage(Encoding.UTF8.GetBytes(message.GetText()), User.CurrentUser!.KeyPair.PublicKey),
                        MsgEncrpytedWithTargetPubkey = message.Chat.Id == 0 ? Array.Empty<byte>() : EncryptionHandler.EncryptMessage(Encoding.UTF8.GetBytes(message.GetText()), message.Chat.PublicKey),
                    },
                });
            }
        }

        try
        {
            Zenronor.Connection.Stream replyStream = ConnectionHandler.serverCommunicationHandler.SendStreamNoWait(sendMessage);
            SendMessageReply reply = await replyStream.Receive<SendMessageReply>();
            // A MsgId of 0 means the server did not accept that entry. Accepted entries get chat
            // message ids counted from reply.ChatMsgId by position, so entry 2 gets ChatMsgId+2.
            for (int i = 0; i < Math.Min(messages.Count, reply.Datas.Count); i++)
            {
                MessageReplyData replyData = reply.Datas[i];
                if (reply.Datas[i].MsgId != 0)
                {
                    Message message = messages[i];
                    long temporaryId = message.Id;
                    long chatMsgId = reply.ChatMsgId + i;
                    // Moves the message from its temporary id to the server's id, time and chat
                    // message id in the history and the object, then tells ChatHandler on the main
                    // thread.
                    void StoreHistory()
                    {
                        MauiUtils.CatchError(History.Current.UpdateMessageId(message.Chat, temporaryId, replyData.MsgId, chatMsgId, reply.Time));
                        message.ServerTime = DateTimeOffset.FromUnixTimeMilliseconds(reply.Time).LocalDateTime;
                        message.Id = replyData.MsgId;
                        message.ChatMsgId = chatMsgId;
                        MauiUtils.RunOnMainThread(() =>
                        {
                            ChatHandler.MarkMessageSent(temporaryId, message);
                        });
                    }

                    FileState? file = fileStates[i];
                    if (file is not null)
                    {
                        // No file was opened, so there is nothing to upload. If the server reports
                        // offset 0, the stored encrypted length is set to 0 before the history is
                        // updated.
                        if (file.file is null)
                        {
                            SendFileReply? sendFileReply = reply.Datas[i].File;
                            if (sendFileReply is not null && sendFileReply.KnownEncryptedOffset == 0)
                            {
                                file.fileData.EncryptedLength = 0;
                                await History.Current.UpdateMessage(message);
                            }

                            StoreHistory();
                        }
                        else
                        {
                            // The history update for an open file waits until its chunks are sent
                            // in the loop below.
                            file.storeHistory = StoreHistory;
                        }
                    }
                    else
                    {
                        StoreHistory();
                    }
                }
            }

            for (int i = 0; i < Math.Min(fileStates.Length, reply.Datas.Count); i++)
            {
                FileState? file = fileStates[i];
                // Entries the server did not accept have no storeHistory and are not uploaded.
                if (file is null || file.file is null || reply.Datas[i].MsgId == 0)
                {
                    continue;
                }

                SendFileReply? sendFileReply = reply.Datas[i].File;
                // The server's known offset lets the upload resume. For example, an offset of
                // 130032 gives offIndex 2, a plaintext seek to 130000 and a nonce of base+3 for
                // the first chunk sent.
                if (sendFileReply != null && sendFileReply.KnownEncryptedOffset != file.size)
                {
                    byte[] dataBuffer = new byte[chunkSize];
                    long offIndex = sendFileReply.KnownEncryptedOffset / encryptedChunkSize;
                    byte[] nonceCounter = Utils.BinaryAdd((byte[])file.fileData.Nonce.Clone(), offIndex);
                    long off = chunkSize * offIndex;
                    file.file.Seek(offIndex * chunkSize, SeekOrigin.Begin);
                    long length = file.size;
                    while (off < length)
                    {
                        nonceCounter = Utilities.Increment(nonceCounter);
                        int readLength = await file.file.ReadAsync(dataBuffer);
                        // Only the last chunk of a file can be short, so shrinking the shared
                        // buffer affects no later read.
                        if (readLength < chunkSize)
                        {
                            Array.Resize(ref dataBuffer, readLength);
                        }

                        byte[] data = SecretBox.Create(dataBuffer, nonceCounter, file.fileData.Key);
                        SendFileChunk chunk = new()
                        {
                            EncryptedOffset = (off / chunkSize) * encryptedChunkSize,
                            Data = data,
                            State = off + chunkSize >= length ? FileChunkState.Finish : FileChunkState.Ignore,
                            ClusterId = i,
                        };
                        await replyStream.Send(chunk);
                        off += chunkSize;
                    }
                }

                file.storeHistory();
            }
        }
        catch (Exception e)
        {
            // Failures are logged and rethrown; the open files are still disposed in finally.
            Utils.Debug("Exception during file upload: " + e);
            throw;
        }
        finally
        {
            foreach (FileState? file in fileStates)
            {
                if (file != null)
                {
                    await file.DisposeAsync();
                }
            }
        }
    }
}
