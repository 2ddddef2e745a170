/*
 * Small lookups and writes for the optional modules, each opening its own connection per call.
 * FindBestPromotion builds a throwaway sale line, fills its category and minimum price from
 * products when no category was given, and runs PromotionCalculator on the loaded promotions and
 * the customer's group. It then turns the line discount into a per-unit price. Customer groups
 * live in a groups table and a membership table, and AssignCustomerGroup keeps at most one
 * membership row per customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// The optional modules' small lookups on top of their own repositories: bonus balance,
    /// the promotion a line would get, customer groups and the label print log.
    /// </summary>
    public sealed class OptionalModulesRepository
    {
        /// <summary>
        /// Calls LoyaltyProgramRepository.Balance on a fresh connection with no transaction.
        /// </summary>
        public decimal GetLoyaltyBalance(long customerId)
        {
            using (var connection = Database.OpenConnection())
                return LoyaltyProgramRepository.Balance(connection, null, customerId);
        }

        /// <summary>The promotion the cart would give one line, by the same rules the sale applies; null when none applies.</summary>
        public PromotionResult FindBestPromotion(long productId, long? categoryId, decimal quantity, decimal unitPrice, long? customerId, string promoCode)
        {
            var item = new SaleItem { ProductId = productId, CategoryId = categoryId, Quantity = quantity, UnitPrice = unitPrice };
            // Both product lookups run only when the caller gave no category.
            if (categoryId == null)
                using (var connection = Database.OpenConnection())
                {
                    object category = Sql.Scalar(connection, null, "SELECT category_id FROM products WHERE id=@p;", "@p", productId);
                    // A null scalar means the product has no category, and the line is then
                    // matched without one.
                    item.CategoryId = category == null ? (long?)null : Convert.ToInt64(category);
                    item.MinimumPrice = Sql.Dec(Sql.Scalar(connection, null, "SELECT minimum_price FROM products WHERE id=@p;", "@p", productId));
                }
            // Promotions are reloaded on every call, the customer's group is read on a separate
            // connection, and today's date decides which promotions are valid.
            PromotionCalculator.Apply(item, new PromotionManagementRepository().Load(), customerId.HasValue ? GetCustomerGroupId(customerId.Value) : null, promoCode, DateTime.Today);
            if (!item.PromotionId.HasValue) return null;
            // Spreads the line discount over the quantity: price 100, quantity 4 and discount 40
            // give 100 - 10 = 90 before Money rounding. A quantity of 0 returns the plain unit
            // price, which keeps the division from dividing by zero.
            return new PromotionResult { PromotionId = item.PromotionId.Value, PromotionName = item.PromotionName, DiscountAmount = item.PromotionDiscountAmount,
                FinalUnitPrice = quantity == 0 ? unitPrice : PromotionCalculator.Money(unitPrice - item.PromotionDiscountAmount / quantity) };
        }

        public List<CustomerGroup> GetCustomerGroups()
        {
            var result = new List<CustomerGroup>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, "SELECT id,name,is_active FROM customer_groups ORDER BY name COLLATE NOCASE;"))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) result.Add(new CustomerGroup { Id = reader.GetInt64(0), Name = reader.GetString(1), IsActive = reader.GetInt64(2) == 1 });
            return result;
        }

        public long? GetCustomerGroupId(long customerId)
        {
            using (var connection = Database.OpenConnection())
            {
                // Only the first row is read; AssignCustomerGroup keeps one row per customer.
                object id = Sql.Scalar(connection, null, "SELECT customer_group_id FROM customer_group_members WHERE customer_id=@c;", "@c", customerId);
                return id == null ? (long?)null : Convert.ToInt64(id);
            }
        }

        public long SaveCustomerGroup(CustomerGroup group, long userId)
        {
            // A null group yields an empty name, so it is rejected here before group.Id is read.
            string name = (group?.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву групи."));
            using (var connection = Database.OpenConnection())
            {
                // An Id of 0 marks a new group; the insert's id is written back into the object
                // and returned.
                if (group.Id == 0) return group.Id = Sql.Insert(connection, null, "INSERT INTO customer_groups(name,is_active) VALUES(@n,@a)", "@n", name, "@a", group.IsActive);
                Sql.Execute(connection, null, "UPDATE customer_groups SET name=@n,is_active=@a WHERE id=@id;", "@n", name, "@a", group.IsActive, "@id", group.Id);
                return group.Id;
            }
        }

        /// <summary>Puts a customer into one group, or out of every group when the group is null.</summary>
        public void AssignCustomerGroup(long customerId, long? groupId, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Deleting before inserting, in one transaction, keeps a customer in at most one
                // group. A group id of 0 or less is treated like null.
                Sql.Execute(connection, tx, "DELETE FROM customer_group_members WHERE customer_id=@c;", "@c", customerId);
                if (groupId.HasValue && groupId.Value > 0)
                    Sql.Execute(connection, tx, "INSERT INTO customer_group_members(customer_group_id,customer_id) VALUES(@g,@c);", "@g", groupId, "@c", customerId);
                tx.Commit();
            }
        }

        /// <summary>
        /// Writes one row per print request, with copies as a count and the price as printed.
        /// </summary>
        public void LogLabelPrint(long productId, int copies, decimal price, string layout, long userId)
        {
            using (var connection = Database.OpenConnection())
                Sql.Execute(connection, null, "INSERT INTO label_print_log(product_id,copies,price,layout,user_id,printed_at) VALUES(@p,@c,@price,@l,@u,@now);",
                    "@p", productId, "@c", copies, "@price", price, "@l", layout, "@u", userId, "@now", Sql.Now());
        }
    }
}
