/*
 * Builds a SQL WHERE clause that limits reads to one warehouse and a set of product ids, which are
 * checked and formatted once when the object is created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Data
{
    internal sealed class BatchReadScope
    {
        private readonly string _products;
        private readonly string _warehouse;
        public BatchReadScope(long warehouse, IEnumerable<long> products)
        {
            if (warehouse <= 0) throw new ArgumentOutOfRangeException("warehouse");
            // Drops duplicates and sorts the ids, so {5,3,5} becomes "3,5".
            var ids = products.Distinct().OrderBy(x => x).ToArray();
            if (ids.Any(x => x <= 0)) throw new ArgumentOutOfRangeException("products");
            _warehouse = warehouse.ToString(CultureInfo.InvariantCulture);
            _products = string.Join(",", ids.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }
        public string Products(string prefix)
        {
            // An empty set gives the literal 0, without the prefix, instead of an IN list.
            return _products.Length == 0 ? "0" : prefix + "product_id IN (" + _products + ")";
        }
        public string Where(string prefix = "")
        {
            // With warehouse 7, products {5,3} and prefix "p.", this gives " WHERE p.product_id IN
            // (3,5) AND p.warehouse_id=7".
            return " WHERE " + Products(prefix) + " AND " + prefix + "warehouse_id=" + _warehouse;
        }
    }
}
