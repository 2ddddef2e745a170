// STAND-IN (stubs/DpsServer): the tax service's PRRO gRPC endpoint is a server that cannot be had
// here. This small working replacement serves the ChkIncomeService contract (chk.proto) on a
// loopback port with plain gRPC; the shop reaches it through the setting
// NORVAFEN_DPS_TEST_ENDPOINT. It keeps one registered register: the open-shift document (local
// number 0) opens the shift, each further document must carry the next local number, a sale
// needs an open shift, and a register it does not know is refused. It cannot check qualified
// signatures; it requires a non-empty signed container.
using System;
using System.Linq;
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
        private readonly Service _service;

        public DpsServerStandIn(string fiscalNumber)
        {
            _service = new Service(fiscalNumber);
            _server = new Server
            {
                Services = { ChkIncomeService.BindService(_service) },
                Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) }
            };
            _server.Start();
        }

        public string Endpoint => "127.0.0.1:" + _server.Ports.First().BoundPort;
        public bool ShiftOpen => _service.ShiftOpen;
        public int Accepted => _service.Accepted;

        public void Dispose()
        {
            _server.ShutdownAsync().Wait();
        }

        private sealed class Service : ChkIncomeService.ChkIncomeServiceBase
        {
            private readonly object _sync = new object();
            private readonly string _fiscalNumber;
            private int _nextLocalNumber;
            private CheckResponse _last = new CheckResponse { Status = Status.Ok };

            public Service(string fiscalNumber)
            {
                _fiscalNumber = fiscalNumber;
            }

            public bool ShiftOpen { get; private set; }
            public int Accepted { get; private set; }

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
                lock (_sync) return Task.FromResult(request.RroFnSign.IsEmpty ? Refuse(Status.ErrorVerify, "empty rro_fn_sign") : _last);
            }

            public override Task<StatusRroResponse> statusRro(CheckRequest request, ServerCallContext context)
            {
                lock (_sync)
                    return Task.FromResult(request.RroFnSign.IsEmpty
                        ? new StatusRroResponse { Status = Status.ErrorVerify, ErrorMessage = "empty rro_fn_sign" }
                        : new StatusRroResponse { Status = Status.Ok, OpenShift = ShiftOpen, Online = true, LastSigner = "stand-in" });
            }

            public override Task<InfoRroResponse> infoRro(CheckRequest request, ServerCallContext context)
            {
                lock (_sync)
                    return Task.FromResult(new InfoRroResponse
                    {
                        Status = Status.Ok, StatusRro = 1, OpenShift = ShiftOpen, Online = true, LastSigner = "stand-in",
                        Name = "ПРРО stand-in", NameTo = "Магазин", Addr = "loopback", OfflineAllowed = true, AddNum = 0,
                        Tins = "1234567890", Lnum = 1, NamePay = "Платник", Operators = { new Operator { Serial = "stand-in", Status = 1, Senior = true, Isname = "Касир" } }
                    });
            }

            private CheckResponse Receive(Check check)
            {
                if (check.RroFn != _fiscalNumber) return Refuse(Status.ErrorNotRegisteredRro, "unknown register " + check.RroFn);
                if (check.CheckSign.IsEmpty) return Refuse(Status.ErrorVerify, "empty signed container");
                if (check.CheckType == Check.Types.Type.Unknown) return Refuse(Status.ErrorType, "unknown document type");
                if (check.LocalNumber == 0)
                {
                    if (ShiftOpen) return Refuse(Status.ErrorCheck, "shift already open");
                    ShiftOpen = true;
                    _nextLocalNumber = 0;
                }
                else if (!ShiftOpen) return Refuse(Status.ErrorNotOpenShift, "shift is not open");
                if (check.LocalNumber != _nextLocalNumber) return Refuse(Status.ErrorCheck, "expected local number " + _nextLocalNumber);
                _nextLocalNumber++;
                Accepted++;
                string id = "DPS-" + _fiscalNumber + "-" + check.LocalNumber;
                _last = new CheckResponse
                {
                    Id = id,
                    Status = Status.Ok,
                    IdSign = ByteString.CopyFrom(Encoding.ASCII.GetBytes(id)),
                    DataSign = check.CheckSign
                };
                return _last;
            }

            private static CheckResponse Refuse(Status status, string message)
            {
                return new CheckResponse { Status = status, ErrorMessage = message };
            }
        }
    }
}
