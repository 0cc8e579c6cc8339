/*
 * Queue message that carries a 32-bit number and ASCII text in a fixed 1024-byte layout. Bytes 0-3
 * hold the number in host byte order, and bytes 4-1023 hold the text, truncated to 1020 bytes and
 * zero-padded. The MessageBytes getter and Serialize build that layout; the setter and DeSerialize
 * parse it back.
 */
using System;
using System.Text;
using System.MessagingCE;

namespace MessageQueueCustomMessage
{
    public class CustomMessage : Message
    {
        public UInt32 MessageNumber;
        public string Message;

        public CustomMessage()
        {
            MessageNumber = 0;
            Message = "";
        }

        public override byte[] MessageBytes
        {
            get
            {
                byte[] numBytes = BitConverter.GetBytes(MessageNumber);
                // ASCII encoding turns non-ASCII characters into '?'.
                byte[] msgBytes = UTF8Encoding.ASCII.GetBytes(Message);

                byte[] messageBuffer = new byte[1024];
                Buffer.BlockCopy(numBytes, 0, messageBuffer, 0, 4);
                Buffer.BlockCopy(msgBytes, 0, messageBuffer, 4, Math.Min(msgBytes.Length, 1020));

                return messageBuffer;
            }
            set
            {
                MessageNumber = BitConverter.ToUInt32(value, 0);
                // Needs at least 1024 bytes, otherwise GetString throws; trailing zero padding is
                // trimmed, so text ending in NUL does not survive a round trip.
                Message = UTF8Encoding.ASCII.GetString(value, 4, 1020).TrimEnd('\0');
                base.MessageBytes = value;
            }
        }

        public void DeSerialize()
        {
            MessageNumber = BitConverter.ToUInt32(base.MessageBytes, 0);
            Message = UTF8Encoding.ASCII.GetString(base.MessageBytes, 4, 1020).TrimEnd('\0');
        }

        public void Serialize()
        {
            byte[] numBytes = BitConverter.GetBytes(MessageNumber);
            byte[] msgBytes = UTF8Encoding.ASCII.GetBytes(Message);

            byte[] messageBuffer = new byte[1024];
            Buffer.BlockCopy(numBytes, 0, messageBuffer, 0, 4);
            Buffer.BlockCopy(msgBytes, 0, messageBuffer, 4, Math.Min(msgBytes.Length, 1020));

            base.MessageBytes = messageBuffer;
        }
    }
}
