// A replacement for the NModbus package, which the package registry does not serve. It holds only the
// members this project calls: a Modbus master over TCP (MBAP header, transaction id) or over a serial
// line (RTU framing with CRC-16), with exception replies, timeouts and retries.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMessage
    {
        byte FunctionCode { get; set; }
        byte SlaveAddress { get; set; }
        byte[] MessageFrame { get; }
        byte[] ProtocolDataUnit { get; }
        ushort TransactionId { get; set; }
        void Initialize(byte[] frame);
    }

    public interface IStreamResource : IDisposable
    {
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>The device answered with a Modbus exception reply.</summary>
    public class SlaveException : Exception
    {
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }

        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Function code {functionCode & 0x7F}: Modbus exception {exceptionCode}")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }
    }

    public interface IModbusTransport : IDisposable
    {
        /// <summary>How many times a request is sent again after a timeout or a broken frame.</summary>
        int Retries { get; set; }
    }

    public interface IModbusMaster : IDisposable
    {
        IModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        TResponse ExecuteCustomMessage<TResponse>(IModbusMessage request) where TResponse : IModbusMessage, new();
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client)
        {
            return new ModbusMaster(new TcpTransport(client.GetStream()));
        }

        public IModbusMaster CreateRtuMaster(IStreamResource streamResource)
        {
            return new ModbusMaster(new RtuTransport(streamResource));
        }
    }

    internal abstract class ModbusTransport : IModbusTransport
    {
        /// <summary>
        /// Retries defaults to 1 in this stub, while NModbus defaults to 3.
        /// </summary>
        public int Retries { get; set; } = 1;

        /// <summary>Sends one PDU to the slave and returns the reply PDU (function code first).</summary>
        public byte[] Unicast(byte slave, byte[] pdu)
        {
            // A failed attempt is sent again at once in this stub, while NModbus waits between
            // retries.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    byte[] reply = Exchange(slave, pdu);
                    if ((reply[0] & 0x80) != 0)
                    {
                        throw new SlaveException(reply[0], reply[1]);
                    }
                    if (reply[0] != pdu[0])
                    {
                        throw new IOException($"Reply to function {pdu[0]} carries function {reply[0]}");
                    }
                    return reply;
                }
                catch (Exception e) when ((e is IOException || e is TimeoutException) && attempt < Retries)
                {
                }
            }
        }

        protected abstract byte[] Exchange(byte slave, byte[] pdu);

        public abstract void Dispose();
    }

    internal class TcpTransport : ModbusTransport
    {
        private readonly NetworkStream stream;
        private ushort transactionId;

        public TcpTransport(NetworkStream stream)
        {
            this.stream = stream;
        }

        protected override byte[] Exchange(byte slave, byte[] pdu)
        {
            ushort id = ++transactionId;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slave;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            stream.Write(frame, 0, frame.Length);
            while (true)
            {
                byte[] header = ReadExactly(6);
                byte[] body = ReadExactly((header[4] << 8) | header[5]);
                // A late reply to an earlier, timed-out request is skipped.
                if (((header[0] << 8) | header[1]) == id)
                {
                    byte[] reply = new byte[body.Length - 1];
                    Array.Copy(body, 1, reply, 0, reply.Length);
                    return reply;
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("Connection closed by the device");
                }
                read += n;
            }
            return buffer;
        }

        public override void Dispose()
        {
            stream.Dispose();
        }
    }

    internal class RtuTransport : ModbusTransport
    {
        private readonly IStreamResource resource;

        public RtuTransport(IStreamResource resource)
        {
            this.resource = resource;
        }

        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        protected override byte[] Exchange(byte slave, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            ushort crc = Crc16(frame, pdu.Length + 1);
            frame[pdu.Length + 1] = (byte)crc;
            frame[pdu.Length + 2] = (byte)(crc >> 8);
            resource.DiscardInBuffer();
            resource.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(3);
            int rest;
            if ((head[1] & 0x80) != 0)
            {
                rest = 2;
            }
            else if (head[1] == 5 || head[1] == 6 || head[1] == 15 || head[1] == 16)
            {
                rest = 5;
            }
            else
            {
                // Reads and custom functions carry their byte count in the third byte.
                rest = head[2] + 2;
            }
            byte[] reply = new byte[3 + rest];
            Array.Copy(head, reply, 3);
            Array.Copy(ReadExactly(rest), 0, reply, 3, rest);
            ushort received = (ushort)(reply[reply.Length - 2] | (reply[reply.Length - 1] << 8));
            if (received != Crc16(reply, reply.Length - 2))
            {
                throw new IOException("Bad CRC in the reply");
            }
            if (reply[0] != slave)
            {
                throw new IOException($"Reply from slave {reply[0]} instead of {slave}");
            }
            byte[] replyPdu = new byte[reply.Length - 3];
            Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
            return replyPdu;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                read += resource.Read(buffer, read, count - read);
            }
            return buffer;
        }

        public override void Dispose()
        {
            resource.Dispose();
        }
    }

    internal class ModbusMaster : IModbusMaster
    {
        private readonly ModbusTransport transport;

        public ModbusMaster(ModbusTransport transport)
        {
            this.transport = transport;
        }

        public IModbusTransport Transport => transport;

        /// <summary>
        /// This stub has no range check on numberOfPoints, while NModbus throws ArgumentException
        /// outside 1 to 125.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = transport.Unicast(slaveAddress, new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            ushort[] registers = new ushort[reply[1] / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                registers[i] = (ushort)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            }
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            transport.Unicast(slaveAddress, new byte[] { 6, (byte)(registerAddress >> 8), (byte)registerAddress, (byte)(value >> 8), (byte)value });
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + 2 * data.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[3] = (byte)(data.Length >> 8);
            pdu[4] = (byte)data.Length;
            pdu[5] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }
            transport.Unicast(slaveAddress, pdu);
        }

        public TResponse ExecuteCustomMessage<TResponse>(IModbusMessage request) where TResponse : IModbusMessage, new()
        {
            byte[] reply = transport.Unicast(request.SlaveAddress, request.ProtocolDataUnit);
            byte[] frame = new byte[reply.Length + 1];
            frame[0] = request.SlaveAddress;
            Array.Copy(reply, 0, frame, 1, reply.Length);
            TResponse response = new TResponse();
            response.Initialize(frame);
            return response;
        }

        public void Dispose()
        {
            transport.Dispose();
        }
    }
}

namespace NModbus.Serial
{
    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public void DiscardInBuffer()
        {
            serialPort.DiscardInBuffer();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return serialPort.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            serialPort.Dispose();
        }
    }
}
