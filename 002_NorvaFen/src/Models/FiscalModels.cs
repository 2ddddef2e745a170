using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class FiscalProfile { }
    public sealed class FiscalLegPlan { }
    public sealed class FiscalRoutingSnapshot { }
    public sealed class FiscalRoutingPlan { }
    public sealed class FiscalRoutingRule { }
    public sealed class FiscalRoutingInputLine { }
    public sealed class FiscalPaymentAllocation { }
    public sealed class LegalEntityRecord { }
    public sealed class PrroReconciliationCaseRow { }
    public sealed class PrroReconciliationEvidence { }
    public sealed class PrroReconciliationEventRow { }
    public sealed class PrroReconciliationSnapshot { }
    public sealed class PrroTransportHandoffSnapshot { }
}
