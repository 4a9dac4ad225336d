/*
 * Parses a call-end record: the referenced message id and the sender id, where a negative sender
 * id means an admin id follows.
 */
using System;
using System.Security.Cryptography;
using Sodium;

namespace Zenronor.Messagedata
{
    class CallEnd : Metadata, MessageReference, SenderId
    {
        public long ReferencedMessageId { get; set; }

        public int SenderId { get; set; }

        public Int32? KickingAdminId;

        public CallEnd(Reader reader)
        {
            ReferencedMessageId = reader.ReadInt32();
            SenderId = reader.ReadInt32();

            // For example, -7 gives SenderId 7, and the next Int32 is read as KickingAdminId.
            if (SenderId < 0)
            {
                SenderId = -SenderId;
                KickingAdminId = reader.ReadInt32();
            }
        }
    }
}
