// Stand-in for the NorvaFen activation (licence) server, which can't be had here. It listens on
// loopback and refuses every activation request: it issues no trial and no licence, so the
// program stays behind its trial rules.
using System.Collections.Generic;
using System.Net;

namespace NorvaFen.StandIns
{
    public sealed class LicenseServerStandIn : LoopbackStandIn
    {
        public int Refused { get; private set; }

        protected override void Handle(HttpListenerContext context)
        {
            ReadText(context.Request);
            Refused++;
            Json(context, 403, new Dictionary<string, object> { { "error", "Активацію відхилено: сервер ліцензій недоступний для цієї збірки." } });
        }
    }
}
