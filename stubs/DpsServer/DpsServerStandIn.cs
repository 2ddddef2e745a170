// STAND-IN (stubs/DpsServer): the tax service's PRRO gRPC endpoint is a server that cannot be had
// here. This small working replacement serves the ChkIncomeService contract (chk.proto) on a
// loopback port with plain gRPC; the shop reaches it through the setting
// NORVAFEN_DPS_TEST_ENDPOINT. It holds the registers added to it (AddRegister: fiscal number and
// the registration details infoRro reports) and refuses any other fiscal number. Per register: the
// open-shift document (local number 0) opens the shift, each further document must carry the next
// local number, a sale needs an open shift. The read calls (lastChk, statusRro, infoRro) take the
// fiscal number from the signed container in rro_fn_sign and answer from that register's state.
// It cannot check qualified signatures: it reads the container's signed content without
// verifying the signer, and requires a non-empty signed container on documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;
using Com.Programika.Rro.Ws.Chk;
using Google.Protobuf;
using Grpc.Core;
using Status = Com.Programika.Rro.Ws.Chk.Status;

namespace NorvaFen.Stubs
{
    public sealed class DpsServerStandIn : IDisposable
    {
        private readonly Server _server;
        private readonly Service _service = new Service();

        public DpsServerStandIn()
        {
            _server = new Server
            {
                Services = { ChkIncomeService.BindService(_service) },
                Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) }
            };
            _server.Start();
        }

        public string Endpoint => "127.0.0.1:" + _server.Ports.First().BoundPort;
        public int Accepted => _service.Accepted;

        /// <summary>Registers a PRRO; infoRro reports these details (status, shift state aside).</summary>
        public void AddRegister(string fiscalNumber, InfoRroResponse registration) => _service.Add(fiscalNumber, registration);

        public void Dispose()
        {
            _server.ShutdownAsync().Wait();
        }

        private sealed class Register
        {
            public InfoRroResponse Registration;
            public bool ShiftOpen;
            public int NextLocalNumber;
            public CheckResponse Last = new CheckResponse { Status = Status.Ok };
        }

        private sealed class Service : ChkIncomeService.ChkIncomeServiceBase
        {
            private readonly object _sync = new object();
            private readonly Dictionary<string, Register> _registers = new Dictionary<string, Register>(StringComparer.Ordinal);

            public int Accepted { get; private set; }

            public void Add(string fiscalNumber, InfoRroResponse registration)
            {
                if (string.IsNullOrWhiteSpace(fiscalNumber)) throw new ArgumentException("Fiscal number is empty.", nameof(fiscalNumber));
                lock (_sync) _registers[fiscalNumber.Trim()] = new Register { Registration = registration.Clone() };
            }

            public override Task<CheckResponse> sendChkV2(Check request, ServerCallContext context)
            {
                lock (_sync) return Task.FromResult(Receive(request));
            }

            public override Task<CheckResponse> ping(Check request, ServerCallContext context)
            {
                if (request.LocalNumber != int.MaxValue) return Task.FromResult(Refuse(Status.ErrorCheck, "ping needs local_number 0x7FFFFFFF"));
                return Task.FromResult(new CheckResponse { Id = "ping", Status = Status.Ok });
            }

            public override Task<CheckResponse> lastChk(CheckRequest request, ServerCallContext context)
            {
                lock (_sync)
                {
                    var (register, status, error) = Find(request.RroFnSign);
                    return Task.FromResult(register == null ? Refuse(status, error) : register.Last);
                }
            }

            public override Task<StatusRroResponse> statusRro(CheckRequest request, ServerCallContext context)
            {
                lock (_sync)
                {
                    var (register, status, error) = Find(request.RroFnSign);
                    return Task.FromResult(register == null
                        ? new StatusRroResponse { Status = status, ErrorMessage = error }
                        : new StatusRroResponse { Status = Status.Ok, OpenShift = register.ShiftOpen, Online = register.Registration.Online, LastSigner = register.Registration.LastSigner });
                }
            }

            public override Task<InfoRroResponse> infoRro(CheckRequest request, ServerCallContext context)
            {
                lock (_sync)
                {
                    var (register, status, error) = Find(request.RroFnSign);
                    if (register == null) return Task.FromResult(new InfoRroResponse { Status = status, ErrorMessage = error });
                    InfoRroResponse info = register.Registration.Clone();
                    info.Status = Status.Ok;
                    info.OpenShift = register.ShiftOpen;
                    return Task.FromResult(info);
                }
            }

            /// <summary>The register named by the fiscal number inside the signed container.</summary>
            private (Register register, Status status, string error) Find(ByteString signedFiscalNumber)
            {
                if (signedFiscalNumber.IsEmpty) return (null, Status.ErrorVerify, "empty rro_fn_sign");
                string fiscalNumber;
                try
                {
                    var container = new SignedCms();
                    container.Decode(signedFiscalNumber.ToByteArray());
                    fiscalNumber = Encoding.ASCII.GetString(container.ContentInfo.Content).Trim();
                }
                catch (CryptographicException) { return (null, Status.ErrorVerify, "rro_fn_sign is not a signed container"); }
                return _registers.TryGetValue(fiscalNumber, out var register)
                    ? (register, Status.Ok, null)
                    : (null, Status.ErrorNotRegisteredRro, "unknown register " + fiscalNumber);
            }

            private CheckResponse Receive(Check check)
            {
                if (!_registers.TryGetValue(check.RroFn, out var register)) return Refuse(Status.ErrorNotRegisteredRro, "unknown register " + check.RroFn);
                if (check.CheckSign.IsEmpty) return Refuse(Status.ErrorVerify, "empty signed container");
                if (check.CheckType == Check.Types.Type.Unknown) return Refuse(Status.ErrorType, "unknown document type");
                if (check.LocalNumber == 0)
                {
                    if (register.ShiftOpen) return Refuse(Status.ErrorCheck, "shift already open");
                    register.ShiftOpen = true;
                    register.NextLocalNumber = 0;
                }
                else if (!register.ShiftOpen) return Refuse(Status.ErrorNotOpenShift, "shift is not open");
                if (check.LocalNumber != register.NextLocalNumber) return Refuse(Status.ErrorCheck, "expected local number " + register.NextLocalNumber);
                register.NextLocalNumber++;
                Accepted++;
                string id = "DPS-" + check.RroFn + "-" + check.LocalNumber;
                register.Last = new CheckResponse
                {
                    Id = id,
                    Status = Status.Ok,
                    IdSign = ByteString.CopyFrom(Encoding.ASCII.GetBytes(id)),
                    DataSign = check.CheckSign
                };
                return register.Last;
            }

            private static CheckResponse Refuse(Status status, string message)
            {
                return new CheckResponse { Status = status, ErrorMessage = message };
            }
        }
    }
}
