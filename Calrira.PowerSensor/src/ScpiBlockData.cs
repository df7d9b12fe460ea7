using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calrira.PowerSensor
{
    /// <summary>
    /// Definite-length block: '#', one digit N, N ASCII digits giving the payload length, the
    /// payload, then a newline. For #15hello\n, N is 1, the length is 5, the payload is hello and
    /// the tail is the newline.
    /// </summary>
    public class ScpiBlockData
    {
        public class InvalidFormatException : Exception
        {
            public InvalidFormatException(string message) : base(message) { }

            public InvalidFormatException(string message, Exception innerException) : base(message, innerException) { }
        }

        public const byte BLOCK_DATA_START_FLAG = 0x23;
        public const byte BLOCK_DATA_TERMINATOR = 0x0A;
        public static readonly byte[] ExpectedTail = new byte[] { BLOCK_DATA_TERMINATOR };

        public int BytesToRead;
        public byte[] Payload;
        public byte[] Tail;

        // takes a byte array with header at the beginning and returns a block data object
        public static ScpiBlockData FromBuffer(byte[] buffer)
        {
            try
            {
                // create the block data object
                var data = new ScpiBlockData();

                // Expect the start flag
                if (buffer[0] != BLOCK_DATA_START_FLAG)
                {
                    throw new InvalidFormatException($"Expected start flag but encountered {buffer[0]}");
                }

                // Get the number of digits in the byte count
                if (!int.TryParse(((char)buffer[1]).ToString(), out int numberOfDigits))
                {
                    throw new InvalidFormatException($"Expected number of digits but encountered {buffer[1]}");
                }

                // Expect a numerical string of the expected byte count
                byte[] byteCountString = buffer.Skip(2).Take(numberOfDigits).ToArray();

                // Parse the expected byte count
                if (!int.TryParse(Encoding.ASCII.GetString(byteCountString), out int expectedByteCount))
                {
                    // An N of 0 gives an empty length string here, which fails to parse.
                    throw new InvalidFormatException($"Expected payload length but encountered {Encoding.ASCII.GetString(byteCountString)}");
                }

                // Allots payload array based on expected byte count
                data.Payload = new byte[expectedByteCount];

                // Get everything in the buffer after the byte length bytes
                int offset = 2 + numberOfDigits;
                // Payload bytes present in this first read, possibly followed by the terminator.
                int actualPayloadLength = buffer.Length - offset;


                // copy the payload from the buffer
                // must make sure there aren't more bytes in the buffer than there needs to be
                // because it may be data from the next block
                // ie. too much data sent in block data indicates a bug in SCPI code or instrument firmware
                int bytesToCopy;
                // Copy at most the declared length; anything beyond it belongs to the tail.
                if (expectedByteCount <= actualPayloadLength)
                {
                    bytesToCopy = expectedByteCount;
                }
                else
                {
                    bytesToCopy = actualPayloadLength;
                }
                Array.Copy(buffer.Skip(offset).ToArray(), data.Payload, bytesToCopy);

                // Bytes still owed by later reads; AppendPayload fills them.
                data.BytesToRead = data.Payload.Length - bytesToCopy;

                // Tail is built only once the payload is complete and stays null until then. With
                // #15hello\n, tailStart is 8 and the tail is the single newline.
                if (data.BytesToRead <= 0)
                {
                    int tailLength = actualPayloadLength - bytesToCopy;
                    int tailStart = offset + bytesToCopy;
                    data.Tail = new byte[tailLength];
                    Array.Copy(buffer, tailStart, data.Tail, 0, tailLength); //starting at end of the payload, copy the rest to the tail buffer
                }

                return data;
            }
            catch (Exception exception)
            {
                // Any failure, including index errors on a short buffer, surfaces as
                // InvalidFormatException, which ReadBlock handles by resynchronizing.
                throw new InvalidFormatException("Invalid block data format.", exception);
            }
        }

        public void AppendPayload(byte[] buffer)
        {
            // Bytes already filled. With a payload of 10 and 4 owed, writes start at 6; a 5-byte
            // buffer fills 4 and leaves a 1-byte tail.
            int offset = Payload.Length - BytesToRead;

            int bytesToCopy = buffer.Length;

            if (bytesToCopy >= BytesToRead)
            {
                bytesToCopy = BytesToRead;
                // Copy the tail from the buffer
                int tailLength = buffer.Length - bytesToCopy;
                Tail = new byte[tailLength];
                // Uses BytesToRead before the decrement below as the split point between payload
                // and tail.
                Array.Copy(buffer, BytesToRead, Tail, 0, tailLength);
            }

            Array.Copy(buffer, 0, Payload, offset, bytesToCopy);
            BytesToRead -= bytesToCopy;
        }

        public List<string> CheckForErrors()
        {
            var errors = new List<string>();

            // Check for all data has been received
            if (BytesToRead > 0)
            {
                errors.Add($"Expected to receive {BytesToRead} more bytes.");
            }

            // check for error in block data terminator
            // ensures Tail is at least 1 byte long
            if (Tail == null || Tail.Length == 0)
            {
                errors.Add($"Block data terminator not received.");
                // Return early so Tail[0] is never read when there is no tail.
                return errors;
            }

            if (Tail[0] != BLOCK_DATA_TERMINATOR)
            {
                errors.Add($"Expected block data terminator but encountered {Tail[0]}.");
            }
            if (Tail.Length > 1)
            {
                errors.Add($"Received {Tail.Length - 1} extra bytes.");
            }

            return errors;
        }
    }
}
