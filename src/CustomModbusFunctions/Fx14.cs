using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Modbus = global::NModbus;

namespace JALREREN.Electron.Wrapper.CustomModbusFunctions
{
    /// <summary>
    /// The PDU is taken as is from Initialize. FunctionCode and SlaveAddress are never read from
    /// the frame and have to be set separately.
    /// </summary>
    public class Fx14Request : Modbus.IModbusMessage
    {
        private byte _functionCode;
        private byte _slaveAddress;
        private byte[] _protocolDataUnit;
        private ushort _transactionId;

        /// <summary>
        /// Gets or sets the function code.
        /// </summary>
        /// <value>The function code.</value>
        public byte FunctionCode
        {
            get { return _functionCode; }
            set { _functionCode = value; }
        }

        /// <summary>
        /// Gets or sets the slave address.
        /// </summary>
        /// <value>The slave address.</value>
        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            set { _slaveAddress = value; }
        }

        /// <summary>
        /// Gets the modbus message data as a collection of bytes that are framed depending on the underlying transport used.
        /// </summary>
        /// <value>The message frame.</value>
        public byte[] MessageFrame
        {
            get
            {
                byte[] pdu = ProtocolDataUnit;
                // The slave address goes first, then the PDU unchanged. For example, a 5-byte PDU
                // gives a 6-byte frame.
                MemoryStream ms = new MemoryStream(1 + pdu.Length);
                ms.WriteByte(SlaveAddress);
                ms.Write(pdu, 0, pdu.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Gets information about the request/response packet, independent of the underlying transport.
        /// </summary>
        /// <value>The protocol data unit.</value>
        public byte[] ProtocolDataUnit
        {
            get { return _protocolDataUnit; }
        }

        /// <summary>
        /// The modbus transport will be responsible for maintaining unique message ids across requests if the underlying
        /// transport requires it. This will probably only be useful for master implementations.  The transport will not
        /// try to interperett the messages, so any response you get from a request will have the same ID.
        /// </summary>
        /// <value>The transaction id.</value>
        public ushort TransactionId
        {
            get { return _transactionId; }
            set { _transactionId = value; }
        }

        /// <summary>
        /// Initializes the specified frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        public void Initialize(byte[] frame)
        {
            // The frame is not checked or parsed. The array is kept by reference, so later changes
            // to it show up in ProtocolDataUnit.
            _protocolDataUnit = frame;
        }
    }

    /// <summary>
    /// Built from a full frame. Byte 0 is the slave address and byte 1 is the function code.
    /// </summary>
    public class Fx41Request : Modbus.IModbusMessage
    {
        private const int _minimumFrameSize = 6;
        private byte _functionCode;
        private byte _slaveAddress;
        private byte[] _protocolDataUnit;
        private ushort _transactionId;

        /// <summary>
        /// Gets or sets the function code.
        /// </summary>
        /// <value>The function code.</value>
        public byte FunctionCode
        {
            get { return _functionCode; }
            set { _functionCode = value; }
        }

        /// <summary>
        /// Gets or sets the slave address.
        /// </summary>
        /// <value>The slave address.</value>
        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            set { _slaveAddress = value; }
        }

        /// <summary>
        /// Gets the modbus message data as a collection of bytes that are framed depending on the underlying transport used.
        /// </summary>
        /// <value>The message frame.</value>
        public byte[] MessageFrame
        {
            get
            {
                byte[] pdu = ProtocolDataUnit;
                // Same layout as Fx14Request: the slave address, then the PDU.
                MemoryStream ms = new MemoryStream(1 + pdu.Length);
                ms.WriteByte(SlaveAddress);
                ms.Write(pdu, 0, pdu.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Gets information about the request/response packet, independent of the underlying transport.
        /// </summary>
        /// <value>The protocol data unit.</value>
        public byte[] ProtocolDataUnit
        {
            get { return _protocolDataUnit; }
        }

        /// <summary>
        /// The modbus transport will be responsible for maintaining unique message ids across requests if the underlying
        /// transport requires it. This will probably only be useful for master implementations.  The transport will not
        /// try to interperett the messages, so any response you get from a request will have the same ID.
        /// </summary>
        /// <value>The transaction id.</value>
        public ushort TransactionId
        {
            get { return _transactionId; }
            set { _transactionId = value; }
        }

        /// <summary>
        /// Initializes the specified frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <exception cref="System.FormatException">Message must be at least 6 bytes long.</exception>
        public void Initialize(byte[] frame)
        {
            if (frame.Length < _minimumFrameSize)
            {
                string msg = string.Format("Message frame must contain at least {0} bytes of data.", _minimumFrameSize);
                throw new FormatException(msg);
            }
            SlaveAddress = frame[0];
            FunctionCode = frame[1];
            // The PDU is the function code plus frame bytes 2 to 5, five bytes in all. The slave
            // address is left out and any bytes after index 5 are dropped.
            List<byte> list = new List<byte>();
            list.Add(frame[1]);
            list.Add(frame[2]);
            list.Add(frame[3]);
            list.Add(frame[4]);
            list.Add(frame[5]);

            this._protocolDataUnit = list.ToArray();
        }

    }

    /// <summary>
    /// FunctionCode is fixed at 20, whatever the incoming frame holds.
    /// </summary>
    public class Fx14Response : Modbus.IModbusMessage
    {
        private const byte ReadFileRecordFunctionCode = 20;

        /// <summary>
        /// Data as read from slave.
        /// </summary>
        private byte[] _data;

        /// <summary>
        /// Read data. 
        /// </summary>
        public byte[] Data { get { return _data; } }


        /// <summary>
        /// Create a network byte stream message from the Application Data Unit (ADU). 
        /// </summary>
        public byte[] MessageFrame
        {
            get
            {
                // The slave address first, then the PDU built below.
                List<byte> messageFrame = new List<byte>() { SlaveAddress };
                messageFrame.AddRange(ProtocolDataUnit);
                return messageFrame.ToArray();
            }
        }

        /// <summary>
        /// PDU is the Protocol Data Unit. It is the modbus message with function code and data.
        /// Ie: without slave Address (which is TCP specific) and CRC (which is RTU specific)
        /// </summary>
        public byte[] ProtocolDataUnit
        {
            get
            {
                // Layout is the function code, the byte count, then the stored data.
                List<byte> pdu = new List<byte>() { FunctionCode, ByteCount };
                pdu.AddRange(_data);
                return pdu.ToArray();
            }
        }

        /// <summary>
        /// Transaction Identifier. It's set by the client and copied back in the response by
        /// the server. As Modbus Serial Line has no notion of Transaction Identifier value
        /// is always 0. This field is used specifically by client to manage pending requests. 
        /// </summary>
        public ushort TransactionId { get; set; }

        /// <summary>
        /// The setter discards its value, so assigning FunctionCode in Initialize has no effect.
        /// </summary>
        public byte FunctionCode { get { return ReadFileRecordFunctionCode; } set { } }

        /// <summary>
        /// Equal to unit identifier for a Modbus serial line devices (that's the part that
        /// identifies the Remote Terminal Unit (or RTU) on the serial line).
        /// Despite its name, this is not equal to IP Address which identifies a unique
        /// device on an IP network. Here, as for Modbus Serial Line, it identifies a unique
        /// subdevice behind a gateway on an IP network. 
        /// </summary>
        /// <value>The slave address.</value>
        public byte SlaveAddress { get; set; }

        public byte ByteCount { get; set; }

        /// <summary>
        /// Init class
        /// </summary>
        /// <param name="frame"></param>
        public void Initialize(byte[] frame)
        {
            // Only null is checked. A frame shorter than three bytes fails on indexing with
            // IndexOutOfRangeException.
            if (frame == null) throw new ArgumentNullException("frame");

            SlaveAddress = frame[0];
            FunctionCode = frame[1];
            // ByteCount is copied from the frame and is not compared with the data length.
            ByteCount = frame[2];

            // Data is what follows the slave address, function code and byte count.
            this._data = frame.Skip(3).ToArray();
        }
    }
}
