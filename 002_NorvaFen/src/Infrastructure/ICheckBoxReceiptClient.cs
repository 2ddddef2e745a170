/*
 * Contract for fiscalizing sale and return receipts asynchronously, each by receipt id and
 * payload.
 */
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface ICheckBoxReceiptClient
    {
        Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string receiptId,object payload);
        Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string receiptId,object payload);
    }
}
