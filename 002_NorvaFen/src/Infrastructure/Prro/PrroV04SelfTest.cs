/*
 * Runs the earlier self-test first, then checks the date codec, the XML factory's open-shift and
 * ping documents, the XML inspector and the signer bridge, using a fixed clock and in-memory
 * fakes. The open-shift document is built with a runtime state that holds a 64-character previous
 * hash. Its bytes are decoded as windows-1251 to check the markup, then hashed to confirm the
 * chain hash for the next document. The ping is built from the same runtime and must leave that
 * hash unchanged. Finally the opening bytes are signed through a fake facade and extracted again,
 * and must match byte for byte.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro;

/// <summary>
/// Deterministic source-build tests. They intentionally avoid stored production
/// profiles, PINs and UI simulation so no sensitive runtime state is mutated.
/// </summary>
public static class PrroV04SelfTest
{
    public static void Run()
    {
        // A failure in the earlier suite throws before any check below runs.
        PrroV03SelfTest.Run();

        // Local time 12:34:56 at +03:00. The expected digits keep the local wall-clock time, so
        // the codec must not convert to UTC, which would give 093456.
        var moment = new DateTimeOffset(2026, 8, 23, 12, 34, 56,
            TimeSpan.FromHours(3));
        Require(PrroDpsDateTimeCodec.Format(moment) == "20260823123456",
            "TS format must be yyyyMMddHHmmss");
        // Encode must return the same fourteen digits as a long.
        Require(PrroDpsDateTimeCodec.Encode(moment) == 20260823123456L,
            "gRPC date_time must be decimal yyyyMMddHHmmss");

        // The clock is fixed at the same moment, so the TS and date_time values of the built
        // documents can be compared with literals.
        var builder = new PrroElectronicCabinetXmlFactory(
            new PrroElectronicCabinetIdentity
            {
                DataId = 679538,
                TaxNumber = "407201926539",
                LocalCashRegisterNumber = "",
                FormatVersion = "1"
            },
            new FixedPrroClock(moment));
        var runtime = new PrroDpsProfileRuntimeState
        {
            LastCheckHash = new string('a', 64)
        };

        var opening = builder.BuildOpenShiftAsync("4000476961", runtime,
            "signer", CancellationToken.None).GetAwaiter().GetResult();
        // Opening constants: local number 0, service type 108 and check type 3.
        Require(opening.LocalNumber == 0 &&
            opening.ServiceDocumentType == 108 &&
            opening.CheckType == 3,
            "open shift envelope constants are wrong");
        Require(opening.DateTimeValue == 20260823123456L,
            "open shift date_time mismatch");
        // On .NET Core and later, code page 1251 is available only after CodePagesEncodingProvider
        // is registered; without that, this call throws.
        string openingXml = Encoding.GetEncoding(1251)
            .GetString(opening.XmlBytes);
        Require(openingXml.Contains("encoding=\"windows-1251\""),
            "XML declaration must be windows-1251");
        Require(openingXml.Contains("<C T=\"108\""),
            "open shift XML must contain T=108");
        Require(openingXml.Contains("<TS>20260823123456</TS>"),
            "open shift XML TS mismatch");
        // The runtime's previous hash, 64 'a' characters, must appear in the opening XML.
        Require(openingXml.Contains(new string('a', 64)),
            "open shift MAC must carry previous XML hash");
        // The hash covers the exact bytes produced, so any re-encoding or reformatting before
        // signing would break the chain.
        Require(opening.ChainHashForNextDocument ==
            PrroHashing.Sha256Hex(opening.XmlBytes),
            "chain hash must hash exact signed XML bytes");
        var document = PrroElectronicCabinetXmlInspector.Inspect(opening.XmlBytes);
        Require(document.DataId == 679538 && document.DocumentType == 108,
            "XML inspector failed");

        var ping = builder.BuildPingAsync("4000476961", runtime,
            CancellationToken.None).GetAwaiter().GetResult();
        // Ping uses local number int.MaxValue and service type 111, which keeps it outside receipt
        // numbering.
        Require(ping.LocalNumber == int.MaxValue &&
            ping.ServiceDocumentType == 111,
            "ping constants are wrong");
        // The ping's chain hash must equal the runtime's stored hash, so a ping never moves the
        // chain forward.
        Require(ping.ChainHashForNextDocument == runtime.LastCheckHash,
            "ping must not advance previous-check hash chain");
        string pingXml = Encoding.GetEncoding(1251).GetString(ping.XmlBytes);
        Require(pingXml.Contains("<C T=\"111\""),
            "ping XML must contain T=111");
        // The inspector must find an empty or missing previous hash in the ping.
        Require(string.IsNullOrEmpty(
            PrroElectronicCabinetXmlInspector.Inspect(ping.XmlBytes).PreviousHash),
            "ping MAC must be unfilled");

        // Symmetric fake facade: bridge code must split IIT container/data, never
        // treating embedded container magic as visible fiscal XML.
        byte[] signedData = null;
        // The fake sign appends one byte with value 1, and the fake extract drops the last byte.
        // The round trip returns the original bytes only if the bridge hands the whole container
        // to extraction.
        var iit = new IitEusignPrroKepSigner(
            new DelegatingIitEusignFacade("pk", "serial",
            (data, timestamp, cancellationToken) => Task.FromResult(
                new IitEusignSignResult
                {
                    Container = data.Concat(new byte[] { 1 }).ToArray(),
                    TimeStampApplied = timestamp
                }),
            (container, cancellationToken) => Task.FromResult(
                container.Take(container.Length - 1).ToArray())));
        signedData = iit.SignFiscalDocumentAsync(opening.XmlBytes, true,
            CancellationToken.None).GetAwaiter().GetResult().SignedData;
        // Extraction must reproduce the opening XML byte for byte.
        Require(iit.ExtractPayloadAsync(signedData, CancellationToken.None)
            .GetAwaiter().GetResult().SequenceEqual(opening.XmlBytes),
            "IIT bridge must round-trip exact payload bytes through facade");
    }

    static void Require(bool condition, string message)
    {
        // The prefix marks failures raised by this suite's own checks.
        if (!condition)
            throw new InvalidOperationException(
                "PRRO v0.4 self-test failed: " + message);
    }
}
