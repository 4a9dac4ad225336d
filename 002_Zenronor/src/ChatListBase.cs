/*
 * Holds the client's friend and group lists and keeps them in step with count-prefixed records
 * read from server streams. ChatObjects is a registry by id shared by friends, groups and group
 * members. A reread list therefore updates the same User and Group instances that other code
 * already holds, while friends and groups are replaced by fresh dictionaries on each full read.
 * The Update methods read a list and then raise OnUpdate; the Read methods only read. Group reads
 * also load or create each group's key files, and Initialize must run first since it sets the
 * reader, directory, own user and system-message writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sodium;

namespace Zenronor
{
    public class ChatListBase
    {

        public delegate void ChangedChatList(IDictionary<int, User> friends, IDictionary<int, Group> groups);
        public delegate void StatusChange(User user);
        public delegate void ReceivedMessage(Message message);
        public delegate void WriteSystemMessage(Messagedata.Metadata metadata);

        public event ChangedChatList OnUpdate;
        public event StatusChange OnStatusChange;
        public event ReceivedMessage OnNewMessage;

        private WriteSystemMessage writeSystemMessage;

        /// <summary>
        /// All known users and groups by id; nothing here removes entries, so an object kept by a
        /// message or view stays the same instance across list refreshes.
        /// </summary>
        public Dictionary<int, ChatObject> ChatObjects = new Dictionary<int, ChatObject>();
        public Dictionary<int, User> friends = new Dictionary<int, User>();
        public Dictionary<int, Group> groups = new Dictionary<int, Group>();
        private Main.ReaderGetter reader;
        private string groupsDataDir;
        private User ownUser;

        internal void Initialize(Main.ReaderGetter reader, User ownUser, string groupsDataDir, WriteSystemMessage writeSystemMessage)
        {
            this.reader = reader;
            this.groupsDataDir = groupsDataDir;
            this.writeSystemMessage = writeSystemMessage;
            this.ownUser = ownUser;
        }

        /// <summary>
        /// Wire order is friend id, then status as an Int32; an unknown id is ignored and raises no
        /// OnStatusChange.
        /// </summary>
        internal async Task UpdateFriendAsync(IStream stream)
        {
            int updatedFriendId = await stream.ReadInt32();
            // The status is read even for an unknown id, so the stream stays in step.
            var status = (User.UserStatus)(await stream.ReadInt32());
            if (friends.TryGetValue(updatedFriendId, out User friend))
            {
                friend.Status = status;
                OnStatusChange?.Invoke(friend);
            }
        }


        /// <summary>
        /// Reads a count and then, per friend, id, name, public key, highest seen message id and
        /// status, in that order; reading out of order would shift every later field. An id already
        /// in ChatObjects is cast to User without a check.
        /// </summary>
        internal async Task ReadFriendlistAsync(IStream stream)
        {
            var newFriends = new Dictionary<int, User>();
            int NumFriends = await stream.ReadInt32();
            for (int i = 0; i < NumFriends; i++)
            {
                int FriendId = await stream.ReadInt32();
                string FriendName = await stream.ReadString();
                byte[] FriendKey = await stream.Read();
                long maxSeenMsgId = await stream.ReadInt64();

                User f;
                if (ChatObjects.ContainsKey(FriendId))
                {
                    f = (User)ChatObjects[FriendId];
                    f.Name = FriendName;
                    f.PublicKey = FriendKey;
                }
                else
                {
                    // The shared Main.ZenronorUser instance is reused, so identity checks against
                    // it, such as AuthorFromMessage, keep matching.
                    if (FriendId == Main.ZenronorUser.Id)
                    {
                        f = Main.ZenronorUser;
                        f.Name = FriendName;
                        f.PublicKey = FriendKey;
                    }
                    else
                    {
                        f = new User(FriendId, FriendName, FriendKey);
                    }
                    ChatObjects[FriendId] = f;
                }
                f.MaxReadMsgId = maxSeenMsgId;
                f.Status = (User.UserStatus)(await stream.ReadInt32());
                newFriends.Add(FriendId, f);
            }
            // Swapped in whole, so friends missing from the new list drop out of friends but stay
            // in ChatObjects.
            friends = newFriends;
        }


        internal async Task UpdateFriendlistAsync(IStream stream)
        {
            await ReadFriendlistAsync(stream);
            TriggerUpdate();
        }

        /// <summary>
        /// Per group the stream carries id, name, public key, encrypted private key, highest seen
        /// id and an admin flag (1 means admin). Then come a member count and each member's id,
        /// name and admin flag. Each skip path still reads the member records, so the next group
        /// starts at the right place.
        /// </summary>
        internal async Task ReadGrouplistAsync(IStream stream)
        {
            char sep = Path.DirectorySeparatorChar;
            var newGroups = new Dictionary<int, Group>();
            int NumGroups = await stream.ReadInt32();
            for (int i = 0; i < NumGroups; i++)
            {
                int GroupId = await stream.ReadInt32();
                string GroupName = await stream.ReadString();
                byte[] GroupPubkey = await stream.Read();
                byte[] EncryptedGroupPrivkey = await stream.Read();
                long GroupMaxSeenMsgId = await stream.ReadInt64();
                bool GroupAdmin = await stream.ReadInt32() == 1;
                // Name and id are joined without a separator, e.g. name "team" and id 7 give
                // "team7" under groupsDataDir.
                string groupdatadir = groupsDataDir + sep + GroupName + GroupId;
                byte[] GroupPrivkey;

                // A name that resolves outside groupsDataDir, e.g. one holding "..", leaves the
                // group out of groups.
                if (!IsInsideDirectory(groupsDataDir, groupdatadir))
                {
                    int SkippedMembers = await stream.ReadInt32();
                    for (int j = 0; j < SkippedMembers; j++)
                    {
                        await stream.ReadInt32();
                        await stream.ReadString();
                        await stream.ReadInt32();
                    }
                    continue;
                }

                // A stored private key is used ahead of the encrypted one from the server, so
                // decryption runs only while no private.ssl exists for the group.
                if (File.Exists(groupdatadir + sep + "private.ssl")) // load group key if exists
                {
                    GroupPrivkey = File.ReadAllBytes(groupdatadir + sep + "private.ssl");
                }
                else
                {
                    Directory.CreateDirectory(groupdatadir);
                    // decrypt group key with our key
                    try
                    {
                        // Opens the sealed box with the own key pair; if that throws, the group is
                        // left out of this list.
                        GroupPrivkey = SealedPublicKeyBox.Open(EncryptedGroupPrivkey, ownUser.PrivateKey, ownUser.PublicKey);
                    }
                    catch
                    {
                        int Members = await stream.ReadInt32();
                        for (int j = 0; j < Members; j++)
                        {
                            await stream.ReadInt32();
                            await stream.ReadString();
                            await stream.ReadInt32();
                        }
                        continue;
                    }
                    // save group key to file
                    File.WriteAllBytes(groupdatadir + sep + "private.ssl", GroupPrivkey);
                }
                if (!File.Exists(groupdatadir + sep + "public.ssl")) // save group pubkey to file if necessary
                {
                    File.WriteAllBytes(groupdatadir + sep + "public.ssl", GroupPubkey);
                }
                Group group;
                if (ChatObjects.ContainsKey(GroupId))
                {
                    group = (Group)ChatObjects[GroupId];
                    group.Name = GroupName;
                    group.PublicKey = GroupPubkey;
                    group.PrivateKey = GroupPrivkey;
                    group.Admin = GroupAdmin;
                }
                else
                {
                    group = new Group(GroupId, GroupName, GroupPubkey, GroupPrivkey, GroupAdmin);
                    ChatObjects[GroupId] = group;
                }
                group.MaxReadMsgId = GroupMaxSeenMsgId;
                int GroupMembers = await stream.ReadInt32();
                // Members and Admins are rebuilt from scratch, so users gone from the server's
                // list disappear. The own user enters Admins through the group's admin flag rather
                // than through the member records.
                group.Members.Clear();
                group.Admins.Clear();
                if (GroupAdmin)
                {
                    group.Admins.Add(ownUser);
                }
                for (int j = 0; j < GroupMembers; j++)
                {
                    int UserId = await stream.ReadInt32();
                    string UserName = await stream.ReadString();
                    bool isAdmin = await stream.ReadInt32() == 1;

                    User user;
                    if (ChatObjects.ContainsKey(UserId))
                    {
                        user = (User)ChatObjects[UserId];
                        user.Name = UserName;
                    }
                    else
                    {
                        // Members not seen before get a User with no public key.
                        user = new User(UserId, UserName, null);
                        ChatObjects[UserId] = user;
                    }
                    group.Members.Add(user);
                    if (isAdmin)
                    {
                        group.Admins.Add(user);
                    }
                }
                newGroups.Add(GroupId, group);
            }
            groups = newGroups;
        }

        /// <summary>
        /// The separator appended to baseDir stops a sibling such as "groups2" from passing as
        /// inside "groups". GetFullPath resolves "..", so "groups/../x" fails, and the comparison
        /// ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        internal async Task UpdateGrouplistAsync(IStream stream)
        {
            await ReadGrouplistAsync(stream);
            TriggerUpdate();
        }

        internal void TriggerUpdate()
        {
            OnUpdate?.Invoke(friends, groups);
        }

        public class FriendSearchInfo
        {
            public int id;
            public string name;
        }

        /// <summary>
        /// Nothing is sent for someone already in friends; otherwise the request goes out as a
        /// FriendInvitation system message.
        /// </summary>
        public void RequestFriend(FriendSearchInfo info)
        {
            if (friends.ContainsKey(info.id)) return;

            writeSystemMessage(new Messagedata.FriendInvitation(info.id, info.name));
        }

        public void RemoveFriend(User friend)
        {
            writeSystemMessage(new Messagedata.FriendRemoval(friend.Id, friend.Name));
        }

        /// <summary>
        /// Opens a "search" stream, sends the name, and reads a count followed by that many id and
        /// name pairs.
        /// </summary>
        public async Task<IEnumerable<FriendSearchInfo>> Search(string name)
        {
            List<FriendSearchInfo> results = new List<FriendSearchInfo>();
            IStream stream = reader().StreamString("search");
            await stream.WriteString(name);
            int NumResults = await stream.ReadInt32();
            for (int i = 0; i < NumResults; i++)
            {
                int ResultId = await stream.ReadInt32();
                string ResultName = await stream.ReadString();

                results.Add(new FriendSearchInfo { id = ResultId, name = ResultName });
            }
            return results;
        }

        internal void NotifyNewMessage(Message message)
        {
            OnNewMessage?.Invoke(message);
        }
    }
}
