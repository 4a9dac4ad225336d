/*
 * Turns one chat input, an optional text plus any number of files, into local outgoing messages
 * and hands them to the sender in the background. It reserves temporary IDs from History, then
 * creates the text message first and one file message per file, in input order. Each message is
 * stored in History, shown through ChatHandler and collected in a list. Files coming from the temp
 * folder or as base64 are first written under the downloads folder; other files are referenced by
 * their own path. Finally every collected message is registered as unsent before the send task
 * starts.
 */
using System.Threading.Tasks;
using Zenronor.BackendHandler;
using Zenronor.CommonUI;
using Zenronor.Connection;
using Zenronor.MessageData;
using static Zenronor.FrontendHandler.ChatViewHandler;

namespace Zenronor.FrontendHandler
{

    public static class InputHandler
    {
        public static async Task QueueMessage(ChatInput input)
        {
            List<Message> messages = [];
            var sendTime = DateTimeOffset.Now;
            // One ID is reserved for non-empty text plus one per file, so text with two files
            // reserves 3 and three files without text reserves 3 as well.
            long temporaryId = await History.Current.AllocateTemporaryId((string.IsNullOrEmpty(input.msg) ? 0 : 1) + input.files.Length);

            async Task AddMessage(MessageData.Base messageBase)
            {
                // Post-decrement: the first message gets the returned value itself and each later
                // message one less, so IDs count down across the batch.
                var id = temporaryId--;
                var message = new Message
                {
                    Id = id,
                    ChatMsgId = id,
                    Sender = User.CurrentUser,
                    SendTime = sendTime.LocalDateTime,
                    MessageData = messageBase,
                    Chat = ChatHandler.activeChat,
                    ServerTime = sendTime.LocalDateTime,
                };

                // The History write is not awaited and its errors are routed to CatchError, while
                // adding to the chat view is awaited before the message joins the batch list.
                MauiUtils.CatchError(History.Current.AddMessage(message));
                await ChatHandler.AddMessage(message);
                messages.Add(message);
            }

            // ClusterId is the number of messages already in the batch at call time, so after a
            // text message the first file gets 1. Each file gets its own fresh SecretBox key and
            // nonce.
            Task AddLocalFileMessage(string filePath, bool isImage, int height, int width) => AddMessage(new MessageData.Base
            {
                LocalFileData = new LocalFileData
                {
                    Image = isImage,
                    GlobalPath = !isImage,
                    FilePath = filePath,
                    ClusterId = messages.Count,
                    ImageHeight = height,
                    ImageWidth = width,
                    Key = Sodium.SecretBox.GenerateKey(),
                    Nonce = Sodium.SecretBox.GenerateNonce(),
                    EncryptedLength = -1,
                    InitialStore = true,
                },
            });

            if (!string.IsNullOrEmpty(input.msg))
            {
                await AddMessage(new MessageData.Base { Text = input.msg });
            }

            foreach (var file in input.files)
            {
                // Likely a mobile file upload, for which we need copy the file into a non-temporary directory.
                // Alternatively, the mobile upload path already sent the file as base64.
                if (file.path.StartsWith(Path.GetTempPath()))
                {
                    // Only ever on mobile.
                    var data = await File.ReadAllBytesAsync(file.path);
                    // Temp-folder files are copied via store, with only the extension passed as
                    // the name suffix.
                    await store(data, Path.GetExtension(file.path));
                }
                else if (string.IsNullOrEmpty(file.base64))
                {
                    // Not an image, so GlobalPath is set and the file stays at its original path
                    // without being copied.
                    await AddLocalFileMessage(file.path, false, file.height, file.width);
                }
                else
                {
                    // For base64 uploads the given path is passed on as the name or suffix for the
                    // stored copy.
                    await store(Convert.FromBase64String(file.base64), file.path);
                }

                async Task store(byte[] data, string path)
                {
                    string fqPath;
                    string filename;

                    // Named files keep their name under the Sent folder, with FindFreeFileName
                    // choosing the final path. The stored name is that path minus the downloads
                    // folder and one separator, so it is relative to the downloads folder.
                    if (file.named)
                    {
                        fqPath = MessageParser.FindFreeFileName($"{Utils.GetDownloadsFolder()}{Path.DirectorySeparatorChar}Sent{Path.DirectorySeparatorChar}{path}");
                        filename = fqPath[(Utils.GetDownloadsFolder().Length + 1)..];
                    }
                    else
                    {
                        // An underscore separates the generated name from the suffix only when the
                        // suffix does not start with '.', so ".png" is appended directly while
                        // "photo.png" gets "_photo.png".
                        filename = $"Pictures{Path.DirectorySeparatorChar}to_{ChatHandler.activeChat.Name}_{sendTime:yyyyMMddHHmmss}{(path.Length > 0 && path[0] != '.' ? "_" : "")}{path}";

                        fqPath = $"{Utils.GetDownloadsFolder()}{Path.DirectorySeparatorChar}{filename}";
                    }

                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fqPath));
                    await File.WriteAllBytesAsync(fqPath, data);
                    // Every stored copy is sent as an image message using the relative name,
                    // whichever naming branch ran.
                    await AddLocalFileMessage(filename, true, file.height, file.width);
                }
            }

            // Actually trigger send if there are messages.
            if (messages.Count > 0)
            {
                // Track sending state.
                foreach (var message in messages)
                {
                    // Messages are registered by their temporary Id before the send task starts.
                    ChatHandler.unsentMessages[message.Id] = message;
                }

                // Sending runs on the thread pool, so QueueMessage returns without waiting for the
                // upload. A closed connection is only logged; other errors go to CatchError.
                MauiUtils.CatchError(Task.Run(async () =>
                {
                    try
                    {
                        await BackendHandler.MessageSender.SendMessages(messages);
                    }
                    catch (ServerCommunicationHandler.ConnectionClosedException)
                    {
                        Utils.Debug("Connection closed during file upload...");
                    }
                }));
            }
        }
    }
}
