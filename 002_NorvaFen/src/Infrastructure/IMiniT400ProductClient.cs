/*
 * Defines a synchronous, disposable client for a device's product table: status, an error mask,
 * reads by numeric code range, and product writes with UAH price, barcode, weighing flag, tax and
 * department numbers.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal interface IMiniT400ProductClient:IDisposable
    {
        MiniT400Status GetStatus();
        uint GetMonitorErrorMask();
        List<MiniT400Product> ReadProducts(uint fromCode,uint toCode);
        void UpsertProduct(uint code,string name,decimal priceUah,ulong barcode,bool weighted,int taxNumber,int department,bool disableQuantityAccounting);
        void UpdateExistingProductForNorvafen(MiniT400Product existing,decimal priceUah,bool weighted,int taxNumber);
    }
}
