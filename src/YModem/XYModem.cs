/*
 * Sends one file over a serial port with XModem or YModem framing, using 1024-byte STX blocks and
 * a 16-bit CRC. XYModemSend drives the transfer: it may first wait for the receiver's 'C', sends a
 * YModem header block 0 with name and size, then the data blocks, then EOF. For YModem it follows
 * with a second EOF and a null block. XModemChunk holds the single block being built, and
 * XModemCrc computes its checksum. The read helpers share the port's ReadTimeout, setting a
 * per-call value and then resetting it to two seconds, and every helper opens the port on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace JALREREN.Electron.Wrapper.YModem
{
    /// <summary>
    /// An implementation of the yModem protocol
    /// </summary>
    public class XYModem
    {
        public XYModem(SerialPort sp)
        {
            _serialPort = sp;
        }

        /// <summary>
        /// The helpers below open the port when first needed; this class does not close it.
        /// </summary>
        private SerialPort _serialPort { get; set; }

        private void OpenPortIfNeeded()
        {
            if (!_serialPort.IsOpen)
            {
                _serialPort.Open();
            }
        }

        private bool WriteBytes(byte[] bytes)
        {
            OpenPortIfNeeded();

            _serialPort.Write(bytes, 0, bytes.Count());

            return true;
        }

        /// <summary>
        /// Reads until expectedReply arrives, or returns the first byte when none is given; a
        /// timeout returns 0, which matches none of the control signals. The timeout bounds each
        /// single read, so a steady flow of other bytes keeps the loop going.
        /// </summary>
        private byte ReadByte(byte? expectedReply = null, int readTimeout = -1)
        {
            OpenPortIfNeeded();

            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = readTimeout;
            }

            byte readByte;
            try
            {
                do
                {
                    readByte = (byte)_serialPort.ReadByte();
                    Console.WriteLine("[Read] GOT: {0:X2}\n", readByte);
                } while (expectedReply.HasValue && readByte != expectedReply.Value);
            }
            catch (TimeoutException)
            {
                readByte = 0;
            }

            // The earlier timeout is not restored: after a custom timeout the port is left at two
            // seconds.
            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = ReadTimeouts.OneSecond * 2;
            }

            return readByte;
        }

        /// <summary>
        /// Returns the first byte not equal to skipReply, so repeated 'C' requests from the
        /// receiver are passed over; a timeout yields 0.
        /// </summary>
        private byte ReadByteExcluding(byte? skipReply = null, int readTimeout = -1)
        {
            OpenPortIfNeeded();

            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = readTimeout;
            }

            byte readByte;
            try
            {
                do
                {
                    readByte = (byte)_serialPort.ReadByte();
                    Console.WriteLine("[Exclude] GOT: {0:X2}\n", readByte);
                } while (skipReply.HasValue && readByte == skipReply.Value);
            }
            catch (TimeoutException)
            {
                readByte = 0;
            }

            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = ReadTimeouts.OneSecond * 2;
            }

            return readByte;
        }

        private byte ReadSequenceOfC(int readTimeout = -1)
        {
            OpenPortIfNeeded();

            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = readTimeout;
            }

            byte readByte;

            // Only the last three characters received are kept. A lone 'C' as the very first byte
            // already passes, since All over one character is true; after any other byte, three
            // 'C' in a row are needed, so "X","C","C","C" succeeds on the fourth read.
            string str = string.Empty;
            int bufferLen = 3;
            bool gotResponse = false;
            // Other bytes do not hold the wait beyond readTimeout.
            System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                do
                {
                    str += (char)_serialPort.ReadByte();
                    string oldStr = str;
                    if (str.Length > bufferLen)
                    {
                        str = str.Substring(str.Length - bufferLen);
                    }
                    gotResponse = str.All(c => c == 'C');
                    if (gotResponse)
                    {
                        Console.WriteLine("[Sequence] GOT: {0}\n", oldStr);
                    }
                } while (!gotResponse && (readTimeout == -1 || waited.ElapsedMilliseconds < readTimeout));
                // Leaving the loop because the time ran out without the pattern also gives 0.
                readByte = gotResponse ? (byte)'C' : (byte)0;
            }
            catch (TimeoutException)
            {
                readByte = 0;
            }

            if (readTimeout != -1)
            {
                _serialPort.ReadTimeout = ReadTimeouts.OneSecond * 2;
            }

            return readByte;
        }


        public Result XYModemSend(string filename, Protocol protocol = Protocol.YModem, bool wait = true)
        {            
            XModemChunk transferChunk = new XModemChunk();
            bool first = false;

            // The whole file is read into memory, and sentBytes is the offset in fileData of the
            // next block.
            byte[] fileData = File.ReadAllBytes(filename);
            int remainingBytes = fileData.Count();

            int sentBytes = 0;
            int totalBytes = fileData.Count();
            // Blocks refused or unanswered in a row; the tenth ends the transfer.
            int failedTries = 0;

            OpenPortIfNeeded();

            byte reply = 0;
            if (wait)
            {
                Console.WriteLine("Waiting for receiver ping ...");
                // With wait set, the receiver must send its 'C' request within ten seconds, or the
                // transfer ends with WaitError before anything is written.
                reply = ReadSequenceOfC(ReadTimeouts.TenSeconds);
                if (reply != ControlSignals.Letter_C)
                {
                    return Result.WaitError;
                }
                Console.WriteLine("done.\n");
            }

            transferChunk.Start = ControlSignals.STX;           

            if (protocol == Protocol.YModem)
            {
                // Prepare Block 0 chunk
                transferChunk.PayloadFromFilename(filename, fileData.Count());
                // Block 0 carries the name and size. Setting first marks the block as already
                // loaded, so payloadLen stays 0 and its acceptance does not move the file offset.
                transferChunk.Block = 0; // first block!
                first = true;
            }
            else
            {
                transferChunk.Block = 1; // set first block to 1
            }
            

            // For example, a 2500-byte file goes out as blocks of 1024, 1024 and 452 bytes, the
            // last padded with 572 bytes of 0xFF; with YModem these are numbered 1 to 3 after
            // header block 0.
            while (remainingBytes > 0)
            {
                Console.WriteLine("Sending DATA {0}", "Sending firmware: " + sentBytes + " / " + totalBytes);
                int payloadLen = 0;
                if (!first)
                {
                    // Load the next chunk                    
                    payloadLen = transferChunk.PayloadFromBytes(fileData, sentBytes);
                }

                // UpdateCrc also derives BlockNeg, so it must run after any change to Block or
                // Payload and before the chunk is serialized.
                transferChunk.UpdateCrc();

                transferChunk.PrintChunk();

                if (!WriteBytes(transferChunk.ToByteArray()))
                {
                    return Result.SendError;
                }

                // Waits up to a minute per read for a reply other than 'C'; a timeout gives 0,
                // which falls to the default case and counts as a failure.
                reply = ReadByteExcluding(ControlSignals.Letter_C, ReadTimeouts.OneMinute);

                char readableReply;
                bool chunkAccepted = false;
                switch (reply)
                {
                    case ControlSignals.NAK: readableReply = 'N'; break;
                    case ControlSignals.ACK: readableReply = '.'; chunkAccepted = true; break;
                    case ControlSignals.Letter_C: readableReply = 'C'; chunkAccepted = true; break;
                    default: readableReply = '?'; break;
                }

                Console.WriteLine("Got status: {0} from answer 0x{1:X2}", readableReply, reply);

                // Block and sentBytes advance only here, so a refused block is rebuilt from the
                // same offset and resent on the next pass. Block is a byte, so it wraps from 255
                // to 0 on long files.
                if (chunkAccepted)
                {
                    transferChunk.Block++;
                    remainingBytes -= payloadLen;
                    sentBytes += payloadLen;
                    first = false;
                    failedTries = 0;
                }
                else if (++failedTries >= 10)
                {
                    return Result.AckError;
                }
            }


            Console.WriteLine("Sending EOF");
            // A single EOF byte ends the data; for XModem the method reports Ok without reading
            // any reply to it.
            var eof = new byte[] { ControlSignals.EOF };
            if (!WriteBytes(eof))
            {
                return Result.SendError;
            }

            if (protocol == Protocol.YModem)
            {
                for(var i = 0; i < 10; i++)
                {
                    Console.WriteLine("Sending second EOF [{0}]", i);
                    if (!WriteBytes(eof))
                    {
                        return Result.SendError;
                    }

                    // ReadByte discards non-ACK bytes, such as a NAK for the first EOF. Each
                    // attempt waits up to a second per read before EOF is sent again.
                    reply = ReadByte(ControlSignals.ACK, ReadTimeouts.OneSecond); // Read single ACK

                    if (reply == ControlSignals.ACK)
                    {
                        Console.WriteLine("Got ACK for second EOF");
                        break;
                    }
                }

                if (reply != ControlSignals.ACK)
                {
                    return Result.AckError;
                }


                // The receiver asks for the next file header with 'C' before it takes the null block.
                ReadByte(ControlSignals.Letter_C, ReadTimeouts.TenSeconds);
                Console.WriteLine("Sending Null Block Payload");
                // The null block is block 0 with an all-zero payload, which tells a YModem
                // receiver that no more files follow.
                transferChunk.PayloadFromNullBlock();
                transferChunk.PrintChunk();

                if (!WriteBytes(transferChunk.ToByteArray()))
                {
                    return Result.SendError;
                }

                reply = ReadByte(ControlSignals.ACK, ReadTimeouts.OneSecond); // Read single ACK

                if (reply != ControlSignals.ACK)
                {
                    return Result.AckError;
                }
            }
            

            Console.WriteLine("done.\n");          

            return Result.Ok;
        }

        /// <summary>
        /// One 1029-byte frame: STX, the block number, its complement, 1024 payload bytes, then the
        /// CRC high byte and low byte. A single instance is reused for every block of a transfer.
        /// </summary>
        private class XModemChunk
        {
            public const int ChunkSize = 1024;

            public XModemChunk()
            { }

            public byte Start { get; set; }
            public byte Block { get; set; }
            public byte BlockNeg { get; private set; }
            public byte[] Payload { get; private set; } = new byte[ChunkSize];
            public ushort Crc { get; private set; }
            private byte CrcHigh
            {
                get { return (byte)(this.Crc >> 8); }
            }
            private byte CrcLow
            {
                get { return (byte)(this.Crc & 0xFF); }
            }

            /// <summary>
            /// The payload is the file name's characters cut to one byte each, then a zero byte
            /// left by the first call's fill, then the size as decimal digits, with zeros after.
            /// For example, "fw.bin" of 2500 bytes gives
            /// 'f','w','.','b','i','n',0,'2','5','0','0',0 and so on.
            /// </summary>
            public int PayloadFromFilename(string fileNameWithPath, int fileSize = -1)
            {
                string filename = Path.GetFileName(fileNameWithPath);
                byte[] filebytes = filename.ToCharArray().Select(x => (byte)x).ToArray();

                UpdatePayloadFrom(filebytes);

                if (fileSize != -1)
                {
                    byte[] size = fileSize.ToString().ToCharArray().Select(x => (byte)x).ToArray();
                    UpdatePayloadFrom(size, filebytes.Count() + 1);
                }

                return filename.Length;
            }

            /// <summary>
            /// Copies up to 1024 bytes from startFrom and pads the rest with 0xFF; it returns the
            /// count of real file bytes, which the caller uses to advance the offset.
            /// </summary>
            public int PayloadFromBytes(byte[] bytes, int startFrom)
            {
                int copyLength = Math.Min(bytes.Count() - startFrom, XModemChunk.ChunkSize);

                UpdatePayloadFrom(bytes, 0, startFrom, copyLength, 0xFF);

                return copyLength;
            }

            public int PayloadFromNullBlock()
            {
                Start = ControlSignals.STX;
                Block = 0;               
                // A copy length of 0 copies nothing from the null array and fills the whole
                // payload with zeros.
                UpdatePayloadFrom(null, 0, 0, 0);
                UpdateCrc();

                return XModemChunk.ChunkSize;
            }

            /// <summary>
            /// A bytesCopyLen of -1 copies all of bytes, and the copy must fit within the 1024-byte
            /// payload or indexing throws. Filling starts right after the copied bytes and runs to
            /// the end of the payload.
            /// </summary>
            private void UpdatePayloadFrom(byte[] bytes, int payloadOffset = 0, int bytesStartFrom = 0, int bytesCopyLen = -1, byte fillChar = 0x00)
            {
                if (bytesCopyLen == -1)
                {
                    bytesCopyLen = bytes.Count();
                }

                int i = 0;
                for (; i < bytesCopyLen; i++)
                {
                    Payload[payloadOffset + i] = bytes[bytesStartFrom + i];
                }

                if (bytesCopyLen < XModemChunk.ChunkSize)
                {
                    for (; (payloadOffset + i) < XModemChunk.ChunkSize; i++)
                    {
                        Payload[payloadOffset + i] = fillChar;
                    }
                }
            }

            public void UpdateCrc()
            {
                Crc = XModemCrc.Crc16(Payload, XModemChunk.ChunkSize);
                // For example, block 3 gives BlockNeg 0xFC and block 0 gives 0xFF; the two values
                // always add to 0xFF.
                BlockNeg = (byte)(0xFF - Block);
            }

            public byte[] ToByteArray()
            {
                List<byte> chunkBytes = new List<byte>
                {
                    Start,
                    Block,
                    BlockNeg
                };

                chunkBytes.AddRange(Payload);
                chunkBytes.Add(CrcHigh);
                chunkBytes.Add(CrcLow);

                return chunkBytes.ToArray();
            }

            public void PrintChunk()
            {
                Console.WriteLine("----------------------------------------------------------");
                Console.WriteLine("chunk.start: {0:X2}", Start);
                Console.WriteLine("chunk.block: {0:X2}", Block);
                Console.WriteLine("chunk.blneg: {0:X2}", BlockNeg);
                Console.WriteLine("chunk.crc1:  {0:X2}", CrcHigh);
                Console.WriteLine("chunk.crc2:  {0:X2}", CrcLow);
                Console.WriteLine("chunk.crc:   {0:X4}", Crc);

                Console.WriteLine("chunk.payload:");
                Console.WriteLine(String.Join(", ", this.Payload.Select(b => b.ToString("X2")) ));
            }
        }

        private class XModemCrc
        {
            private const int CRC_POLY = 0x1021;

            /// <summary>
            /// Shifts crc left, moves a set input bit into bit 0, and XORs the polynomial when the
            /// bit shifted out was 1.
            /// </summary>
            private static ushort CrcUpdate(ushort crc_in, int incr)
            {
                ushort Xor = (ushort)(crc_in >> 15);
                ushort Out = (ushort)(crc_in << 1);

                if (incr != 0)
                {
                    Out++;
                }
                if (Xor != 0)
                {
                    Out ^= CRC_POLY;
                }

                return Out;
            }

            /// <summary>
            /// Shifts in each data bit, most significant first, then feeds 16 zero bits to flush
            /// the remainder out. The result is the CRC-16 with polynomial 0x1021 and start value 0
            /// over the first size bytes.
            /// </summary>
            public static ushort Crc16(byte[] data, ushort size)
            {
                ushort crc, i;
                Int32 data_index = 0;

                crc = 0;
                while (size > 0)
                {
                    i = 0x80;
                    while (i > 0)
                    {
                        crc = CrcUpdate(crc, data[data_index] & i);
                        i >>= 1;
                    }
                    size--;
                    data_index++;
                }

                for (i = 0; i < 16; i++)
                {
                    crc = CrcUpdate(crc, 0);
                }

                return crc;
            }

            private static ushort Swap16(ushort _in)
            {
                ushort Out, Out1, Out2;

                Out1 = (ushort)(_in >> 8);
                Out2 = (ushort)((_in & 0xFF) << 8);
                Out = (ushort)(Out1 | Out2);
                return Out;
            }

            /// <summary>
            /// Gives the same CRC with its two bytes exchanged, so 0x1234 becomes 0x3412.
            /// </summary>
            public static ushort SwappedCrc16(byte[] data, ushort size)
            {
                ushort crc;

                crc = Crc16(data, size);
                return Swap16(crc);
            }
        }

        private static class ControlSignals
        {
            public const byte STX = 0x02; // 2
            public const byte ACK = 0x06; // 6
            public const byte NAK = 0x15; // 21
            public const byte EOF = 0x04; // 4
            public const byte Letter_C = 0x43; // 'C'
        }


        /// <summary>
        /// Values are milliseconds for SerialPort.ReadTimeout; the read helpers reset the port to
        /// two OneSecond values.
        /// </summary>
        private static class ReadTimeouts
        {
            public const int OneSecond = 1000;
            public const int TenSeconds = 10000;
            public const int OneMinute = 60000;
        }
    }
}
