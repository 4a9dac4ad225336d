using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using ProtoBuf;
using Zenronor.Protocol;
using Message = Zenronor.MessageData.Base;

namespace Zenronor.Connection;

/// <summary>
/// Wraps the websocket link. Each frame is a 4-byte stream id followed by one protobuf message.
/// Streams opened by this client get odd ids and streams opened by the server get even ids.
/// </summary>
public class ServerCommunicationHandler
{
    static ServerCommunicationHandler()
    {
        // Builds the protobuf-net models for the wire types up front, so the first send or receive
        // does not pay for that work.
        Serializer.PrepareSerializer<AuthenticatedClient>();
        Serializer.PrepareSerializer<UnauthenticatedClient>();
        Serializer.PrepareSerializer<Message>();
        Serializer.PrepareSerializer<SendFileChunk>();
    }

    public readonly bool AuthenticatedConnection;
    private ClientWebSocket webSocket = new();
    private bool started;
    private bool canReconnect = true;

    private readonly string pubkey;
    private int streamIdCounter = 1;
    /// <summary>
    /// The receive loop increments this when a connection is lost. Streams created before the
    /// increment then refuse to send.
    /// </summary>
    public int ConnectionId;

    private TaskCompletionSource reconnectTask = new TaskCompletionSource();
    private readonly ConcurrentDictionary<int, ChannelWriter<object>> pendingStreams = new();

    public ServerCommunicationHandler(string pubkey)
    {
        this.pubkey = pubkey;
        AuthenticatedConnection = true;
    }

    public ServerCommunicationHandler()
    {
        AuthenticatedConnection = false;
    }

    /// <summary>
    /// Connect to the server and start receiving messages.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception">When websocket connection can't be established</exception>
    public async Task ConnectToServer()
    {
        // Repeated calls are no-ops while a connection is up. The catch below clears the flag and
        // replaces the failed socket so the call can be retried.
        if (started) return;
        started = true;

        // Create a token with a timeout of 30 seconds
        var cancellationTokenSource = new CancellationTokenSource();
        cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));

        webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        if (AuthenticatedConnection)
            webSocket.Options.SetRequestHeader("X-Pubkey", pubkey);

        try
        {
            await webSocket.ConnectAsync(new Uri(Utils.GetServerUrl()), cancellationTokenSource.Token);
        }
        catch (Exception e)
        {
            // Every stream still waiting on a reply gets the same error, so none of them waits
            // forever on a connection that never opened.
            started = false;
            webSocket = new();
            var closedException = new ConnectionClosedException(e.Message);
            
            // Tell all pending streams that we failed to connect
            foreach (var id in pendingStreams.Keys.ToArray())
                PushErrorToReceiveQueue(id, closedException);

            throw closedException;
        }

        // The receive loop only starts after ConnectAsync succeeds, so it never reads from a
        // socket that is not connected.
        ReceiverThread();
    }

    /// <summary>
    /// Close connection to the server
    /// </summary>
    public async void CloseConnectionToServer()
    {
        // This is cleared before closing, so the drop that follows the close does not start the
        // reconnect loop.
        canReconnect = false;
        
        if (started)
        {
            started = false;
            try
            {
                await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Create a new stream
    /// </summary>
    /// <param name="message"></param>
    /// <param name="sendTask">Task which needs to be awaited to send the actual data</param>
    /// <returns></returns>
    /// <exception cref="ConnectionClosedException"></exception>
    private Stream createNewStream(IExtensible message, out Task sendTask)
    {
        // Checked before an id is taken, so a closed socket throws the type that SendStream
        // catches and retries on.
        if (webSocket.State != WebSocketState.Open)
            throw new ConnectionClosedException("Tried to write to non-open websocket");

        // Instantiate new Protocol wrapper class
        var protoObject = AuthenticatedConnection ? (IExtensible)new AuthenticatedClient() : new UnauthenticatedClient();

        // Exactly one property of the wrapper must have the message's type. Single throws if there
        // is none or more than one.
        // Find the correct field to set in the wrapper class
        var property = protoObject.GetType().GetProperties()
            .Single(p => p.PropertyType == message.GetType());
        // Set our message data in the wrapper class
        property.SetValue(protoObject, message);

        // Send the message
        var streamId = Interlocked.Add(ref streamIdCounter, 2);
        // The Stream registers its receive channel in its constructor. Building it before sending
        // means a fast reply already has a channel to land in.
        var stream = new Stream(streamId, this);
        sendTask = SendMessage(streamId, protoObject);

        return stream;
    }

    /// <summary>
    /// Send a message and create a new stream without waiting for acknowledgement
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public Stream SendStreamNoWait(IExtensible message)
    {
        var stream = createNewStream(message, out var sendTask);
        // Nothing awaits the send here, so CatchError handles any fault from it. A failed send
        // still shows up on the stream's Receive once the receive loop pushes the connection
        // error.
        MauiUtils.CatchError(sendTask);
        return stream;
    }

    /// <summary>
    /// Send a message and create a new stream
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public async Task<Stream> SendStream(IExtensible message)
    {
        // Each retry builds a new stream with a new id. The loop ends only when a send succeeds or
        // reconnecting has been turned off.
        while (true)
        {
            try
            {
                var stream = createNewStream(message, out var sendTask);
                await sendTask;

                return stream;
            }
            catch (ConnectionClosedException)
            {
                if (!canReconnect) 
                    throw;
                // Waits for the reconnect loop to finish before trying again. If the connection is
                // lost for good, this rethrows its exception.
                await reconnectTask.Task;
            }
        }
    }

    /// <summary>
    /// Send a message and receive a response
    /// </summary>
    /// <param name="message"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public async Task<T> SendAndReceive<T>(IExtensible message) where T : IExtensible
    {
        // This is okay, we just neeed to try a few times
        while (true)
        {
            try
            {
                var stream = SendStreamNoWait(message);
                return await stream.Receive<T>();
            }
            catch (ConnectionClosedException)
            {
                // If reconnecting is overall disabled, rethrow
                if (!canReconnect) throw;
                await reconnectTask.Task;
                
                // Else just try again
            }
        }
    }
    
    /// <summary>
    /// Send message without streams.
    /// </summary>
    /// <param name="target"></param>
    /// <param name="message"></param>
    /// <exception cref="ConnectionClosedException"></exception>
    public async Task SendMessage(int target, IExtensible message)
    {
        if (webSocket.State != WebSocketState.Open)
            throw new ConnectionClosedException("Tried to write to non-open websocket");

        var memoryStream = new MemoryStream();
        // BitConverter uses the machine's byte order. The receive loop decodes the id the same
        // way.
        memoryStream.Write(BitConverter.GetBytes(target));
        Serializer.Serialize(memoryStream, message);
        try
        {
            // ToArray copies the buffer. The 4-byte id prefix is sent as part of the same single
            // binary frame.
            await webSocket.SendAsync(memoryStream.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // All send failures become ConnectionClosedException, so callers only need one catch
            // to trigger a retry.
            throw new ConnectionClosedException(exception.Message, exception);
        }
    }

    /// <summary>
    /// Receive raw bytes from websocket
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ConnectionClosedException"></exception>
    private async Task<byte[]> ReceiveMessage()
    {
        // A message longer than the buffer arrives in several fragments. They are joined until
        // EndOfMessage is set.
        var responseBuffer = new byte[65535];
        var responseStream = new MemoryStream();
        bool wholeMessage = false;

        while (!wholeMessage)
        {
            try
            {
                var response = await webSocket.ReceiveAsync(responseBuffer, CancellationToken.None);
                if (response.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame is turned into the same exception as a dropped socket, so both
                    // go down one path.
                    throw new ConnectionClosedException(response.CloseStatus == null
                        ? "Lost connection to server"
                        : $"Connection closed with {response.CloseStatus} from server");
                }

                responseStream.Write(responseBuffer, 0, response.Count);
                wholeMessage = response.EndOfMessage;
            }
            catch (WebSocketException)
            {
                throw new ConnectionClosedException("Lost connection to server");
            }
        }
        return responseStream.ToArray();
    }

    public Channel<object> ReceiveChannel(int id)
    {
        var channel = Channel.CreateUnbounded<object>();
        // Overwrites any writer already registered for this id.
        pendingStreams[id] = channel.Writer;
        return channel;
    }

    public void PushErrorToReceiveQueue(int id, Exception e)
    {
        // The entry is removed before writing, so each stream gets at most one error and its
        // channel is completed only once.
        if (pendingStreams.Remove(id, out var writer))
        {
            writer.TryWrite(e);
            writer.Complete();
        }
    }

    public void DiscardStream(int id, ChannelWriter<object> writer)
    {
        // Only removes the entry if it is still this writer's, since a newer stream may reuse the id.
        if (pendingStreams.TryRemove(new KeyValuePair<int, ChannelWriter<object>>(id, writer)))
        {
            writer.Complete();
        }
    }

    private void ReceiverThread()
    {
        // A dedicated thread blocks on each receive. Any exception leaves the loop and goes to the
        // reconnect handling below.
        new Thread(() =>
        {
            // Receive loop
            try
            {
                while (true)
                {
                    var receiveTask = ReceiveMessage();
                    try
                    {
                        receiveTask.Wait();
                    }
                    catch (AggregateException ae)
                    {
                        // Rethrows the inner exception so the catch below sees
                        // ConnectionClosedException rather than the wrapper.
                        throw ae.InnerException;
                    }

                    // Get the target stream id and the actual data
                    var id = BitConverter.ToInt32(receiveTask.Result);
                    // Skips the 4-byte id prefix. A frame shorter than 4 bytes makes ToInt32
                    // throw, which is treated as a lost connection.
                    var memoryStream = new MemoryStream(receiveTask.Result, 4, receiveTask.Result.Length - 4);

                    Utils.Debug($"Got message from server {id}");

                    // Check if this is a new stream or if we're waiting for data on a stream
                    if (pendingStreams.TryGetValue(id, out var channel))
                    {
                        // Put result in stream
                        channel.TryWrite(memoryStream);
                    }
                    else if ((id & 1) == 0)
                    {
                        // Even ids are new streams started by the server
                        var protoObject = Serializer.Deserialize<Zenronor.Protocol.Server>(memoryStream);
                        // The handler runs off the receive thread, so a slow handler does not hold
                        // up other streams.
                        MauiUtils.CatchError(Task.Run(() => ConnectionHandler.HandleServerMessage(protoObject, new Stream(id, this))));
                    }
                    else
                    {
                        Utils.Debug($"Received data on stream {id} while not waiting for it...");
                    }
                }
            }
            catch (Exception e)
            {
                // Invalidate current connection first (before pushing errors down streams)
                ConnectionId++;
                
                // Tell all pending streams what happened            
                foreach (var id in pendingStreams.Keys.ToArray())
                    PushErrorToReceiveQueue(id, e);
                
                // If reconnecting is allowed, this thread blocks until the link is re-established.
                // That new connection starts its own receive thread.
                if (canReconnect)
                {
                    // Show popup
                    MauiUtils.RunOnMainThread(() => { JS.Execute("ShowDisconnectBanner()"); });

                    // Start polling until we reconnect
                    Reconnect().Wait();
                    
                    
                } else if (started)
                {
                    // Tell the original creator of the connection
                    reconnectTask.SetException(new ConnectionClosedException("Lost connection to server"));
                }
            }
        }).Start();
    }
    
    /// <summary>
    /// Try to reconnect to the server.
    /// </summary>
    /// <returns>null if connection failed, Task of sending data to server otherwise (in case we got a SessionKey back)</returns>
    private async Task<Task?> TryReconnect()
    {
        // Resets the per-connection state. Ids start again at 3 on the new socket.
        started = false;
        streamIdCounter = 1;
        webSocket.Dispose();
        webSocket = new();
        
        Utils.Debug("Reconnecting to server ...");
        Task? task;

        // Check if we're trying to reconnect in chat view
        if (JS.ActiveHandler is Zenronor.FrontendHandler.ChatViewHandler chatViewHandler)
        {
            // In the chat view, reconnecting also logs in again. The returned task covers the rest
            // of the login.
            task = await ConnectionHandler.LoginUser(chatViewHandler, true);   
        }
        else
        {
            try
            {
                await ConnectToServer();
                task = Task.CompletedTask;
            }
            catch (ConnectionClosedException)
            {
                // Returning null tells Reconnect to wait and try again.
                return null;
            }
        }
        
        return task;
    }

    private async Task Reconnect()
    {
        Task? finishTask = null;
        // If another drop changes ConnectionId while this loop waits, this loop stops and leaves
        // the retry to the newer loop.
        var runningConnectionId = ConnectionId;
        
        while (true)
        {
            // Get task to finish re-establishing connection (throws exceptions on serious errors)
            Task? finish = await TryReconnect();
            if (finish != null)
            {
                finishTask = finish;
                break;
            }
            
            // Try to only reconnect every 5 seconds (regardless of whether it's successful or not)
            await Task.Delay(5000);

            // Lastly, check here again to catch it quickly if somebody else re-started the reconnect loop
            if (runningConnectionId != ConnectionId)
                break;
        }

        if (finishTask != null)
        {
            // Send queued messages
            var oldTask = reconnectTask;
            reconnectTask = new();
            oldTask.SetResult();
            
            // Wait for further confirmations (mainly login)
            await finishTask;
        }
    }

    public Task AwaitReconnection()
    {
        return reconnectTask.Task;
    }

    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException(string message, Exception? innerException = null) : base(message,
            innerException)
        {
        }
    }
}

/// <summary>
/// One side of a numbered exchange. It reads replies from its own channel, and its id is freed when
/// it is finalized.
/// </summary>
public class Stream
{
    private int id;
    private ServerCommunicationHandler serverCommunicationHandler;
    private readonly Channel<object> pendingDataChannel;
    
    private readonly int connectionId;

    public Stream(int id, ServerCommunicationHandler serverCommunicationHandler)
    {
        this.id = id;
        this.serverCommunicationHandler = serverCommunicationHandler;
        pendingDataChannel = this.serverCommunicationHandler.ReceiveChannel(this.id);
        // Records which connection this stream belongs to. Send fails once that connection has
        // been replaced.
        connectionId = ConnectionHandler.serverCommunicationHandler.ConnectionId;
    }

    public Task Send(IExtensible message)
    {
        if (connectionId != ConnectionHandler.serverCommunicationHandler.ConnectionId)
            return Task.FromException(new ServerCommunicationHandler.ConnectionClosedException("Connection closed"));

        return serverCommunicationHandler.SendMessage(id, message);
    }

    public Task<T> Receive<T>() where T : IExtensible
    {
        return receive<T>();
    }

    public void PushErrorToReceive(Exception e)
    {
        serverCommunicationHandler.PushErrorToReceiveQueue(id, e);
    }


    ~Stream()
    {
        // Frees the id's channel when the stream is collected, so the map does not keep entries
        // for streams nobody reads.
        serverCommunicationHandler.DiscardStream(id, pendingDataChannel.Writer);
    }

    /// <summary>
    /// Receive data from a stream
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private async Task<T> receive<T>() where T : IExtensible
    {
        try
        {
            var response = await pendingDataChannel.Reader.ReadAsync();
            return response switch
            {
                // Got data
                MemoryStream e => (T)Serializer.Deserialize(typeof(T), e),
                // Get some error
                Exception error => throw error,
                // Fallback
                not null => throw new Exception($"Invalid type received on stream: {response.GetType()}")
            };
        }
        catch (ChannelClosedException)
        {
            // A channel completed without an item, for example by DiscardStream, is reported as a
            // closed connection.
            throw new ServerCommunicationHandler.ConnectionClosedException("Channel closed?");
        }
        catch (ProtoException e)
        {
            Utils.Debug($"Failed deserializing {typeof(T)} data on stream {id} ... assuming channel closed " + e);
            throw new ServerCommunicationHandler.ConnectionClosedException("Invalid protobuf data");
        }
    }
}
