// A stand-in for the meters (devices): answers as one or more Modbus units, over TCP on the
// loopback addresses it is given and over RTU on a serial device, from a JSON map of
// unit id -> holding registers (and file records for function 20). Writes change the map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace ModbusDevice
{
    public class Unit
    {
        public Dictionary<string, ushort> registers { get; set; } = new Dictionary<string, ushort>();
        public Dictionary<string, ushort[]> files { get; set; } = new Dictionary<string, ushort[]>();
    }

    public class MeterSimulator
    {
        private readonly Dictionary<int, Dictionary<int, ushort>> registers = new Dictionary<int, Dictionary<int, ushort>>();
        private readonly Dictionary<int, Dictionary<int, ushort[]>> files = new Dictionary<int, Dictionary<int, ushort[]>>();
        private readonly List<IDisposable> open = new List<IDisposable>();
        private volatile bool stopped;

        /// <summary>Every request served, as unit and PDU, for a caller that checks what was asked.</summary>
        public List<KeyValuePair<int, byte[]>> Requests { get; } = new List<KeyValuePair<int, byte[]>>();

        /// <summary>map: {"unit": {"registers": {"address": value}, "files": {"file": [registers]}}}; numbers decimal or 0x hex.</summary>
        public MeterSimulator(string mapJson)
        {
            foreach (var unit in JsonConvert.DeserializeObject<Dictionary<string, Unit>>(mapJson))
            {
                registers[Number(unit.Key)] = unit.Value.registers.ToDictionary(r => Number(r.Key), r => r.Value);
                files[Number(unit.Key)] = unit.Value.files.ToDictionary(f => Number(f.Key), f => f.Value);
            }
        }

        private static int Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
        }

        public ushort this[int unit, int address]
        {
            get { lock (registers) return registers[unit][address]; }
            set { lock (registers) registers[unit][address] = value; }
        }

        /// <summary>The reply PDU, or null when no such unit is on the line.</summary>
        public byte[] Process(int unit, byte[] pdu)
        {
            lock (registers)
            {
                if (!registers.TryGetValue(unit, out var map))
                {
                    return null;
                }
                Requests.Add(new KeyValuePair<int, byte[]>(unit, pdu));
                int a = pdu.Length > 2 ? (pdu[1] << 8) | pdu[2] : 0;
                int b = pdu.Length > 4 ? (pdu[3] << 8) | pdu[4] : 0;
                switch (pdu[0])
                {
                    case 3:
                        if (!Enumerable.Range(a, b).All(map.ContainsKey))
                            return Exception(pdu[0], 2);
                        return new byte[] { 3, (byte)(2 * b) }.Concat(Enumerable.Range(a, b).SelectMany(r => new[] { (byte)(map[r] >> 8), (byte)map[r] })).ToArray();
                    case 6:
                        if (!map.ContainsKey(a))
                            return Exception(pdu[0], 2);
                        map[a] = (ushort)b;
                        return pdu;
                    case 16:
                        if (!Enumerable.Range(a, b).All(map.ContainsKey))
                            return Exception(pdu[0], 2);
                        for (int i = 0; i < b; i++)
                            map[a + i] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                        return pdu.Take(5).ToArray();
                    case 20:
                        List<byte> reply = new List<byte> { 20, 0 };
                        for (int s = 2; s + 7 <= pdu.Length; s += 7)
                        {
                            int file = (pdu[s + 1] << 8) | pdu[s + 2], record = (pdu[s + 3] << 8) | pdu[s + 4], length = (pdu[s + 5] << 8) | pdu[s + 6];
                            if (!files[unit].TryGetValue(file, out ushort[] data) || record + length > data.Length)
                                return Exception(pdu[0], 2);
                            reply.Add((byte)(1 + 2 * length));
                            reply.Add(6);
                            reply.AddRange(data.Skip(record).Take(length).SelectMany(r => new[] { (byte)(r >> 8), (byte)r }));
                        }
                        reply[1] = (byte)(reply.Count - 2);
                        return reply.ToArray();
                    default:
                        return Exception(pdu[0], 1);
                }
            }
        }

        private static byte[] Exception(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }

        public void ServeTcp(string ipAddress, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ipAddress), port);
            listener.Start();
            lock (open) open.Add(new Closer(listener.Stop));
            Start(() =>
            {
                while (!stopped)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (open) open.Add(client);
                    Start(() => ServeTcpClient(client.GetStream()));
                }
            });
        }

        private void ServeTcpClient(NetworkStream stream)
        {
            while (!stopped)
            {
                byte[] header = ReadExactly(stream, 7);
                byte[] pdu = ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
                byte[] reply = Process(header[6], pdu);
                if (reply == null)
                    continue;
                byte[] frame = header.Take(7).Concat(reply).ToArray();
                frame[4] = (byte)((reply.Length + 1) >> 8);
                frame[5] = (byte)(reply.Length + 1);
                stream.Write(frame, 0, frame.Length);
            }
        }

        public void ServeRtu(string device)
        {
            // One stream each way: a write on a read-write FileStream drops the bytes it has read ahead.
            FileStream line = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            FileStream output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            lock (open) { open.Add(line); open.Add(output); }
            Start(() =>
            {
                List<byte> frame = new List<byte>();
                while (!stopped)
                {
                    frame.Add(ReadExactly(line, 1)[0]);
                    int expected = ExpectedLength(frame);
                    if (frame.Count < expected)
                        continue;
                    byte[] bytes = frame.ToArray();
                    ushort crc = Crc16(bytes, bytes.Length - 2);
                    if (bytes[bytes.Length - 2] != (byte)crc || bytes[bytes.Length - 1] != (byte)(crc >> 8))
                    {
                        // Out of step: drop the first byte and look for a frame in the rest.
                        frame.RemoveAt(0);
                        continue;
                    }
                    frame.Clear();
                    byte[] reply = Process(bytes[0], bytes.Skip(1).Take(bytes.Length - 3).ToArray());
                    if (reply == null)
                        continue;
                    byte[] answer = new[] { bytes[0] }.Concat(reply).Concat(new byte[2]).ToArray();
                    ushort replyCrc = Crc16(answer, answer.Length - 2);
                    answer[answer.Length - 2] = (byte)replyCrc;
                    answer[answer.Length - 1] = (byte)(replyCrc >> 8);
                    output.Write(answer, 0, answer.Length);
                    output.Flush();
                }
            });
        }

        private static int ExpectedLength(List<byte> frame)
        {
            if (frame.Count < 2)
                return 2;
            switch (frame[1])
            {
                case 16:
                    return frame.Count < 7 ? 7 : 9 + frame[6];
                case 20:
                    return frame.Count < 3 ? 3 : 5 + frame[2];
                default:
                    return 8;
            }
        }

        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("closed");
                read += n;
            }
            return buffer;
        }

        private void Start(Action action)
        {
            new Thread(() =>
            {
                try { action(); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Closes every listener, client and line: the meters stop answering.</summary>
        public void Stop()
        {
            stopped = true;
            lock (open)
            {
                foreach (IDisposable item in open)
                {
                    try { item.Dispose(); } catch (Exception) { }
                }
                open.Clear();
            }
        }

        private class Closer : IDisposable
        {
            private readonly Action close;
            public Closer(Action close) { this.close = close; }
            public void Dispose() { close(); }
        }
    }
}
