// STAND-IN (stubs/MiniT400Device): the MINI-T400ME fiscal register is a device that cannot be had
// here. This plain stand-in answers MiniT400ProtocolClient's frames on a loopback TCP port, so a
// settings PortName of socket://127.0.0.1:<Port> reaches it. It keeps a shift, one receipt at a
// time, the closed-receipt counter and the product cards, and closes a receipt when the payments
// reach its total exactly. RefuseCommand makes the register reject one command with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NorvaFen.Stubs
{
    public sealed class MiniT400DeviceStandIn : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<uint, byte[]> _cards = new Dictionary<uint, byte[]>();
        private readonly object _sync = new object();
        private long _total, _paid;
        private int _lastError;

        public MiniT400DeviceStandIn()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string PortName => "socket://127.0.0.1:" + Port;
        public bool ShiftOpen { get; set; } = true;
        public bool ReceiptOpen { get; private set; }
        public uint Counter { get; private set; }
        public string RefuseCommand { get; set; }
        public List<string> Journal { get; } = new List<string>();

        /// <summary>Programs a card the way the register stores it: price in kopecks, flags, name.</summary>
        public void AddCard(uint code, string name, long priceKopecks, byte flags)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(code); writer.Write((uint)priceKopecks); writer.Write((ulong)code);
                writer.Write(flags); writer.Write((byte)1); writer.Write(1000L);
                writer.Write((byte)nameBytes.Length); writer.Write(nameBytes);
                writer.Flush();
                lock (_sync) _cards[code] = buffer.ToArray();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }

        private void Session(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var head = Read(stream, 5);
                        if (head == null) return;
                        int length = head[3] | (head[4] << 8);
                        var rest = Read(stream, length + 1);
                        var command = Encoding.ASCII.GetString(head, 1, 2);
                        var payload = rest.Take(length).ToArray();
                        byte status = 0, error = 0;
                        byte[] reply;
                        lock (_sync)
                        {
                            Journal.Add(command);
                            if (command == RefuseCommand)
                            {
                                RefuseCommand = null;
                                _lastError = 17;
                                status = 2; error = 17; reply = new byte[0];
                            }
                            else reply = Handle(command, payload, ref status, ref error);
                        }
                        var frame = new List<byte> { 0x02, (byte)command[0], (byte)command[1], status, error, (byte)(reply.Length & 0xFF), (byte)(reply.Length >> 8) };
                        frame.AddRange(reply);
                        byte check = 0;
                        for (int i = 1; i < frame.Count; i++) check ^= frame[i];
                        frame.Add(check);
                        stream.Write(frame.ToArray(), 0, frame.Count);
                    }
                }
                catch (IOException) { }
            }
        }

        private byte[] Handle(string command, byte[] p, ref byte status, ref byte error)
        {
            switch (command)
            {
                case "GV": return Encoding.ASCII.GetBytes("MINI-T400ME STAND-IN");
                case "GS":
                    return new[] { (byte)((ShiftOpen ? 1 : 0) | (ReceiptOpen ? 2 : 0)) }.Concat(BitConverter.GetBytes(Counter)).ToArray();
                case "GM": return BitConverter.GetBytes(0u);
                case "GE":
                    var state = BitConverter.GetBytes(_lastError);
                    if (p.Length > 0 && p[0] == 1) _lastError = 0;
                    return state;
                case "CR": return new byte[0];
                case "OB":
                    if (ReceiptOpen) return Refuse(ref status, ref error, 3);
                    ReceiptOpen = true; ShiftOpen = true; _total = _paid = 0;
                    return new byte[0];
                case "O1":
                    {
                        if (!ReceiptOpen) return Refuse(ref status, ref error, 4);
                        byte[] card;
                        if (!_cards.TryGetValue(BitConverter.ToUInt32(p, 0), out card)) return Refuse(ref status, ref error, 5);
                        long amount = (long)Math.Round(BitConverter.ToUInt32(card, 4) * BitConverter.ToInt64(p, 4) / 1000m, MidpointRounding.AwayFromZero);
                        _total += amount;
                        return new byte[] { 1 }.Concat(BitConverter.GetBytes(amount)).ToArray();
                    }
                case "OD":
                    if (!ReceiptOpen) return Refuse(ref status, ref error, 4);
                    _total += p[8] == 1 ? -BitConverter.ToInt64(p, 0) : BitConverter.ToInt64(p, 0);
                    return new byte[0];
                case "O2":
                    if (!ReceiptOpen) return Refuse(ref status, ref error, 4);
                    _paid += BitConverter.ToInt64(p, 1);
                    if (_paid == _total) { ReceiptOpen = false; Counter++; }
                    return BitConverter.GetBytes(_paid - _total);
                case "OX": ReceiptOpen = false; return new byte[0];
                case "OK": return new byte[0];
                case "OC": if (p[0] == 1) ShiftOpen = false; return new byte[0];
                case "PR":
                    {
                        uint from = BitConverter.ToUInt32(p, 0), to = BitConverter.ToUInt32(p, 4);
                        return _cards.Where(x => x.Key >= from && x.Key <= to).OrderBy(x => x.Key)
                            .SelectMany(x => new[] { (byte)x.Value.Length }.Concat(x.Value)).ToArray();
                    }
                case "PW": _cards[BitConverter.ToUInt32(p, 0)] = p; return new byte[0];
                default: return Refuse(ref status, ref error, 1);
            }
        }

        private byte[] Refuse(ref byte status, ref byte error, byte number)
        {
            _lastError = number;
            status = 2; error = number;
            return new byte[0];
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) return null;
                offset += read;
            }
            return buffer;
        }
    }
}
