/*
 * Holds one chat message: its ids, sender, receiver, two timestamps and its parsed Metadata. The
 * byte-array constructor reads the raw payload. A payload that starts with four zero bytes is
 * parsed as structured metadata, and anything else becomes plain UTF-8 display text.
 * SanitizeContent keeps outgoing text from being mistaken for that structured form. A shared
 * static flag picks the clock format used for every message.
 */
using static Zenronor.Messagedata.EncryptedBinaryContent;
using Zenronor.Messagedata;
using System;
using System.Linq;
using System.Text;

namespace Zenronor
{
    public class Message
    {
        public long MessageId { get; set; }
        public User Sender { get; set; }
        public ChatObject Receiver { get; set; }
        public DateTimeOffset AuthoringTimestamp { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// Calls Metadata.Raw() on every read, so later changes to Metadata show up here.
        /// </summary>
        public byte[] MessageContent { get { return Metadata.Raw(); } }

        public Metadata Metadata { get; set; }

        public Message(long id, User sender, ChatObject receiver, DateTimeOffset time, Metadata metadata) :
            this(id, sender, receiver, time, time, metadata) { }

        /// <summary>
        /// The long values are Unix times in milliseconds.
        /// </summary>
        public Message(long id, User sender, ChatObject receiver, long authoring_time, long time, Metadata metadata) :
            this(id, sender, receiver, DateTimeOffset.FromUnixTimeMilliseconds(authoring_time), DateTimeOffset.FromUnixTimeMilliseconds(time), metadata) { }

        public Message(long id, User sender, ChatObject receiver, DateTimeOffset time, byte[] message) :
            this(id, sender, receiver, time, time, message) { }

        public Message(long id, User sender, ChatObject receiver, long authoring_time, long time, byte[] message) :
            this(id, sender, receiver, DateTimeOffset.FromUnixTimeMilliseconds(authoring_time), DateTimeOffset.FromUnixTimeMilliseconds(time), message) { }

        public Message(long id, User sender, ChatObject receiver, DateTimeOffset authoringTime, DateTimeOffset time, Metadata metadata)
        {
            MessageId = id;
            Sender = sender;
            Receiver = receiver;
            AuthoringTimestamp = authoringTime;
            Timestamp = time;
            Metadata = metadata;
        }

        public Message(long id, User sender, ChatObject receiver, DateTimeOffset authoringTime, DateTimeOffset time, byte[] message)
        {
            MessageId = id;
            Sender = sender;
            Receiver = receiver;
            AuthoringTimestamp = authoringTime;
            Timestamp = time;

            // An empty payload skips both branches and ends with an empty Metadata from the check
            // below.
            if (message.Length > 0)
            {
                // Fewer than four bytes, or any nonzero byte among the first four, means plain
                // text; for example, the two bytes of "hi" become DisplayText "hi".
                if (message.Length < 4 || message.Take(4).Any(b => b != 0))
                {
                    Metadata = new Metadata() { DisplayText = utf.GetString(message) };
                }
                else
                {
                    // The four zero bytes are only a marker and are dropped before parsing.
                    Messagedata.Reader reader = new Messagedata.Reader(message.Skip(4).ToArray());
                    try
                    {
                        // A parser exception leaves Metadata null, and the check below then turns
                        // it into an empty Metadata.
                        Metadata = Metadata.Parse(this, reader);
                    }
                    catch { /* Ignore faulty parsers */ }
                }
            }
            if (Metadata == null)
            {
                Metadata = new Metadata();
            }
        }

        static readonly UTF8Encoding utf = new UTF8Encoding();

        public static byte[] SanitizeContent(byte[] content)
        {
            // Only payloads that would pass the constructor's four-zero-byte test are rewritten;
            // for example, an empty or three-byte array comes back unchanged.
            if (content.Length < 4 || content.Take(4).Any(b => b != 0))
            {
                return content;
            }

            Messagedata.Writer writer = new Messagedata.Writer("");
            writer.Write(content);
            return writer.Message;
        }

        /// <summary>
        /// Being static, one setting applies to every message; OverviewBase sets it from
        /// ShowSecondsInTimestamp.
        /// </summary>
        public static bool UseLongTimeFormat = true;

        public static string GetTimeString(DateTime time)
        {
            if(UseLongTimeFormat)
            {
                return time.ToString("HH:mm:ss");
            }
            return time.ToString("HH:mm");
        }
    }
}
