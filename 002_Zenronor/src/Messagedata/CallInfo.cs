/*
 * Holds a voice call record stored inside a message. Three constructors read different layouts,
 * and Raw writes the layout that the three-argument constructor reads. ActiveUsers counts how many
 * times each user id has joined; AddUser and RemoveUser keep those counts, and Participants and
 * MarkEnded decide from them who is in the call and whether it continues. DisplayText chooses its
 * wording by comparing sender with Target.
 */
using Zenronor.Messagedata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenronor.Messagedata
{
	public class CallInfo : Metadata, SenderId
	{
		User sender;

		public int SenderId { get; set; }

		public enum State {
			ACTIVE,
			JOINED,
			ENDED
		}

		public State state = State.ACTIVE;

		public ChatObject Target { get; set; }

		/// <summary>
		/// A start time of 0 milliseconds marks a call that never began, which DisplayText reports
		/// as declined.
		/// </summary>
		public DateTimeOffset StartTime = DateTimeOffset.FromUnixTimeMilliseconds(0);
		public DateTimeOffset EndTime = DateTimeOffset.FromUnixTimeMilliseconds(0);

		public byte[] Header { get; set; }
		public byte[] OneTimeKey { get; set; }
		public byte[] Nonce { get; set; }

		public Action<User> UserRemover { get; set; }

		/// <summary>
		/// Maps a user id to its join count. An entry exists only while the count is above zero.
		/// </summary>
		internal Dictionary<int, int> ActiveUsers = new Dictionary<int, int>();

		public override string DisplayText {
			get {
				// This compares sender with Target to choose the wording. After the three-argument
				// constructor, sender is never assigned.
				if (sender == Target)
				{
					if(state == State.ENDED)
					{
						if(StartTime.ToUnixTimeMilliseconds() == 0)
							return "You declined the invitation to a voice chat session with " + Target.Name + " at " + Message.GetTimeString(EndTime.LocalDateTime) + "!";
						else
						return ("You talked to " + Target.Name + " in a voice chat session between " + Message.GetTimeString(StartTime.LocalDateTime) + " and " + Message.GetTimeString(EndTime.LocalDateTime) + "!");
					
					}
					return Target.Name + " invites you to a voice chat session!";
				}
				else
				{
					if(state == State.ENDED)
					{
						if(StartTime.ToUnixTimeMilliseconds() == 0)
							return Target.Name + " didn't feel like talking to you and declined your voice chat invitation at " + Message.GetTimeString(EndTime.LocalDateTime) + "!";
						return ("You talked to " + Target.Name + " in a voice chat session between " +
						   Message.GetTimeString(StartTime.LocalDateTime) + " and " + Message.GetTimeString(EndTime.LocalDateTime) + "!");
					}
					
					return "You invited " + Target.Name + " to a voice chat session!";
				}
			}
		}

		public CallInfo(Reader reader, User sender) {
			// This layout orders the fields SenderId, Nonce, OneTimeKey and Header, which is not
			// the order Raw uses.
			SenderId = reader.ReadInt32();
			Nonce = reader.Read();
			OneTimeKey = reader.Read();
			Header = reader.Read();
			this.sender = sender;
		}

		public CallInfo(Reader reader, ChatObject Sender, ChatObject Receiver) {
			// Raw writes 0 here when sender is not Target, and that is read back as ForMe. For
			// groups, Target is always the receiving group.
			bool ForMe = reader.ReadInt32() == 0;
			Header = reader.Read();
			Target = ForMe || Receiver is Group ? Receiver : Sender;
			Nonce = reader.Read();
			OneTimeKey = reader.Read();
			state = (State)reader.ReadInt32();
			StartTime = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
			EndTime = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
			int activeUsersCount = reader.ReadInt32();

			for (; activeUsersCount > 0; activeUsersCount--)
			{
				// In C#, the index expression is evaluated before the value, so each pair is read
				// as a user id first and then its count, matching Raw.
				ActiveUsers[reader.ReadInt32()] = reader.ReadInt32();
			}
		}

		public CallInfo(byte[] Header)
		{
			this.Header = Header;
		}

		public void AddUser(User user)
		{
			if (!ActiveUsers.ContainsKey(user.Id))
			{
				ActiveUsers[user.Id] = 1;
			}
			else
			{
				ActiveUsers[user.Id] += 1;
			}
		}

		public void RemoveUser(User user)
		{
			if (ActiveUsers.ContainsKey(user.Id))
			{
				// A user is removed only when the count returns to 0; removing an unknown user
				// does nothing.
				ActiveUsers[user.Id] -= 1;
				if (ActiveUsers[user.Id] == 0)
				{
					ActiveUsers.Remove(user.Id);
				}
			}
		}

		public IEnumerable<User> Participants()
		{
			List<User> l = new List<User>();
			// For a group, only members with an active entry are listed. In a one-to-one call,
			// Target is listed once if anyone is active.
			if (Target is Group)
			{
				foreach (User user in ((Group)Target).Members)
				{
					if (ActiveUsers.ContainsKey(user.Id))
					{
						l.Add(user);
					}
				}
			}
			else if (ActiveUsers.Count > 0)
			{
				l.Add((User)Target);
			}
			return l;
		}

		internal void MarkEnded()
		{
			// A group call stays ACTIVE while anyone is still counted in it; a one-to-one call
			// always ends.
			state = Target is Group && ActiveUsers.Count > 0 ? State.ACTIVE : State.ENDED;
		}

		internal override byte[] Raw()
		{
			Writer writer = new Writer("call");
			writer.WriteInt32(sender == Target ? sender.Id : 0);
			writer.Write(Header);
			writer.Write(Nonce);
			writer.Write(OneTimeKey);
			writer.WriteInt32((int)state);
			writer.WriteInt64(StartTime.ToUnixTimeMilliseconds());
			writer.WriteInt64(EndTime.ToUnixTimeMilliseconds());
			writer.WriteInt32(ActiveUsers.Count);
			foreach (KeyValuePair<int, int> kv in ActiveUsers)
			{
				writer.WriteInt32(kv.Key);
				writer.WriteInt32(kv.Value);
			}
			return writer.Message;
		}
	}
}
