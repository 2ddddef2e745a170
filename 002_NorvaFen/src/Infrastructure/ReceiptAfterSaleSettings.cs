/*
 * Lists modes for receipts after a sale and the outcomes of dispatching one.
 */
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public enum ReceiptAfterSaleMode { Off, Ask, Automatic }
    public enum ReceiptDispatchResult { Off, Declined, Printed, Cancelled, AlreadyHandled }
}
