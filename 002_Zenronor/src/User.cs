/*
 * Models chat participants: ChatObject carries the id, the name, the key pair and the
 * read-position counters shared by users and groups. User adds an online status that starts as
 * ONLINE. Group adds an admin flag, lists of members and admins, and stores the private key it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace Zenronor
{
    public class User : ChatObject
    {
        public UserStatus Status { get; set; }
        public User(int id, string name, byte[] pubkey) : base(id, name, pubkey)
        {
            Status = UserStatus.ONLINE;
        }

        public override string ToString()
        {
            return Name;
        }

        public enum UserStatus
        {
            OFFLINE,
            ONLINE
        };

    }

    public class ChatObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public byte[] PublicKey { get; set; }
        public byte[] PrivateKey { get; set; }
        public bool pinned;
        public long maxReadMsgId;
        public long MaxReadMsgId
        {
            get
            {
                return maxReadMsgId;
            }
            set
            {
                // Values above this limit are logged with the caller's stack trace and dropped, so
                // the previous read position stays; setting 300000000, for example, leaves it
                // unchanged.
                if (value > 268435455L)
                {
                    Main.Logger(Main.LogSeverity.WARN, String.Format("Ignoring maxReadMsg update: got maxReadMsgId = {0} for User {1} at:\n{2}", value, Name, Environment.StackTrace));
                    return;
                }
                maxReadMsgId = value;
            }
        }
        public long MaxMsgId;
        public ChatObject(int id, string name, byte[] pubkey)
        {
            Id = id;
            Name = name;
            PublicKey = pubkey;
        }
    };

    public class Group : ChatObject
    {
        public bool Admin { get; set; }
        public List<User> Members = new List<User>();
        public List<User> Admins = new List<User>();
        public Group(int id, string name, byte[] pubkey, byte[] privkey, bool admin) : base(id, name, pubkey)
        {
            Admin = admin;
            PrivateKey = privkey;
        }
    };

}
