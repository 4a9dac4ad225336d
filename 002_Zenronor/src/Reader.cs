/*
 * Multiplexes many logical streams over one SSLClient connection, tagging each message with a
 * stream id. Streams opened here take odd ids and send their first payload at once. A background
 * task reads every incoming message: it posts the payload to the buffer of a known id, or, for a
 * higher unknown id, opens a new stream and hands its first payload, as text, to the dispatcher.
 * New streams can be held back from the dispatcher once a chosen stream's next data arrives, until
 * UnqueueStreams releases them. Close stops both writing and the read loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Zenronor
{
    public class Reader
    {
        private readonly SSLClient client;
        /// <summary>
        /// Next local stream id; it starts at 1 and steps by 2, giving 1, 3, 5.
        /// </summary>
        private int id = 1;
        private bool alive = true;
        /// <summary>
        /// While set, new incoming streams other than ping go to newStreams instead of the
        /// dispatcher.
        /// </summary>
        private bool queue_new_streams = false;
        private readonly List<(GenericStream, string)> newStreams = new List<(GenericStream, string)>();

        public delegate void Dispatcher(IStream stream, string message);
        public delegate void ExceptionHandler(Exception e);
        private readonly Dispatcher dispatcher;

        public IStream Stream(byte[] message)
        {
            int stream_id = id;
            id += 2;
            // Creating the stream registers its buffer before the first write, so a reply finds
            // its id already known; the first write's task is kept, not awaited.
            GenericStream stream = new GenericStream(this, stream_id);
            stream.firstWriteTask = stream.Write(message);
            return stream;
        }

        public IStream StreamString(string message)
        {
            int stream_id = id;
            id += 2;
            GenericStream stream = new GenericStream(this, stream_id);
            stream.firstWriteTask = stream.WriteString(message);
            return stream;
        }

        public IStream StreamInt32(int message)
        {
            int stream_id = id;
            id += 2;
            GenericStream stream = new GenericStream(this, stream_id);
            stream.firstWriteTask = stream.WriteInt32(message);
            return stream;
        }

        public IStream StreamInt64(long message)
        {
            int stream_id = id;
            id += 2;
            GenericStream stream = new GenericStream(this, stream_id);
            stream.firstWriteTask = stream.WriteInt64(message);
            return stream;
        }

        public void UnqueueStreams()
        {
            // Held streams are dispatched in arrival order, and the list is then emptied.
            lock(newStreams)
            {
                queue_new_streams = false;
                foreach ((GenericStream stream, string str) in newStreams)
                {
                    dispatcher.Invoke(stream, str);
                }
                newStreams.Clear();
            }
        }

        public ConcurrentDictionary<Message, Action> cancellationActions = new ConcurrentDictionary<Message, Action>();

        /// <summary>
        /// One buffer per live stream id, kept from stream creation until Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<int, StreamData> pendingData = new ConcurrentDictionary<int, StreamData>();

        private class GenericStream : IStream, IDisposable
        {
            private readonly int id;
            private readonly Reader reader;
            private readonly UTF8Encoding utf = new UTF8Encoding();
            public Task firstWriteTask;

            public GenericStream(Reader reader, int id)
            {
                this.id = id;
                this.reader = reader;
                reader.pendingData[id] = new StreamData();
            }

            public Task FirstWriteTask()
            {
                return firstWriteTask;
            }

            public Task<byte[]> Read()
            {
                // Each read takes the next payload for this id, in arrival order.
                return reader.pendingData[id].data.ReceiveAsync();
            }

            public async Task<string> ReadString()
            {
                byte[] message = await reader.pendingData[id].data.ReceiveAsync();
                return utf.GetString(message);
            }

            public async Task<int> ReadInt32()
            {
                // Integers use BitConverter's machine byte order, read from the start of the
                // payload.
                return BitConverter.ToInt32(await reader.pendingData[id].data.ReceiveAsync(), 0);
            }

            public async Task<long> ReadInt64()
            {
                return BitConverter.ToInt64(await reader.pendingData[id].data.ReceiveAsync(), 0);
            }

            public Task Write(byte[] message)
            {
                // After Close, writes complete at once without sending.
                return reader.alive ? reader.client.SendMessage(new SSLClient.Message(id, message)) : Task.CompletedTask;
            }

            public Task WriteString(string message)
            {
                return Write(utf.GetBytes(message));
            }

            public Task WriteInt32(int message)
            {
                return Write(BitConverter.GetBytes(message));
            }

            public Task WriteInt64(long message)
            {
                return Write(BitConverter.GetBytes(message));
            }

            public void CancelRead(byte[] message)
            {
                // Posts the value into this stream's own buffer, so a pending read completes with
                // it; nothing is sent.
                reader.pendingData[id].data.Post(message);
            }

            public void CancelReadString(string message)
            {
                CancelRead(utf.GetBytes(message));
            }

            public void CancelReadInt32(int message)
            {
                CancelRead(BitConverter.GetBytes(message));
            }

            public void CancelReadInt64(long message)
            {
                CancelRead(BitConverter.GetBytes(message));
            }

            public void QueueStreamDataOnNextData()
            {
                // One-shot flag: the read loop clears it on this stream's next payload and
                // switches on queueing for new streams.
                reader.pendingData[id].queue_new_streams_upon_new_data = true;
            }

            public void Dispose()
            {
                // After removal, later reads on this stream throw, because the id is no longer in
                // the dictionary.
                reader.pendingData.TryRemove(id, out _);
            }

            ~GenericStream()
            {
                Dispose();
            }
        }

        private class StreamData
        {
            public bool queue_new_streams_upon_new_data = false;
            public BufferBlock<byte[]> data = new BufferBlock<byte[]>();
        }

        public Reader(SSLClient client, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
        {
            this.client = client;
            this.dispatcher = dispatcher;

            UTF8Encoding utf = new UTF8Encoding();

            // Blocking handshake on id 1: one message is sent, and one reply is read and printed
            // before the loop starts.
            client.SendMessage(new SSLClient.Message(id, utf.GetBytes("Hello from the other side!")));
            Console.WriteLine("Server says: {0}", utf.GetString(client.ReadMessage().payload));

            Task.Run(() =>
            {
                // Highest id seen for a new incoming stream; unknown ids at or below it are
                // dropped, so a late message for a disposed stream does not open a new one.
                int end_id = -1;
                try
                {
                    SSLClient.Message msg = client.ReadMessage();
                    // alive is checked only after each read returns, so after Close the loop ends
                    // when the next message arrives.
                    while (alive)
                    {
                        if (pendingData.TryGetValue(msg.id, out StreamData streamData))
                        {
                            if (streamData.queue_new_streams_upon_new_data)
                            {
                                streamData.queue_new_streams_upon_new_data = false;
                                queue_new_streams = true;
                            }
                            streamData.data.Post(msg.payload);
                        } 
                        else if (msg.id > end_id)
                        {
                            end_id = msg.id;
                            // The new stream registers itself, so later messages with this id
                            // reach its buffer; the first payload is used only as the command
                            // text.
                            GenericStream stream = new GenericStream(this, msg.id);
                            string str = utf.GetString(msg.payload);
                            // Ping streams bypass queueing and are always dispatched at once.
                            if (str != "ping")
                            {
                                lock (newStreams)
                                {
                                    // The flag is read under the lock, so a stream that arrives
                                    // while UnqueueStreams flushes waits until the held ones are
                                    // dispatched.
                                    if (queue_new_streams)
                                    {
                                        newStreams.Add((stream, str));
                                    }
                                    else
                                    {
                                        dispatcher.Invoke(stream, str);
                                    }
                                }
                            }
                            else
                            {
                                dispatcher.Invoke(stream, str);
                            }
                        }
                        msg = client.ReadMessage();
                    }
                }
                catch (Exception e)
                {
                    // Errors after Close are swallowed; earlier ones go to the exception handler
                    // and end the loop.
                    if (alive)
                    {
                        exceptionHandler.Invoke(e);
                    }
                }
            });
        }

        public void Close()
        {
            // Only clears the flag; the client connection is left open.
            alive = false;
        }
    }
}
