/*
 * Drives the fiscal register over a serial port or a TCP socket with a framed binary request and
 * reply protocol. The interface carries the receipt commands; the class adds status and error
 * queries, product card reads and writes, reports, and static helpers for money, cards and
 * deadlines. Every command passes through Exchange, which opens the connection on first use,
 * writes one frame and reads replies until a non-busy one arrives, so all commands on one instance
 * share one stream and run one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Receipt operations on the MINI-T400ME fiscal register; disposing releases the device
    /// connection.
    /// </summary>
    public interface IMiniT400FiscalClient : IDisposable
    {
        MiniT400Status GetStatus();
        uint GetMonitorErrorMask();
        List<MiniT400Product> ReadProducts(uint fromCode, uint toCode);
        void RegisterCashier(int cashierNumber, uint password);
        void OpenSaleReceipt(bool isReturn);
        /// <summary>
        /// Here AddSaleItem and Pay return nothing; the class's own methods return the device's
        /// line amount and payment balance, and the explicit implementations drop them.
        /// </summary>
        void AddSaleItem(uint code, decimal quantity, bool weighted);
        void ApplyPositionAdjustment(decimal amountUah, bool discount);
        void Pay(int paymentType, decimal amountUah);
        void CancelReceipt();
    }

    /// <summary>
    /// A reply did not arrive in time. Command and ReceivedBytes tell the caller how far the
    /// exchange got: zero bytes on "OB" means the device never answered the open.
    /// </summary>
    public sealed class MiniT400ResponseTimeoutException : TimeoutException
    {
        public MiniT400ResponseTimeoutException(string message, string command, int receivedBytes, Exception inner = null)
            : base(message, inner)
        {
            Command = command;
            ReceivedBytes = receivedBytes;
        }

        public string Command { get; }
        /// <summary>
        /// Counts only the reply attempt in progress: a busy reply read before it is not included,
        /// and a partial read cut off by the timeout is included.
        /// </summary>
        public int ReceivedBytes { get; }
    }

    /// <summary>Tax numbers 1..5 of NorvaFen map to the register's protocol groups 0..4.</summary>
    public static class MiniT400TaxGroups
    {
        public static int ToProtocolGroup(int taxNumber)
        {
            if (taxNumber < 1 || taxNumber > 5)
                throw new ArgumentOutOfRangeException(nameof(taxNumber), "Податкова група MINI-T400ME має бути 1..5.");
            // Tax number 3 gives group 2; 0 or 6 throw before anything is sent.
            return taxNumber - 1;
        }

        public static int ToTaxNumber(int protocolGroup)
        {
            // No range check here; it only undoes ToProtocolGroup.
            return protocolGroup + 1;
        }
    }

    /// <summary>
    /// Frame-level client of the register. A request is STX, two ASCII command letters, a
    /// little-endian 16-bit payload length, the payload and an XOR check byte; the reply repeats
    /// the command, adds one status byte (0 done, 1 busy, other values are the device error
    /// number) and carries its own payload and check byte. A busy reply keeps the client waiting
    /// until one deadline fixed when the command was sent.
    /// </summary>
    public sealed class MiniT400ProtocolClient : IMiniT400FiscalClient, IMiniT400ProductClient
    {
        private const byte Stx = 0x02;
        private const string SocketPrefix = "socket://";
        /// <summary>
        /// Names are counted in bytes, not characters, because the card stores the name length in
        /// one byte; a Cyrillic letter takes two bytes in UTF-8.
        /// </summary>
        private static readonly Encoding NameEncoding = Encoding.UTF8;
        private readonly MiniT400Settings _settings;
        private SerialPort _port;
        private TcpClient _socket;
        /// <summary>
        /// Either the serial port's BaseStream or the TCP network stream; null means not open,
        /// which Open and Dispose rely on.
        /// </summary>
        private Stream _stream;

        public MiniT400ProtocolClient(MiniT400Settings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public static string[] GetPortNames()
        {
            // Any failure listing the ports gives an empty array instead of an exception.
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        /// <summary>A port named socket://host:port reaches a register served over TCP.</summary>
        public void Open()
        {
            // Exchange calls Open before every command, so an existing stream must be reused.
            if (_stream != null) return;
            var name = (_settings.PortName ?? string.Empty).Trim();
            if (name.StartsWith(SocketPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var address = name.Substring(SocketPrefix.Length);
                var colon = address.LastIndexOf(':');
                _socket = new TcpClient();
                _socket.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                _socket.ReceiveTimeout = _settings.ReadTimeoutMs;
                _socket.SendTimeout = _settings.WriteTimeoutMs;
                _stream = _socket.GetStream();
                return;
            }
            // Parity is parsed case-insensitively from its name, blank meaning None; data bits are
            // fixed at 8, and any StopBits value other than 2 gives One.
            _port = new SerialPort(name, _settings.BaudRate,
                (Parity)Enum.Parse(typeof(Parity), string.IsNullOrWhiteSpace(_settings.Parity) ? "None" : _settings.Parity, true),
                8, _settings.StopBits == 2 ? StopBits.Two : StopBits.One)
            {
                ReadTimeout = _settings.ReadTimeoutMs,
                WriteTimeout = _settings.WriteTimeoutMs
            };
            _port.Open();
            _stream = _port.BaseStream;
        }

        public string GetSignature()
        {
            // The reply is ASCII text padded with NUL bytes, which are cut off the end.
            return Encoding.ASCII.GetString(Exchange("GV", new byte[0], _settings.ReadTimeoutMs)).TrimEnd('\0');
        }

        public MiniT400Status GetStatus()
        {
            var reply = Exchange("GS", new byte[0], _settings.ReadTimeoutMs);
            // The reply needs at least 5 bytes: a flag byte, then the last closed receipt number
            // in bytes 1-4.
            if (reply.Length < 5) throw new MiniT400ProtocolException("GS: коротка відповідь MINI-T400ME.", true);
            return new MiniT400Status
            {
                Connected = true,
                ShiftOpen = (reply[0] & 0x01) != 0,
                ReceiptOpen = (reply[0] & 0x02) != 0,
                ShiftOver24Hours = (reply[0] & 0x04) != 0,
                LastClosedReceiptNumber = BitConverter.ToUInt32(reply, 1)
            };
        }

        public uint GetMonitorErrorMask()
        {
            var reply = Exchange("GM", new byte[0], _settings.ReadTimeoutMs);
            if (reply.Length < 4) throw new MiniT400ProtocolException("GM: коротка відповідь MINI-T400ME.", true);
            return BitConverter.ToUInt32(reply, 0);
        }

        /// <summary>Reads the last command error; with clear set the device also resets it.</summary>
        public MiniT400CommandErrorState GetCommandErrorState(bool clear)
        {
            // The payload is one byte, 1 to clear the error after reading it, 0 to leave it.
            var reply = Exchange("GE", new[] { clear ? (byte)1 : (byte)0 }, _settings.ReadTimeoutMs);
            if (reply.Length < 4) throw new MiniT400ProtocolException("GE: коротка відповідь MINI-T400ME.", true);
            int error = BitConverter.ToInt32(reply, 0);
            return new MiniT400CommandErrorState
            {
                ErrorNumber = error,
                Message = error == 0 ? "Помилок команд немає." : "Помилка команди MINI-T400ME №" + error + (clear ? " (скинуто)." : ".")
            };
        }

        public List<MiniT400Product> ReadProducts(uint fromCode, uint toCode)
        {
            // Bytes 0-3 hold fromCode and bytes 4-7 hold toCode.
            var request = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(fromCode), 0, request, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(toCode), 0, request, 4, 4);
            var reply = Exchange("PR", request, _settings.ReadTimeoutMs);
            var result = new List<MiniT400Product>();
            int offset = 0;
            // The reply is a run of cards, each one length byte and then that many card bytes: a
            // 30-byte card takes 31, and the next starts at offset 31. An empty reply yields an
            // empty list.
            while (offset < reply.Length)
            {
                int length = reply[offset];
                var card = new byte[length];
                Buffer.BlockCopy(reply, offset + 1, card, 0, length);
                result.Add(ParseCard(card));
                offset += 1 + length;
            }
            return result;
        }

        public void UpsertProduct(uint code, string name, decimal priceUah, ulong barcode, bool weighted, int taxNumber, int department, bool disableQuantityAccounting)
        {
            // The tax group fills flag bits 0-2, weighted adds 8 and disabled quantity accounting
            // adds 32: tax number 2, weighted, gives 1 | 8 = 9.
            var card = new MiniT400Product
            {
                Code = code,
                Name = name,
                PriceKopecks = ToKopecksForProductQueue(priceUah),
                Barcode = barcode,
                Department = department,
                Quantity1000 = 1000,
                AdditionalFlags = (byte)(MiniT400TaxGroups.ToProtocolGroup(taxNumber) | (weighted ? 8 : 0) | (disableQuantityAccounting ? 32 : 0))
            };
            // Card writes wait for their reply with the write timeout; other commands wait with
            // the read timeout.
            Exchange("PW", BuildCard(card), _settings.WriteTimeoutMs);
        }

        public void UpdateExistingProductForNorvafen(MiniT400Product existing, decimal priceUah, bool weighted, int taxNumber)
        {
            Exchange("PW", BuildExistingProductUpdateData(existing, priceUah, weighted, taxNumber), _settings.WriteTimeoutMs);
        }

        /// <summary>
        /// The card as loaded, with price, weighted bit and tax group (flag bits 0-3) replaced;
        /// flag bits 4-7, department, name, barcode and quantity stay as the device had them.
        /// </summary>
        public static byte[] BuildExistingProductUpdateData(MiniT400Product existing, decimal priceUah, bool weighted, int taxNumber)
        {
            if (existing == null) throw new ArgumentNullException(nameof(existing));
            return BuildCard(new MiniT400Product
            {
                Code = existing.Code,
                Name = existing.Name,
                Barcode = existing.Barcode,
                Department = existing.Department,
                Quantity1000 = existing.Quantity1000,
                PriceKopecks = ToKopecksForProductQueue(priceUah),
                AdditionalFlags = (byte)((existing.AdditionalFlags & 0xF0) | MiniT400TaxGroups.ToProtocolGroup(taxNumber) | (weighted ? 8 : 0))
            });
        }

        public static bool ProductMatchesWriteData(MiniT400Product card, byte[] writeData)
        {
            // Rebuilds the bytes of a card read back and compares them byte for byte, so a
            // difference in any field, the name included, gives false.
            return card != null && writeData != null && BuildCard(card).SequenceEqual(writeData);
        }

        public static uint ToKopecksForProductQueue(decimal priceUah)
        {
            if (priceUah < 0m) throw new ArgumentOutOfRangeException(nameof(priceUah));
            // Rounds half away from zero: 12.345 becomes 1234.5 and then 1235 kopecks. Negative
            // prices throw.
            return (uint)decimal.Round(priceUah * 100m, 0, MidpointRounding.AwayFromZero);
        }

        public void RegisterCashier(int cashierNumber, uint password)
        {
            var request = new byte[5];
            // Only the low byte of the cashier number is sent; the password fills bytes 1-4.
            request[0] = (byte)cashierNumber;
            Buffer.BlockCopy(BitConverter.GetBytes(password), 0, request, 1, 4);
            Exchange("CR", request, _settings.ReadTimeoutMs);
        }

        public void OpenSaleReceipt(bool isReturn)
        {
            Exchange("OB", new[] { isReturn ? (byte)1 : (byte)0 }, _settings.ReadTimeoutMs);
        }

        /// <summary>Sells a card by code; the reply is the line amount the device computed.</summary>
        public decimal AddSaleItem(uint code, decimal quantity, bool weighted)
        {
            var request = new byte[13];
            Buffer.BlockCopy(BitConverter.GetBytes(code), 0, request, 0, 4);
            // Layout is code in bytes 0-3, quantity in thousandths in bytes 4-11, weighted flag in
            // byte 12. A quantity of 1.2345 becomes 1234.5 and then 1235.
            Buffer.BlockCopy(BitConverter.GetBytes((long)decimal.Round(quantity * 1000m, 0, MidpointRounding.AwayFromZero)), 0, request, 4, 8);
            request[12] = weighted ? (byte)1 : (byte)0;
            return ParseSaleItemAmount(Exchange("O1", request, _settings.ReadTimeoutMs));
        }

        void IMiniT400FiscalClient.AddSaleItem(uint code, decimal quantity, bool weighted)
        {
            AddSaleItem(code, quantity, weighted);
        }

        public void ApplyPositionAdjustment(decimal amountUah, bool discount)
        {
            var request = new byte[9];
            // The amount goes as signed kopecks in bytes 0-7, then byte 8 is 1 for a discount and
            // 0 for a markup.
            Buffer.BlockCopy(BitConverter.GetBytes(ToKopecks(amountUah)), 0, request, 0, 8);
            request[8] = discount ? (byte)1 : (byte)0;
            Exchange("OD", request, _settings.ReadTimeoutMs);
        }

        /// <summary>Returns paid minus total: negative while underpaid, positive as change.</summary>
        public decimal Pay(int paymentType, decimal amountUah)
        {
            var request = new byte[9];
            // Byte 0 is the protocol payment code, such as ToProtocolPaymentType returns; bytes
            // 1-8 are the amount in kopecks.
            request[0] = (byte)paymentType;
            Buffer.BlockCopy(BitConverter.GetBytes(ToKopecks(amountUah)), 0, request, 1, 8);
            // With a total of 150.00, paying 200.00 returns 50.00 change; paying 100.00 returns
            // -50.00.
            return ParsePaymentBalance(Exchange("O2", request, _settings.ReadTimeoutMs));
        }

        void IMiniT400FiscalClient.Pay(int paymentType, decimal amountUah)
        {
            Pay(paymentType, amountUah);
        }

        public void CancelReceipt()
        {
            Exchange("OX", new byte[0], _settings.ReadTimeoutMs);
        }

        public void PrintReceiptCopy()
        {
            Exchange("OK", new byte[0], _settings.ReadTimeoutMs);
        }

        public void PrintDailyReport(bool zReport, uint reportPassword)
        {
            var request = new byte[5];
            request[0] = zReport ? (byte)1 : (byte)0;
            Buffer.BlockCopy(BitConverter.GetBytes(reportPassword), 0, request, 1, 4);
            // Unlike other commands, the report waits at least two minutes for its reply.
            Exchange("OC", request, GetDailyReportResponseTimeout(_settings.ReadTimeoutMs));
        }

        /// <summary>A daily report prints for a long time: it gets at least two minutes.</summary>
        public static int GetDailyReportResponseTimeout(int readTimeoutMs)
        {
            // A read timeout of 5000 gives 120000; one of 180000 stays 180000.
            return Math.Max(120000, readTimeoutMs);
        }

        /// <summary>Time left to one fixed deadline; a busy reply never restarts it.</summary>
        public static int RemainingFiscalResponseTime(int totalMs, long elapsedMs)
        {
            // A total of 5000 with 4800 elapsed leaves 200; at 5000 or more it throws. That
            // TimeoutException is wrapped with a byte count when raised inside ReadExactly, but
            // reaches the caller as it is when raised during a busy wait in Exchange.
            long remaining = totalMs - elapsedMs;
            if (remaining <= 0) throw new TimeoutException("MINI-T400ME не завершив команду за " + totalMs + " мс.");
            return (int)remaining;
        }

        /// <summary>Status byte 0x01, then the line amount as a signed little-endian kopeck count.</summary>
        public static decimal ParseSaleItemAmount(byte[] reply)
        {
            // At least 9 bytes are needed: status byte 0x01, then 8 bytes of kopecks, so 12345
            // kopecks becomes 123.45.
            if (reply == null || reply.Length < 9 || reply[0] != 0x01)
                throw new MiniT400ProtocolException("O1: неочікувана відповідь MINI-T400ME.", false);
            long kopecks = BitConverter.ToInt64(reply, 1);
            if (kopecks < 0) throw new MiniT400ProtocolException("O1: від'ємна сума позиції.", false);
            return kopecks / 100m;
        }

        public static decimal ParsePaymentBalance(byte[] reply)
        {
            if (reply == null || reply.Length < 8)
                throw new MiniT400ProtocolException("O2: неочікувана відповідь MINI-T400ME.", false);
            // Signed, so -2500 kopecks gives -25.00.
            return BitConverter.ToInt64(reply, 0) / 100m;
        }

        public void Dispose()
        {
            // Each release is wrapped on its own so that a failure closing the port still lets the
            // socket close; clearing _stream makes a later command reconnect through Open.
            try { _port?.Dispose(); } catch { }
            try { _socket?.Close(); } catch { }
            _stream = null;
        }

        private static long ToKopecks(decimal amountUah)
        {
            // Signed, unlike the product price conversion: 0.125 becomes 12.5 and then 13, and
            // -0.125 becomes -13.
            return (long)decimal.Round(amountUah * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static byte[] BuildCard(MiniT400Product card)
        {
            // Fields are written in the order ParseCard reads them, with the name last behind its
            // one-byte length; the two must change together, because ProductMatchesWriteData
            // compares rebuilt bytes against written ones.
            var name = NameEncoding.GetBytes(card.Name ?? string.Empty);
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(card.Code);
                writer.Write(card.PriceKopecks);
                writer.Write(card.Barcode);
                writer.Write(card.AdditionalFlags);
                writer.Write((byte)card.Department);
                writer.Write(card.Quantity1000);
                writer.Write((byte)name.Length);
                writer.Write(name);
                writer.Flush();
                return buffer.ToArray();
            }
        }

        private static MiniT400Product ParseCard(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var card = new MiniT400Product
                {
                    Code = reader.ReadUInt32(),
                    PriceKopecks = reader.ReadUInt32(),
                    Barcode = reader.ReadUInt64(),
                    AdditionalFlags = reader.ReadByte(),
                    Department = reader.ReadByte(),
                    Quantity1000 = reader.ReadInt64()
                };
                // The name length byte comes right after the quantity, and that many UTF-8 bytes
                // follow.
                card.Name = NameEncoding.GetString(reader.ReadBytes(reader.ReadByte()));
                return card;
            }
        }

        private byte[] Exchange(string command, byte[] payload, int timeoutMs)
        {
            Open();
            // Six framing bytes surround the payload: STX, two command letters, two length bytes
            // and the check byte, so an empty payload gives a 6-byte frame.
            var frame = new byte[6 + payload.Length];
            frame[0] = Stx;
            frame[1] = (byte)command[0];
            frame[2] = (byte)command[1];
            frame[3] = (byte)(payload.Length & 0xFF);
            frame[4] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
            // The check covers everything after STX up to the last payload byte; for "GS" with no
            // payload it is 'G' ^ 'S' ^ 0 ^ 0.
            frame[frame.Length - 1] = Check(frame, 1, frame.Length - 2);
            _stream.Write(frame, 0, frame.Length);
            _stream.Flush();

            // The deadline starts once the frame is written, and every busy retry and partial read
            // counts against it.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Reset for each reply attempt, so after a busy reply the count starts again from
                // zero.
                int received = 0;
                // The reply header is STX, the two command letters, status, error number and a
                // two-byte payload length; the body that follows is the payload plus one check
                // byte.
                var header = ReadExactly(7, command, ref received, watch, timeoutMs);
                int length = header[5] | (header[6] << 8);
                var body = ReadExactly(length + 1, command, ref received, watch, timeoutMs);
                var all = header.Concat(body).ToArray();
                // A reply for another command or with a wrong check byte throws; the check uses
                // the same rule as the request, over the header after STX and the payload.
                if (header[0] != Stx || header[1] != (byte)command[0] || header[2] != (byte)command[1]
                    || Check(all, 1, all.Length - 2) != all[all.Length - 1])
                    throw new MiniT400ProtocolException(command + ": пошкоджена відповідь MINI-T400ME.", true);
                byte status = header[3];
                int error = header[4];
                if (status == 1)
                {
                    // Busy: the device still works on the command; the wait counts against the
                    // same deadline.
                    Thread.Sleep(Math.Min(200, RemainingFiscalResponseTime(timeoutMs, watch.ElapsedMilliseconds)));
                    continue;
                }
                // Any status other than 0 or 1 is a rejection, and header byte 4 carries the
                // device's error number.
                if (status != 0)
                    throw new MiniT400ProtocolException(command + ": MINI-T400ME відхилив команду, помилка №" + error + ".", false);
                // Copies the payload without its trailing check byte.
                var result = new byte[length];
                Buffer.BlockCopy(body, 0, result, 0, length);
                return result;
            }
        }

        private byte[] ReadExactly(int count, string command, ref int received, Stopwatch watch, int timeoutMs)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read;
                try
                {
                    // The timeout is set to the time left before each read, so several short reads
                    // still share one deadline.
                    SetReadTimeout(RemainingFiscalResponseTime(timeoutMs, watch.ElapsedMilliseconds));
                    read = _stream.Read(buffer, offset, count - offset);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    throw new MiniT400ResponseTimeoutException(command + ": MINI-T400ME не відповів вчасно.", command, received + offset, ex);
                }
                // A read of zero bytes means the other side closed the stream, and waiting longer
                // would not help.
                if (read <= 0)
                    throw new MiniT400ResponseTimeoutException(command + ": з'єднання з MINI-T400ME закрито.", command, received + offset);
                offset += read;
            }
            // Adds the full count, so a timeout while reading the body reports the header bytes as
            // well.
            received += count;
            return buffer;
        }

        private void SetReadTimeout(int milliseconds)
        {
            // After Open only one of the two is set.
            if (_port != null) _port.ReadTimeout = milliseconds;
            if (_socket != null) _socket.ReceiveTimeout = milliseconds;
        }

        private static byte Check(byte[] data, int from, int count)
        {
            byte x = 0;
            // XOR of every byte in the range, starting from zero: 0x47 ^ 0x53 gives 0x14.
            for (int i = from; i < from + count; i++) x ^= data[i];
            return x;
        }
    }
}
