using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using AutoMapper;

namespace WELRAREX.Models
{
    public class StreamString 
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// The prefix is the byte count of UTF-16 little-endian text, high byte first. For example,
        /// 1 then 44 means 300 bytes.
        /// </summary>
        public string ReadString()
        {
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            if (len < 0)
            {
                throw new EndOfStreamException();
            }
            var inBuffer = new byte[len];
            // A pipe or socket may hand the payload over in several parts.
            int read = 0;
            while (read < len)
            {
                int n = ioStream.Read(inBuffer, read, len - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            var outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // The two-byte prefix caps a payload at 65535 bytes, so longer text is cut to the
            // 65534 bytes of whole UTF-16 units that fit.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue - 1;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 2;
        }
    }
}
