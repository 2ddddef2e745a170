using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// The sample receipt the designer fills its fields from when no sale is given; nothing is
    /// read from or written to the database.
    /// </summary>
    public static class ReceiptDemoData
    {
        public static MerchandiseReceipt Create()
        {
            var sale = new Sale { Id = 1, Number = "DEMO-0001", Status = "Posted", CreatedAt = DateTime.Now, CreatedByName = "Касир", CustomerName = "Покупець", TotalAmount = 278, DiscountAmount = 12 };
            sale.Items.Add(new SaleItem { ProductName = "Кава мелена 250 г", InternalCode = "1001", Sku = "CF-250", UnitName = "шт", Quantity = 2, UnitPrice = 120, DiscountAmount = 12, LineTotal = 228 });
            sale.Items.Add(new SaleItem { ProductName = "Цукор", InternalCode = "1002", Sku = "SG-1", UnitName = "кг", Quantity = 1.25m, UnitPrice = 40, LineTotal = 50 });
            sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = 278 });
            return MerchandiseReceipt.Capture(sale);
        }
    }
}
