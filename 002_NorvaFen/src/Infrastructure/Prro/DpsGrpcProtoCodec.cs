/*
 * Converts between plain wire DTOs and the protobuf messages generated for the DPS check service.
 * EncodeCheck and EncodeCheckRequest build outgoing request bytes, while DecodeCheckResponse and
 * DecodeStatusResponse parse replies into the DTOs. The two ForTest encoders build those same
 * reply messages, so tests can feed the decoders. On encode, null strings and byte arrays become
 * empty values, and on decode a null payload parses as an empty message with default fields.
 * Integer status and check-type values are cast straight to the generated enums with no range
 * check.
 */
using System;
using Com.Programika.Rro.Ws.Chk;
using Google.Protobuf;

// The DPS adapters import this namespace; the codec they use lives beside them.
namespace NorvaFen.Services
{
}

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>Check.type values of the DPS protocol.</summary>
    public static class PrroDpsCheckType
    {
        /// <summary>
        /// Integer codes that EncodeCheck casts into Check.Types.Type through
        /// CheckWireInput.CheckType.
        /// </summary>
        public const int Sale = 1;
        public const int Return = 2;
        public const int ServiceIn = 3;
        public const int ServiceOut = 4;
        public const int Indifferent = 5;
        public const int CurrencyExchange = 6;
    }

    /// <summary>
    /// Protobuf wire codec for the raw-bytes DPS TEST calls: builds Check / CheckRequest bytes and
    /// reads CheckResponse / statusRro replies, through the messages generated from chk.proto.
    /// </summary>
    public static class DpsGrpcProtoCodec
    {
        /// <summary>
        /// Input of EncodeCheck: DateTimeWireValue must be positive, and null strings or a null
        /// signature are sent as empty.
        /// </summary>
        public sealed class CheckWireInput
        {
            public string RroFiscalNumber { get; set; }
            public long DateTimeWireValue { get; set; }
            public byte[] CheckSign { get; set; }
            public int LocalNumber { get; set; }
            public int CheckType { get; set; }
            public string OfflineId { get; set; }
            public string CancelId { get; set; }
        }

        /// <summary>
        /// Decoded CheckResponse; its byte fields are copies made with ToByteArray, so they share
        /// no buffer with the parsed message.
        /// </summary>
        public sealed class CheckResponseWire
        {
            public string Id { get; set; }
            public int Status { get; set; }
            public byte[] IdSign { get; set; }
            public byte[] DataSign { get; set; }
            public string ErrorMessage { get; set; }
        }

        public sealed class StatusResponseWire
        {
            public int Status { get; set; }
            public bool OpenShift { get; set; }
            public bool Online { get; set; }
            public string LastSigner { get; set; }
            public string ErrorMessage { get; set; }
        }

        public static byte[] EncodeCheck(CheckWireInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // date_time carries no safe default: it must be the reviewed wire value of the document.
            if (input.DateTimeWireValue <= 0) throw new InvalidOperationException("DPS Check.date_time wire value is not set.");
            // The check type is cast without a check, so an int with no enum member is still
            // written as that number, because protobuf enums keep unknown values.
            return new Check
            {
                RroFn = input.RroFiscalNumber ?? string.Empty,
                DateTime = input.DateTimeWireValue,
                CheckSign = ByteString.CopyFrom(input.CheckSign ?? Array.Empty<byte>()),
                LocalNumber = input.LocalNumber,
                CheckType = (Check.Types.Type)input.CheckType,
                IdOffline = input.OfflineId ?? string.Empty,
                IdCancel = input.CancelId ?? string.Empty
            }.ToByteArray();
        }

        /// <summary>
        /// The signature over the fiscal number is the request's only field; a null signature is
        /// sent as an empty one.
        /// </summary>
        public static byte[] EncodeCheckRequest(byte[] rroFnSign)
        {
            return new CheckRequest { RroFnSign = ByteString.CopyFrom(rroFnSign ?? Array.Empty<byte>()) }.ToByteArray();
        }

        /// <summary>
        /// Builds a CheckResponse as a server reply would look, so tests can produce input for
        /// DecodeCheckResponse.
        /// </summary>
        public static byte[] EncodeCheckResponseForTest(string id, int status, byte[] idSign, byte[] dataSign, string errorMessage)
        {
            return new CheckResponse
            {
                Id = id ?? string.Empty,
                Status = (Status)status,
                IdSign = ByteString.CopyFrom(idSign ?? Array.Empty<byte>()),
                DataSign = ByteString.CopyFrom(dataSign ?? Array.Empty<byte>()),
                ErrorMessage = errorMessage ?? string.Empty
            }.ToByteArray();
        }

        public static byte[] EncodeStatusResponseForTest(bool openShift, bool online, string lastSigner, int status, string errorMessage)
        {
            return new StatusRroResponse
            {
                OpenShift = openShift,
                Online = online,
                LastSigner = lastSigner ?? string.Empty,
                Status = (Status)status,
                ErrorMessage = errorMessage ?? string.Empty
            }.ToByteArray();
        }

        /// <summary>
        /// A null or empty payload parses to all defaults: an empty id, empty signatures and status
        /// 0. Malformed bytes make the protobuf parser throw InvalidProtocolBufferException.
        /// </summary>
        public static CheckResponseWire DecodeCheckResponse(byte[] payload)
        {
            var response = CheckResponse.Parser.ParseFrom(payload ?? Array.Empty<byte>());
            return new CheckResponseWire
            {
                Id = response.Id,
                Status = (int)response.Status,
                IdSign = response.IdSign.ToByteArray(),
                DataSign = response.DataSign.ToByteArray(),
                ErrorMessage = response.ErrorMessage
            };
        }

        /// <summary>
        /// Same decoding rules as DecodeCheckResponse: a null payload gives default fields, with
        /// false flags and an empty last signer.
        /// </summary>
        public static StatusResponseWire DecodeStatusResponse(byte[] payload)
        {
            var response = StatusRroResponse.Parser.ParseFrom(payload ?? Array.Empty<byte>());
            return new StatusResponseWire
            {
                Status = (int)response.Status,
                OpenShift = response.OpenShift,
                Online = response.Online,
                LastSigner = response.LastSigner,
                ErrorMessage = response.ErrorMessage
            };
        }
    }
}
