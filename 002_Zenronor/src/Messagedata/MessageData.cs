/*
 * Encodes and decodes the tagged binary payloads of chat messages. Writer appends length-prefixed
 * byte arrays, UTF-8 strings and unprefixed 4- and 8-byte integers to a memory stream, and Reader
 * walks the same layout with a moving pointer. Metadata.Parse reads a type tag string and hands
 * the Reader to the matching subclass constructor, which consumes the remaining fields in a fixed
 * order; Parse then keeps the whole input array for re-encoding. Subclasses that override Raw
 * rebuild their bytes with a Writer in the same field order their Reader constructor uses, and
 * DisplayText turns the fields into the shown text.
 */
using System;
using System.Linq;

namespace Zenronor.Messagedata{
    /// <summary>
    /// Builds a message in the layout Reader expects; every Writer starts with an empty string and
    /// then the type tag, so the output opens with four zero bytes followed by the tag's 4-byte
    /// length and its UTF-8 bytes.
    /// </summary>
    public class Writer : IDisposable {

        private static readonly System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
        private readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();

        /// <summary>
        /// Returns a copy of all bytes written so far, so it reflects only the writes made before
        /// it is read.
        /// </summary>
        public byte[] Message => stream.ToArray();

        /// <summary>
        /// The leading empty string encodes as four zero bytes, the same prefix Metadata.Raw puts
        /// before stored input. Example: new Writer("file") writes 00 00 00 00, then the 4-byte
        /// length 4, then the four bytes of "file".
        /// </summary>
        public Writer(string type) {
            WriteString("");
            WriteString(type);
        }

        /// <summary>
        /// The prefix is the 4-byte BitConverter form of the array length, in the machine's byte
        /// order, followed by the bytes themselves; an empty array yields just four zero bytes.
        /// </summary>
        public void Write(byte[] bytes) {
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
        }
        
        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters; for example "é" is stored with length 2.
        /// </summary>
        public void WriteString(string str) {
            Write(utf.GetBytes(str));
        }
        
        /// <summary>
        /// Integers carry no prefix, so the reader must know from the field order that a 4- or
        /// 8-byte value comes next.
        /// </summary>
        public void WriteInt32(int integer) {
            stream.Write(BitConverter.GetBytes(integer), 0, 4);
        }
        
        public void WriteInt64(long integer) {
            stream.Write(BitConverter.GetBytes(integer), 0, 8);
        }
        
        public void Dispose() {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Consumes a byte array front to back; pointer is the offset of the next unread byte and each
    /// call advances it, so calls must follow the order in which the fields were written.
    /// </summary>
    public class Reader {

        private static readonly System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
        
        /// <summary>
        /// The whole input array; Metadata.Parse keeps it as raw, however far the pointer has
        /// moved.
        /// </summary>
        internal readonly byte[] message;
        private int pointer;
        
        public Reader(byte[] Message) {
            message = Message;
        }

        /// <summary>
        /// Reads the 4-byte length at pointer, then that many bytes after it, leaving pointer just
        /// past the data. Example on a little-endian machine: 03 00 00 00 41 42 43 at offset 0
        /// returns 41 42 43 and leaves pointer at 7.
        /// </summary>
        public byte[] Read() {
            var length = BitConverter.ToInt32(message, pointer);
            pointer += 4;
            var result = message.Skip(pointer).Take(length).ToArray();
            pointer += length;
            return result;
        }

        /// <summary>
        /// A zero length prefix decodes to the empty string.
        /// </summary>
        public string ReadString() {
            return utf.GetString(Read());
        }

        public int ReadInt32() {
            // At exactly the end of the message this returns 0 instead of reading, so a trailing
            // int field that was never written, such as a Failure flag, reads as 0.
            if(message.Length == pointer)
                return 0;
            var result = BitConverter.ToInt32(message, pointer);
            pointer += 4;
            return result;
        }
        
        /// <summary>
        /// Unlike ReadInt32 there is no end-of-message check here, so all 8 bytes must be present.
        /// </summary>
        public long ReadInt64() {
            var result = BitConverter.ToInt64(message, pointer);
            pointer += 8;
            return result;
        }
    }

    /// <summary>
    /// Base for all message payloads; a plain instance holds only text in DisplayText.
    /// </summary>
    public class Metadata {

        private static readonly System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
        /// <summary>
        /// Set only by Parse; when present, the base Raw re-emits it instead of DisplayText.
        /// </summary>
        private byte[] raw;

        /// <summary>
        /// The reader's pointer must be at the type tag. The subclass is built first, then the full
        /// input array is stored so types without their own Raw can be re-encoded unchanged.
        /// </summary>
        public static Metadata Parse(Message message, Reader reader) {
            var data = parse(message, reader);
            data.raw = reader.message;
            return data;
        }

        private static Metadata parse(Message message, Reader reader) {
            // The first string is the type tag and each case's constructor reads the rest. "image"
            // and "file" share one layout, but "image" forces SentAsImage to true whatever its
            // flags say; "incoming_call" passes only the sender while "call" passes sender and
            // receiver.
            switch (reader.ReadString()) {
                case "promoted_user":       return new GroupPromotion(reader);
                case "demoted_user":        return new GroupDemotion(reader);
                case "kicked_user":         return new GroupKick(reader);
                case "invited_user":        return new GroupInvitation(reader);
                case "entered_group":       return new GroupJoin(reader);
                case "leave_group":         return new GroupLeave(reader);
                case "image":               return new Messagedata.File(reader) { SentAsImage = true };
                case "file":                return new Messagedata.File(reader);
                case "file_data":           return new EncryptedFile(reader);
                case "image_data":          return new EncryptedImage(reader);
                case "own_file_data":       return new OwnEncryptedFile(reader);
                case "own_image_data":      return new OwnEncryptedImage(reader);
                case "incoming_call":       return new CallInfo(reader, message.Sender);
                case "join_call":           return new CallJoin(reader);
                case "end_call":            return new CallEnd(reader);
                case "call":                return new CallInfo(reader, message.Sender, message.Receiver);
                case "access_request":      return new AccessRequest(reader);
                case "friend_request":      return new FriendRequest(reader);
                case "group_request":       return new GroupRequest(reader);
                case "request_update":      return new RequestUpdate(reader);
                case "friend_invitation":   return new FriendInvitation(reader);
                case "friend_removal":      return new FriendRemoval(reader);
                case "group_delete":        return new GroupDelete(reader);
                // An empty tag marks plain text: the next string is the text itself.
                case "":                    return new Metadata{ DisplayText = reader.ReadString() };
                // An unknown tag stops parsing with an exception, so no object is returned for it.
                default:                    throw new Exception("Invalid message type");
            }
        }

        /// <summary>
        /// Without raw, as for a Metadata made in code, the result is bare UTF-8 text with no
        /// prefix. With raw, four zero bytes, the same encoding as the empty string a Writer writes
        /// first, are placed before the stored input.
        /// </summary>
        internal virtual byte[] Raw() {
            if(raw == null)
                return utf.GetBytes(DisplayText);
            return new byte[4].Concat(raw).ToArray();
        }

        /// <summary>
        /// Defaults to empty text; subclasses that override it compute the text from their fields
        /// on each read.
        /// </summary>
        public virtual string DisplayText { get; set; } = "";
    }

    /// <summary>
    /// Layout after the tag: admin id, admin name, demoted user id, demoted user name, then the
    /// failure flag as an int.
    /// </summary>
    internal class GroupDemotion : Metadata, FailureMarker {
        public readonly int DemotingAdminId;
        public readonly string DemotingAdminName;
        public readonly int DemotedUserId;
        public readonly string DemotedUserName;
        public bool Failure { get; set; }

        /// <summary>
        /// On failure the text is an apology naming only the demoted user.
        /// </summary>
        public override string DisplayText => Failure ?
            "Sorry, I couldn't demote " + DemotedUserName + " in your group." :
            DemotingAdminName + " demoted " + DemotedUserName + ".";

        public GroupDemotion(Reader reader) {
            DemotingAdminId = reader.ReadInt32();
            DemotingAdminName = reader.ReadString();
            DemotedUserId = reader.ReadInt32();
            DemotedUserName = reader.ReadString();
            // Any nonzero value counts as failure; a message that ends just before this field
            // gives false, because ReadInt32 returns 0 at the end.
            Failure = reader.ReadInt32() != 0;
        }

        /// <summary>
        /// Built this way, Failure starts false and can be set afterwards; Raw then writes it as 1
        /// or 0.
        /// </summary>
        public GroupDemotion(int demotingAdminId, string demotingAdminName, int demotedUserId, string demotedUserName) {
            DemotingAdminId = demotingAdminId;
            DemotingAdminName = demotingAdminName;
            DemotedUserId = demotedUserId;
            DemotedUserName = demotedUserName;
        }
        
        internal override byte[] Raw() {
            // Fields go out in the same order the Reader constructor reads them, so the output
            // parses back to the same values.
            var writer = new Writer("demoted_user");
            writer.WriteInt32(DemotingAdminId);
            writer.WriteString(DemotingAdminName);
            writer.WriteInt32(DemotedUserId);
            writer.WriteString(DemotedUserName);
            writer.WriteInt32(Failure ? 1 : 0);
            return writer.Message;
        }
    }

    /// <summary>
    /// Same layout as GroupDemotion, under the "invited_user" tag.
    /// </summary>
    public class GroupInvitation : Metadata, FailureMarker {
        public readonly int InvitingAdminId;
        public readonly string InvitingAdminName;
        public readonly int InvitedUserId;
        public readonly string InvitedUserName;
        public bool Failure { get; set; }
        public override string DisplayText => Failure ?
            "Sorry, I couldn't send an invitation to " + InvitedUserName + " to join your group." :
            InvitingAdminName + " has sent an invitation to " + InvitedUserName + ".";

        public GroupInvitation(Reader reader) {
            InvitingAdminId = reader.ReadInt32();
            InvitingAdminName = reader.ReadString();
            InvitedUserId = reader.ReadInt32();
            InvitedUserName = reader.ReadString();
            Failure = reader.ReadInt32() != 0;
        }

        public GroupInvitation(int invitingAdminId, string invitingAdminName, int invitedUserId, string invitedUserName) {
            InvitingAdminId = invitingAdminId;
            InvitingAdminName = invitingAdminName;
            InvitedUserId = invitedUserId;
            InvitedUserName = invitedUserName;
        }

        internal override byte[] Raw() {
            var writer = new Writer("invited_user");
            writer.WriteInt32(InvitingAdminId);
            writer.WriteString(InvitingAdminName);
            writer.WriteInt32(InvitedUserId);
            writer.WriteString(InvitedUserName);
            writer.WriteInt32(Failure ? 1 : 0);
            return writer.Message;
        }
    }

    /// <summary>
    /// Has only a Reader constructor and no Raw override, so it is re-encoded from the bytes Parse
    /// stored; no failure flag is read.
    /// </summary>
    internal class GroupJoin : Metadata {
        public readonly int InvitingAdminId;
        public readonly string InvitingAdminName;
        public readonly int JoiningUserId;
        public readonly string JoiningUserName;
        public override string DisplayText =>
            JoiningUserName + " joined this group by invitation from " + InvitingAdminName + ".";
        
        public GroupJoin(Reader reader) {
            InvitingAdminId = reader.ReadInt32();
            InvitingAdminName = reader.ReadString();
            JoiningUserId = reader.ReadInt32();
            JoiningUserName = reader.ReadString();
        }
    }

    /// <summary>
    /// Same layout as GroupDemotion, under the "kicked_user" tag.
    /// </summary>
    public class GroupKick : Metadata, FailureMarker {
        public readonly int KickingAdminId;
        public readonly string KickingAdminName;
        public readonly int KickedUserId;
        public readonly string KickedUserName;
        public bool Failure { get; set; }
        public override string DisplayText {
            get {
                // When the admin and the kicked user share an id the event is a self-removal, and
                // the text says the user left even if Failure is set.
                if (KickingAdminId == KickedUserId)
                    return KickedUserName + " has left this group.";
                return Failure ?
                    "Sorry, I couldn't remove " + KickedUserName + " from your group." :
                    KickingAdminName + " removed " + KickedUserName + " from this group.";
            }
        }

        public GroupKick(Reader reader) {
            KickingAdminId = reader.ReadInt32();
            KickingAdminName = reader.ReadString();
            KickedUserId = reader.ReadInt32();
            KickedUserName = reader.ReadString();
            Failure = reader.ReadInt32() != 0;
        }

        public GroupKick(int kickingAdminId, string kickingAdminName, int kickedUserId, string kickedUserName) {
            KickingAdminId = kickingAdminId;
            KickingAdminName = kickingAdminName;
            KickedUserId = kickedUserId;
            KickedUserName = kickedUserName;
        }

        internal override byte[] Raw() {
            var writer = new Writer("kicked_user");
            writer.WriteInt32(KickingAdminId);
            writer.WriteString(KickingAdminName);
            writer.WriteInt32(KickedUserId);
            writer.WriteString(KickedUserName);
            writer.WriteInt32(Failure ? 1 : 0);
            return writer.Message;
        }
    }

    /// <summary>
    /// No failure flag: the layout is just group id and group name.
    /// </summary>
    internal class GroupLeave : Metadata {
        public int GroupId;
        public string GroupName;
        public override string DisplayText => "Ok, I've removed you from the group '" + GroupName + "'!";

        public GroupLeave(Reader reader) {
            GroupId = reader.ReadInt32();
            GroupName = reader.ReadString();
        }
        
        public GroupLeave(int groupId, string groupName) {
            GroupId = groupId;
            GroupName = groupName;
        }

        internal override byte[] Raw() {
            var writer = new Writer("leave_group");
            writer.WriteInt32(GroupId);
            writer.WriteString(GroupName);
            return writer.Message;
        }
    }

    /// <summary>
    /// Same layout as GroupDemotion, under the "promoted_user" tag.
    /// </summary>
    public class GroupPromotion : Metadata, FailureMarker {
        public readonly int PromotingAdminId;
        public readonly string PromotingAdminName;
        public readonly int PromotedUserId;
        public readonly string PromotedUserName;
        public bool Failure { get; set; }

        public override string DisplayText => Failure ?
            "Sorry, I couldn't promote " + PromotedUserName + " to 'Admin' in your group." :
            PromotingAdminName + " promoted " + PromotedUserName + " to admin.";

        public GroupPromotion(Reader reader) {
            PromotingAdminId = reader.ReadInt32();
            PromotingAdminName = reader.ReadString();
            PromotedUserId = reader.ReadInt32();
            PromotedUserName = reader.ReadString();
            Failure = reader.ReadInt32() != 0;
        }

        public GroupPromotion(int promotingAdminId, string promotingAdminName, int promotedUserId, string promotedUserName) {
            PromotingAdminId = promotingAdminId;
            PromotingAdminName = promotingAdminName;
            PromotedUserId = promotedUserId;
            PromotedUserName = promotedUserName;
        }

        internal override byte[] Raw() {
            var writer = new Writer("promoted_user");
            writer.WriteInt32(PromotingAdminId);
            writer.WriteString(PromotingAdminName);
            writer.WriteInt32(PromotedUserId);
            writer.WriteString(PromotedUserName);
            writer.WriteInt32(Failure ? 1 : 0);
            return writer.Message;
        }
    }

    /// <summary>
    /// Carries a file path and, when it can be read, the file's contents, loaded from the local
    /// disk at construction rather than from the message.
    /// </summary>
    public class File : Metadata {
        /// <summary>
        /// Bit 0 of the flags int; other bits are read but ignored.
        /// </summary>
        private const int SENT_AS_IMAGE = 1;

        public readonly string FilePath;
        public byte[] FileData { get; set; } = new byte[0];
        public bool SentAsImage;

        /// <summary>
        /// Layout after the tag: flags int, then the path string.
        /// </summary>
        public File(Reader reader){
            var flags = reader.ReadInt32();
            SentAsImage = (flags & SENT_AS_IMAGE) != 0;
            FilePath = reader.ReadString();
            loadFile();
        }

        public File(string filePath){
            FilePath = filePath;
            loadFile();
        }

        private void loadFile() {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(FilePath);
            // Missing files, files of 5,000,000 bytes or more and read errors all leave FileData
            // as the empty array set at its declaration, as does an empty file, so FileData alone
            // does not tell these cases apart.
            if(fileInfo.Exists && fileInfo.Length < 5_000_000) {
                try {
                    FileData = System.IO.File.ReadAllBytes(FilePath);
                }catch {}
            }
        }
        
        /// <summary>
        /// Always uses the "file" tag, so a File parsed from an "image" tag is written back as
        /// "file" with bit 0 set, which parses to the same SentAsImage value.
        /// </summary>
        internal override byte[] Raw() {
            var writer = new Writer("file");
            writer.WriteInt32(SentAsImage ? SENT_AS_IMAGE : 0);
            writer.WriteString(FilePath);
            return writer.Message;
        }
        
        /// <summary>
        /// Takes the text after whichever separator, '/' or '\', comes last. Example: "a/b\c.txt"
        /// has '/' at 1 and '\' at 3, so the result is Substring(4) = "c.txt"; with no separator,
        /// -1 + 1 gives 0 and the whole string is returned.
        /// </summary>
        public static string GetFilename(string fullPath) =>
            fullPath.Substring(Math.Max(fullPath.LastIndexOf('/'), fullPath.LastIndexOf('\\')) + 1);
    }

    /// <summary>
    /// Shared fields for encrypted file and image payloads; it has no constructor or Raw of its
    /// own, so derived types fill the fields and are re-encoded from the raw bytes Parse stores.
    /// </summary>
    public abstract class EncryptedBinaryContent : Metadata {
        /// <summary>
        /// DownloadProgress starts at -1; -2 and -3 are the other negative sentinels, for an abort
        /// by the sender or by the user.
        /// </summary>
        public const int DOWNLOAD_PROGRESS_DEFAULT = -1;
        public const int DOWNLOAD_PROGRESS_SENDER_ABORT = -2;
        public const int DOWNLOAD_PROGRESS_USER_ABORT = -3;

        public byte[] OneTimeKey;
        public byte[] Nonce;
        public long Length;
        /// <summary>
        /// Filled by derived constructors only when Length is 0, in which case the content is read
        /// from the message itself; otherwise it stays null.
        /// </summary>
        public byte[] Data;

        public bool AutomaticDownload;
        public long DownloadProgress = DOWNLOAD_PROGRESS_DEFAULT;
    }

    /// <summary>
    /// Layout after the tag: referenced message id, then sender id, each read as a 4-byte int.
    /// </summary>
    internal class CallJoin : Metadata, MessageReference, SenderId {
        public long ReferencedMessageId { get; set; }
        public int SenderId { get; set; }
        public CallJoin(Reader reader) {
            ReferencedMessageId = reader.ReadInt32();
            SenderId = reader.ReadInt32();
        }
    }
    
    /// <summary>
    /// Layout after the tag: sender id, nonce, one-time key, 8-byte length, encrypted file name,
    /// then the data block only if the length is 0. Nonce, key and name are length-prefixed byte
    /// arrays.
    /// </summary>
    internal class EncryptedFile : EncryptedFileContent, SenderId {
        public int SenderId { get; set; }
        public EncryptedFile(Reader reader) {
            SenderId = reader.ReadInt32();
            Nonce = reader.Read();
            OneTimeKey = reader.Read();
            Length = reader.ReadInt64();
            EncryptedFileName = reader.Read();
            // A nonzero Length means no data block follows; a zero Length means a length-prefixed
            // data block is next.
            if(Length == 0)
                Data = reader.Read();
        }
    }
    
    /// <summary>
    /// Same layout as EncryptedFile without the file name field.
    /// </summary>
    internal class EncryptedImage : EncryptedBinaryContent, SenderId {
        public int SenderId { get; set; }
        public EncryptedImage(Reader reader) {
            SenderId = reader.ReadInt32();
            Nonce = reader.Read();
            OneTimeKey = reader.Read();
            Length = reader.ReadInt64();
            if(Length == 0)
                Data = reader.Read();
        }
    }

    /// <summary>
    /// Like EncryptedFile, but with a receiver id in place of the sender id and an 8-byte
    /// referenced message id at the very end.
    /// </summary>
    internal class OwnEncryptedFile : EncryptedFileContent, MessageReference, ReceiverId {
        public int ReceiverId { get; set; }
        public long ReferencedMessageId { get; set; }
        public OwnEncryptedFile(Reader reader) {
            ReceiverId = reader.ReadInt32();
            Nonce = reader.Read();
            OneTimeKey = reader.Read();
            Length = reader.ReadInt64();
            EncryptedFileName = reader.Read();
            if(Length == 0)
                Data = reader.Read();
            // This comes after the optional data block, so its offset depends on Length; ReadInt64
            // has no end-of-message fallback.
            ReferencedMessageId = reader.ReadInt64();
        }
    }
    
    /// <summary>
    /// Like EncryptedImage, but with a receiver id in place of the sender id and an 8-byte
    /// referenced message id at the end.
    /// </summary>
    internal class OwnEncryptedImage : EncryptedBinaryContent, MessageReference, ReceiverId {
        public int ReceiverId { get; set; }
        public long ReferencedMessageId { get; set; }
        public OwnEncryptedImage(Reader reader) {
            ReceiverId = reader.ReadInt32();
            Nonce = reader.Read();
            OneTimeKey = reader.Read();
            Length = reader.ReadInt64();
            if(Length == 0)
                Data = reader.Read();
            ReferencedMessageId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Layout after the state int: request id, then the public key as length-prefixed bytes.
    /// </summary>
    public class AccessRequest : Request {
        public byte[] PublicKey { get; set; }
        public int RequestId { get; set; }

        /// <summary>
        /// Any state other than NO_ACTION and ACCEPTED, including values outside the enum, is shown
        /// as rejected.
        /// </summary>
        public override string DisplayText => 
            State == RequestUpdate.State.NO_ACTION ?
            "New access request received: " + RequestId :
            "You " + (State == RequestUpdate.State.ACCEPTED ? "accepted" : "rejected") + " the following access request: " + RequestId;

        /// <summary>
        /// base(reader) runs first and consumes the state int, so the fields read here start right
        /// after it.
        /// </summary>
        public AccessRequest(Reader reader) : base(reader) {
            RequestId = reader.ReadInt32();
            PublicKey = reader.Read();
        }
        
        internal override byte[] Raw() {
            var writer = new Writer("access_request");
            // State is written first to match the order in which the base constructor reads it.
            writer.WriteInt32((int)State);
            writer.WriteInt32(RequestId);
            writer.Write(PublicKey);
            return writer.Message;
        }
    }

    /// <summary>
    /// Layout after the state int: user id, then user name.
    /// </summary>
    public class FriendRequest : Request {
        public int UserId { get; set; }
        public string UserName { get; set; }
        
        public override string DisplayText => 
            State == RequestUpdate.State.NO_ACTION ?
            "New friend request received from " + UserName :
            "You " + (State == RequestUpdate.State.ACCEPTED ? "accepted" : "rejected") + " " + UserName + "s friend request!";

        public FriendRequest(Reader reader) : base(reader) {
            UserId = reader.ReadInt32();
            UserName = reader.ReadString();
        }

        internal override byte[] Raw() {
            var writer = new Writer("friend_request");
            writer.WriteInt32((int)State);
            writer.WriteInt32(UserId);
            writer.WriteString(UserName);
            return writer.Message;
        }
    }
    
    /// <summary>
    /// Layout after the state int: group id, group name, inviting user id, inviting user name.
    /// </summary>
    public class GroupRequest : Request {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public int InvitingUserId { get; set; }
        public string InvitingUserName { get; set; }
        
        public override string DisplayText => 
            State == RequestUpdate.State.NO_ACTION ?
            InvitingUserName + " has invited you to be part of the group '" + GroupName + "'!" :
            "You " + (State == RequestUpdate.State.ACCEPTED ? "accepted" : "rejected") + " " + InvitingUserName + "s invitation to '" + GroupName + "'!";
        
        public GroupRequest(Reader reader) : base(reader) {
            GroupId = reader.ReadInt32();
            GroupName = reader.ReadString();
            InvitingUserId = reader.ReadInt32();
            InvitingUserName = reader.ReadString();
        }

        internal override byte[] Raw() {
            var writer = new Writer("group_request");
            writer.WriteInt32((int)State);
            writer.WriteInt32(GroupId);
            writer.WriteString(GroupName);
            writer.WriteInt32(InvitingUserId);
            writer.WriteString(InvitingUserName);
            return writer.Message;
        }
    }

    /// <summary>
    /// Common base whose constructor reads the state int; a C# enum cast does not check the value,
    /// so any int becomes a State.
    /// </summary>
    public class Request : Metadata {
        public RequestUpdate.State State;
        public Request(Reader reader) {
            State = (RequestUpdate.State)reader.ReadInt32();
        }
    }

    /// <summary>
    /// Refers back to an earlier request message by id and carries its new state. Layout after the
    /// tag: 8-byte message id, then the state int.
    /// </summary>
    public class RequestUpdate : Metadata, MessageReference {
        public long ReferencedMessageId { get; set; }
        public State RequestState;

        public RequestUpdate(Reader reader) {
            ReferencedMessageId = reader.ReadInt64();
            RequestState = (State) reader.ReadInt32();
        }

        /// <summary>
        /// Updates built in code are only ever ACCEPTED or REJECTED; NO_ACTION can arrive only
        /// through parsing.
        /// </summary>
        public RequestUpdate(long requestMessageId, bool accepted) {
            ReferencedMessageId = requestMessageId;
            RequestState = accepted ? State.ACCEPTED : State.REJECTED;
        }

        internal override byte[] Raw() {
            var writer = new Writer("request_update");
            writer.WriteInt64(ReferencedMessageId);
            writer.WriteInt32((int)RequestState);
            return writer.Message;
        }

        /// <summary>
        /// These int values are what is written and read, so changing them changes the meaning of
        /// messages already encoded.
        /// </summary>
        public enum State {
            NO_ACTION = 0,
            ACCEPTED = 1,
            REJECTED = 2
        }
    }

    /// <summary>
    /// Layout after the tag: user id, then user name, with no failure flag.
    /// </summary>
    public class FriendInvitation : Metadata {
        public int UserId { get; set; }
        public string UserName { get; set; }

        public override string DisplayText => "Ok, I've asked " + UserName + " to be your friend!";

        public FriendInvitation(Reader reader) {
            UserId = reader.ReadInt32();
            UserName = reader.ReadString();
        }
        
        public FriendInvitation(int userId, string userName) {
            UserId = userId;
            UserName = userName;
        }
        
        internal override byte[] Raw() {
            var writer = new Writer("friend_invitation");
            writer.WriteInt32(UserId);
            writer.WriteString(UserName);
            return writer.Message;
        }
    }

    /// <summary>
    /// Layout after the tag: friend id, then friend name, with no failure flag.
    /// </summary>
    internal class FriendRemoval : Metadata {
        public int FriendId;
        public string FriendName;

        public override string DisplayText => "Ok, I've told " + FriendName + " that you do not want to be friends anymore!";

        public FriendRemoval(Reader reader) {
            FriendId = reader.ReadInt32();
            FriendName = reader.ReadString();
        }
        
        public FriendRemoval(int friendId, string friendName) {
            FriendId = friendId;
            FriendName = friendName;
        }
        
        internal override byte[] Raw() {
            var writer = new Writer("friend_removal");
            writer.WriteInt32(FriendId);
            writer.WriteString(FriendName);
            return writer.Message;
        }
    }
    
    /// <summary>
    /// Layout after the tag: group id, group name, then the failure flag; a message that ends
    /// before the flag parses as success.
    /// </summary>
    public class GroupDelete : Metadata, FailureMarker {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public bool Failure { get; set; }

        public override string DisplayText =>
            Failure ? "Sorry, I couldn't delete the group '" + GroupName + "'." : "Okay, I've deleted the group '" + GroupName + "'.";
    
        public GroupDelete(Reader reader) {
            GroupId = reader.ReadInt32();
            GroupName = reader.ReadString();
            Failure = reader.ReadInt32() != 0;
        }
    
        public GroupDelete(int groupId, string groupName) {
            GroupId = groupId;
            GroupName = groupName;
        }
    
        internal override byte[] Raw() {
            var writer = new Writer("group_delete");
            writer.WriteInt32(GroupId);
            writer.WriteString(GroupName);
            writer.WriteInt32(Failure ? 1 : 0);
            return writer.Message;
        }
    }
}
