/*
 * Frames strings on a pipe stream. Each message is a two-byte big-endian length followed by that
 * many bytes of UTF-16 little-endian text, and both ends must use the same framing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace PipeConnector
{
    public class StreamString {

        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream) {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString() {
            int len = 0;

            // ReadByte returns -1 at end of stream, so a closed pipe gives a negative length (e.g.
            // -257), and allocating the array throws OverflowException.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();

            byte[] inBuffer = new byte[len];
            // A message may arrive in several pieces; a pipe that ends inside it throws EndOfStreamException.
            ioStream.ReadExactly(inBuffer, 0, len);

            return streamEncoding.GetString(inBuffer);
        }

        /// <summary>
        /// Static, so writes from every instance and thread in the process are serialized and
        /// frames never interleave on a stream.
        /// </summary>
        private static Mutex write_mutex = new Mutex();
        public int WriteString(string outString) {

            write_mutex.WaitOne();

            try {
                byte[] outBuffer = streamEncoding.GetBytes(outString);
                int len = outBuffer.Length;
                // Example: "ACK" encodes to 6 bytes and goes out as 0x00, 0x06, then the text;
                // payloads over 65535 bytes are cut to that length so the prefix fits.
                if (len > UInt16.MaxValue) {
                    len = (int)UInt16.MaxValue;
                }
                ioStream.WriteByte((byte)(len / 256));
                ioStream.WriteByte((byte)(len & 255));
                ioStream.Write(outBuffer, 0, len);
                ioStream.Flush();

                return outBuffer.Length + 2;
            } finally {
                write_mutex.ReleaseMutex();
            }
        }
    }
}
