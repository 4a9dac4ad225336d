// Stand-in for the Zenronor chat server, which cannot be had: it speaks the client's protocol (SSLClient and
// Reader) over TLS on loopback and keeps users, friends, groups, messages, files, access requests and calls
// in memory. Frames are an int32 stream id, an int32 length and the payload (BitConverter byte order); the
// client opens odd ids, this server opens even ones above every id seen. This file holds the connections,
// streams and state; ChatCommands.cs answers the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sodium;

namespace Zenronor.Servers
{
    public partial class ChatServer : TlsServer
    {
        /// <summary>
        /// Length of the random call header part that call_invitation hands out (see CallServer).
        /// </summary>
        internal const int CallTokenLength = 16;

        private readonly object sync = new object();
        private readonly List<Connection> connections = new List<Connection>();

        private class Account
        {
            public int Id;
            public string Name;
            public byte[] Key;
        }

        private class Group
        {
            public int Id;
            public string Name;
            public byte[] Key;
            public Dictionary<int, Member> Members = new Dictionary<int, Member>();
        }

        private class Member
        {
            public bool Admin;
            /// <summary>
            /// The group's private key sealed to the member's public key.
            /// </summary>
            public byte[] SealedKey;
        }

        /// <summary>
        /// A stored message. The sender's copy is sealed to the sender, the receiver's copy to the receiving user
        /// or group; the system user (id 0) has no copy of its own.
        /// </summary>
        private class Record
        {
            public long Id;
            public int Sender;
            public int Receiver;
            public long Authored;
            public long Time;
            public byte[] SenderCopy;
            public byte[] ReceiverCopy;
        }

        private class AccessRequest
        {
            public int User;
            public string State = "Pending";
            public byte[] SealedKey;
        }

        private class Invitation
        {
            public int Inviter;
            public byte[] SealedKey;
        }

        private class FileData
        {
            public int Sender;
            public int Receiver;
            public List<byte[]> Blocks;
        }

        private class CallState
        {
            public int Caller;
            public int Target;
            public HashSet<int> Active = new HashSet<int>();
        }

        // Users and groups share one id space; id 0 is the system user "Zenronor", a friend of everybody.
        private readonly Dictionary<int, Account> users = new Dictionary<int, Account>
        {
            [0] = new Account { Id = 0, Name = "Zenronor", Key = new byte[0] }
        };
        private readonly Dictionary<int, Group> groups = new Dictionary<int, Group>();
        private readonly List<Record> records = new List<Record>();
        private readonly HashSet<(int, int)> friendships = new HashSet<(int, int)>();
        private readonly HashSet<(int from, int to)> friendRequests = new HashSet<(int, int)>();
        private readonly Dictionary<(int group, int user), Invitation> invitations = new Dictionary<(int, int), Invitation>();
        private readonly Dictionary<int, AccessRequest> accessRequests = new Dictionary<int, AccessRequest>();
        private readonly Dictionary<(int user, int chat), long> readMarks = new Dictionary<(int, int), long>();
        private readonly Dictionary<long, FileData> files = new Dictionary<long, FileData>();
        private readonly Dictionary<long, CallState> calls = new Dictionary<long, CallState>();
        private int nextChatId = 1;
        private long nextMessageId = 1;
        private int nextRequestId = 1;

        public ChatServer(X509Certificate2 certificate) : base(certificate)
        {
        }

        public override void Stop()
        {
            base.Stop();
            DropConnections();
        }

        /// <summary>
        /// Closes every open connection, as a lost network would; the state is kept.
        /// </summary>
        public void DropConnections()
        {
            lock (sync)
            {
                foreach (Connection connection in connections)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Sends "ping" on a new stream to every connection and returns how many answered "pong" within 5 s.
        /// </summary>
        public async Task<int> Ping()
        {
            List<Connection> all;
            lock (sync)
            {
                all = connections.ToList();
            }
            bool[] answers = await Task.WhenAll(all.Select(async connection =>
            {
                Task<string> read = connection.Push("ping").ReadString();
                await Task.WhenAny(read, Task.Delay(5000));
                return read.Status == TaskStatus.RanToCompletion && read.Result == "pong";
            }));
            return answers.Count(answer => answer);
        }

        protected override void Serve(TcpClient tcp)
        {
            var connection = new Connection(this, tcp);
            new Thread(connection.Run) { IsBackground = true }.Start();
        }

        private void Connected(Connection connection)
        {
            lock (sync)
            {
                connections.Add(connection);
            }
        }

        private void Disconnected(Connection connection)
        {
            lock (sync)
            {
                connections.Remove(connection);
                if (connection.SignedIn && !Online(connection.User).Any())
                {
                    PushStatus(connection.User, 0);
                }
            }
        }

        private class Connection
        {
            private readonly ChatServer server;
            private readonly TcpClient tcp;
            private SslStream ssl;
            private readonly object writeLock = new object();
            private readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
            private int maxClientId;
            private int lastServerId;
            private int closed;
            /// <summary>
            /// The authenticated user, -1 before authenticate.
            /// </summary>
            public int User = -1;
            /// <summary>
            /// Set once the sign-in lists went out; from then on the connection gets pushes.
            /// </summary>
            public bool SignedIn;
            public readonly HashSet<long> AbortedFiles = new HashSet<long>();

            public Connection(ChatServer server, TcpClient tcp)
            {
                this.server = server;
                this.tcp = tcp;
            }

            public void Run()
            {
                bool registered = false;
                try
                {
                    ssl = new SslStream(tcp.GetStream(), false);
                    ssl.AuthenticateAsServer(server.certificate, false, SslProtocols.Tls12, false);
                    // The greeting comes on stream 1 and gets exactly one reply; the client's first stream
                    // reuses id 1, so the greeting opens no stream.
                    (int helloId, byte[] hello) = ReadFrame();
                    if (Encoding.UTF8.GetString(hello) != "Hello from the other side!")
                        return;
                    Send(helloId, Encoding.UTF8.GetBytes("Hello from this side!"));
                    server.Connected(this);
                    registered = true;
                    while (true)
                    {
                        (int id, byte[] payload) = ReadFrame();
                        Channel channel;
                        lock (channels)
                        {
                            if (!channels.TryGetValue(id, out channel))
                            {
                                // A new client stream has a new, higher odd id; anything else is dropped.
                                if (id % 2 == 0 || id <= maxClientId)
                                    continue;
                                maxClientId = id;
                                channels[id] = channel = new Channel(this, id);
                                string command = Encoding.UTF8.GetString(payload);
                                Task.Run(() => server.Dispatch(channel, command));
                                continue;
                            }
                        }
                        channel.Post(payload);
                    }
                }
                catch
                {
                }
                finally
                {
                    Close();
                    lock (channels)
                    {
                        foreach (Channel channel in channels.Values)
                            channel.Post(null);
                    }
                    if (registered)
                        server.Disconnected(this);
                }
            }

            private (int, byte[]) ReadFrame()
            {
                byte[] header = ReadExactly(8);
                int length = BitConverter.ToInt32(header, 4);
                if (length < 0)
                    throw new InvalidDataException();
                return (BitConverter.ToInt32(header, 0), ReadExactly(length));
            }

            private byte[] ReadExactly(int length)
            {
                byte[] buffer = new byte[length];
                for (int read = 0, n; read < length; read += n)
                {
                    if ((n = ssl.Read(buffer, read, length - read)) == 0)
                        throw new EndOfStreamException();
                }
                return buffer;
            }

            public void Send(int id, byte[] payload)
            {
                lock (writeLock)
                {
                    if (closed != 0)
                        return;
                    try
                    {
                        ssl.Write(BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray());
                    }
                    catch
                    {
                        Close();
                    }
                }
            }

            /// <summary>
            /// Opens a server stream with a new even id above every id seen and sends the command and values on it
            /// in one go, so pushes reach the client in the order of their ids.
            /// </summary>
            public Channel Push(string command, params object[] values)
            {
                lock (writeLock)
                {
                    int id = lastServerId = (Math.Max(lastServerId, maxClientId) / 2 + 1) * 2;
                    var channel = new Channel(this, id);
                    lock (channels)
                    {
                        channels[id] = channel;
                    }
                    channel.Write(command);
                    channel.Write(values);
                    return channel;
                }
            }

            /// <summary>
            /// Resets the connection, so the client's next read fails at once as on a lost network.
            /// </summary>
            public void Close()
            {
                if (Interlocked.Exchange(ref closed, 1) == 0)
                {
                    tcp.LingerState = new LingerOption(true, 0);
                    tcp.Close();
                }
            }
        }

        /// <summary>
        /// One stream of a connection: payloads are queued until read; every value written is one frame.
        /// </summary>
        private class Channel
        {
            public readonly Connection Connection;
            private readonly int id;
            private readonly Queue<byte[]> queue = new Queue<byte[]>();
            private readonly SemaphoreSlim ready = new SemaphoreSlim(0);

            public Channel(Connection connection, int id)
            {
                Connection = connection;
                this.id = id;
            }

            public int User => Connection.User;

            /// <summary>
            /// Null marks the closed connection: the read waiting for it throws.
            /// </summary>
            public void Post(byte[] payload)
            {
                lock (queue)
                {
                    queue.Enqueue(payload);
                }
                ready.Release();
            }

            public async Task<byte[]> Read()
            {
                await ready.WaitAsync();
                lock (queue)
                {
                    return queue.Dequeue() ?? throw new IOException("Connection closed");
                }
            }

            public async Task<string> ReadString() => Encoding.UTF8.GetString(await Read());
            public async Task<int> ReadInt32() => BitConverter.ToInt32(await Read(), 0);
            public async Task<long> ReadInt64() => BitConverter.ToInt64(await Read(), 0);

            public void Write(params object[] values)
            {
                foreach (object value in values)
                {
                    Connection.Send(id, Bytes(value));
                }
            }
        }

        private static byte[] Bytes(object value)
        {
            switch (value)
            {
                case int i: return BitConverter.GetBytes(i);
                case long l: return BitConverter.GetBytes(l);
                case string s: return Encoding.UTF8.GetBytes(s);
                default: return (byte[])value;
            }
        }

        /// <summary>
        /// Structured message content as Messagedata.Writer makes it: an empty string, the type, then the
        /// fields; strings and byte arrays carry an int32 length.
        /// </summary>
        private static byte[] Meta(string type, params object[] fields)
        {
            var content = new MemoryStream();
            foreach (object field in new object[] { "", type }.Concat(fields))
            {
                byte[] bytes = Bytes(field);
                if (field is string || field is byte[])
                    content.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                content.Write(bytes, 0, bytes.Length);
            }
            return content.ToArray();
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private Account FindUser(string name) =>
            users.Values.FirstOrDefault(user => user.Id != 0 && string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));

        private string Name(int user) => users[user].Name;

        private IEnumerable<Connection> Online(int user) => connections.Where(connection => connection.SignedIn && connection.User == user);

        private IEnumerable<int> Friends(int user) => friendships.Where(pair => pair.Item1 == user).Select(pair => pair.Item2);

        private bool IsAdmin(int groupId, int user, out Group group) =>
            groups.TryGetValue(groupId, out group) && group.Members.TryGetValue(user, out Member member) && member.Admin;

        /// <summary>
        /// Users may write to their friends and to the groups they belong to, not to the system user.
        /// </summary>
        private bool MayWrite(int user, int receiver) =>
            groups.TryGetValue(receiver, out Group group) ? group.Members.ContainsKey(user) : receiver != 0 && friendships.Contains((user, receiver));

        private byte[] Seal(byte[] content, int receiver) =>
            SealedPublicKeyBox.Create(content, groups.TryGetValue(receiver, out Group group) ? group.Key : users[receiver].Key);

        private long ReadMark(int user, int chat) => readMarks.TryGetValue((user, chat), out long id) ? id : 0;

        private byte[] CopyFor(Record record, int user) =>
            record.Sender == user ? record.SenderCopy :
            record.Receiver == user || groups.TryGetValue(record.Receiver, out Group group) && group.Members.ContainsKey(user) ? record.ReceiverCopy : null;

        private static object[] Fields(Record record, byte[] copy) =>
            new object[] { record.Id, record.Sender, record.Receiver, record.Authored, record.Time, copy };

        private Record Store(int sender, int receiver, long authored, byte[] senderCopy, byte[] receiverCopy, bool keep = true)
        {
            var record = new Record
            {
                Id = nextMessageId++,
                Sender = sender,
                Receiver = receiver,
                Authored = authored,
                Time = Now,
                SenderCopy = senderCopy,
                ReceiverCopy = receiverCopy?.Length > 0 ? receiverCopy : null
            };
            if (keep)
                records.Add(record);
            return record;
        }

        /// <summary>
        /// A message from the system user, sealed to the receiving user or group.
        /// </summary>
        private Record Notice(int receiver, byte[] content, bool keep = true) => Store(0, receiver, Now, null, Seal(content, receiver), keep);

        /// <summary>
        /// Pushes the message as "incoming_message" to every signed-in connection that may read it, except one.
        /// </summary>
        private void Deliver(Record record, Connection except)
        {
            foreach (Connection connection in connections.Where(connection => connection.SignedIn && connection != except).ToList())
            {
                byte[] copy = CopyFor(record, connection.User);
                if (copy != null)
                    connection.Push("incoming_message", Fields(record, copy));
            }
        }

        /// <summary>
        /// Up to limit of the newest messages the user may read with ids from..to, oldest first, after their
        /// count; returns whether that was all of them.
        /// </summary>
        private bool WriteMessages(Channel channel, long from, long to, int limit)
        {
            var found = records.Where(record => record.Id >= from && record.Id <= to)
                .Select(record => (record, copy: CopyFor(record, channel.User))).Where(message => message.copy != null).ToList();
            var sent = found.Skip(Math.Max(0, found.Count - Math.Max(0, limit))).ToList();
            channel.Write(sent.Count);
            foreach (var message in sent)
            {
                channel.Write(Fields(message.record, message.copy));
            }
            return sent.Count == found.Count;
        }

        /// <summary>
        /// In ChatListBase.ReadFriendlistAsync's order: count, then id, name, key, read mark and status each.
        /// </summary>
        private object[] FriendList(int user)
        {
            var friends = new[] { 0 }.Concat(Friends(user)).ToList();
            var list = new List<object> { friends.Count };
            foreach (int friend in friends)
            {
                list.AddRange(new object[] { friend, Name(friend), users[friend].Key, ReadMark(user, friend), friend == 0 || Online(friend).Any() ? 1 : 0 });
            }
            return list.ToArray();
        }

        /// <summary>
        /// In ChatListBase.ReadGrouplistAsync's order; the member list leaves out the user, whose admin flag is
        /// the group's.
        /// </summary>
        private object[] GroupList(int user)
        {
            var own = groups.Values.Where(group => group.Members.ContainsKey(user)).ToList();
            var list = new List<object> { own.Count };
            foreach (Group group in own)
            {
                var others = group.Members.Where(member => member.Key != user).ToList();
                Member self = group.Members[user];
                list.AddRange(new object[] { group.Id, group.Name, group.Key, self.SealedKey, ReadMark(user, group.Id), self.Admin ? 1 : 0, others.Count });
                foreach (var member in others)
                {
                    list.AddRange(new object[] { member.Key, Name(member.Key), member.Value.Admin ? 1 : 0 });
                }
            }
            return list.ToArray();
        }

        private void PushFriendList(int user)
        {
            foreach (Connection connection in Online(user).ToList())
                connection.Push("update_friendlist", FriendList(user));
        }

        private void PushGroupList(int user)
        {
            foreach (Connection connection in Online(user).ToList())
                connection.Push("update_grouplist", GroupList(user));
        }

        /// <summary>
        /// Tells the user's friends that the user came online (1) or went offline (0).
        /// </summary>
        private void PushStatus(int user, int status)
        {
            foreach (int friend in Friends(user).ToList())
            {
                foreach (Connection connection in Online(friend).ToList())
                    connection.Push("update_friend", user, status);
            }
        }
    }
}
