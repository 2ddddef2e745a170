/*
 * Reads the fiscal leg that an original sale item was registered under, and stores a return's
 * fiscal routing plan (legs, their items and payment splits) in SQLite. FindOriginalLegBySaleItem
 * joins leg item, leg, fiscal profile and legal entity, preferring values snapshotted on the leg
 * over the profile's current values, and rejects ambiguous matches. SavePlan validates the plan,
 * then in one write transaction checks that no leg of the return has left the Planned status,
 * deletes the return's existing legs and inserts every leg with its items and payments. Decimal
 * amounts are written as invariant-culture strings through ToDb.
 */
using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class FiscalReturnRoutingRepository
    {
        /// <summary>
        /// Returns null when the sale item has no fiscal leg item, and throws when it has more than
        /// one, so a caller never gets one leg picked arbitrarily. The enabled and active flags
        /// come from the current profile and entity rows, not from snapshots.
        /// </summary>
        public OriginalFiscalLegLookup FindOriginalLegBySaleItem(long saleItemId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // LIMIT 2 is enough to tell one match from several without reading every row. The
                // legal entity is joined on the snapshotted id when present, so a leg stays tied
                // to the entity it was registered with even if the profile's entity changed later.
                // Config key and fiscal number fall back to an empty string, so GetString never
                // meets NULL in those columns.
                cmd.CommandText = @"
SELECT fsl.id,fsli.id,fp.id,fp.name,
       COALESCE(fsl.legal_entity_id_snapshot,le.id),le.name,
       COALESCE(fsl.provider_type_snapshot,fp.provider_type),
       COALESCE(fsl.provider_config_key_snapshot,fp.provider_config_key,''),
       COALESCE(fsl.fiscal_number_snapshot,fp.fiscal_number,''),fp.is_enabled,le.is_active
FROM fiscal_sale_leg_items fsli
JOIN fiscal_sale_legs fsl ON fsl.id=fsli.leg_id
JOIN fiscal_profiles fp ON fp.id=fsl.fiscal_profile_id
JOIN legal_entities le ON le.id=COALESCE(fsl.legal_entity_id_snapshot,fp.legal_entity_id)
WHERE fsli.sale_item_id=@saleItem
LIMIT 2;";
                cmd.Parameters.AddWithValue("@saleItem", saleItemId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    // No row means the item was never routed to a fiscal leg.
                    if (!r.Read()) return null;
                    OriginalFiscalLegLookup x = new OriginalFiscalLegLookup();
                    x.OriginalSaleLegId = r.GetInt64(0);
                    x.OriginalSaleLegItemId = r.GetInt64(1);
                    x.FiscalProfileId = r.GetInt64(2);
                    x.FiscalProfileName = r.GetString(3);
                    x.LegalEntityId = r.GetInt64(4);
                    x.LegalEntityName = r.GetString(5);
                    x.ProviderType = r.GetString(6);
                    x.ProviderConfigKey = r.GetString(7);
                    x.FiscalNumber = r.GetString(8);
                    x.ProfileIsEnabled = r.GetInt64(9) != 0L;
                    x.LegalEntityIsActive = r.GetInt64(10) != 0L;
                    // A second row means the sale item is linked to more than one fiscal leg.
                    if (r.Read())
                        throw new InvalidOperationException("Для позиції початкового продажу знайдено більше однієї фіскальної частини. Потрібна ручна перевірка.");
                    return x;
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole plan for plan.ReturnId. Saving the same plan twice replaces the leg
        /// rows rather than adding a second copy, as long as every existing leg is still Planned.
        /// </summary>
        public void SavePlan(FiscalReturnRoutingPlan plan)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (!plan.IsValid) throw new InvalidOperationException("Не можна зберегти невалідний фіскальний план повернення.");
            if (plan.ReturnId <= 0L) throw new InvalidOperationException("Фіскальний план повернення не має return_id.");

            // The check, the delete and all inserts share one transaction. An exception before
            // Commit disposes it uncommitted, which rolls back and leaves the previous plan in
            // place.
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT COUNT(*) FROM fiscal_return_legs WHERE return_id=@id AND status<>'Planned';";
                    cmd.Parameters.AddWithValue("@id", plan.ReturnId);
                    long started = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // Example: one existing leg with status 'Sent' gives started = 1, so the
                    // method throws before anything is deleted.
                    if (started > 0L) throw new InvalidOperationException("Фіскальний план повернення вже почав виконуватися. Автоматична перебудова заборонена.");
                }

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM fiscal_return_legs WHERE return_id=@id;";
                    cmd.Parameters.AddWithValue("@id", plan.ReturnId);
                    cmd.ExecuteNonQuery();
                }

                // One ISO 8601 round-trip UTC timestamp serves as created_at and updated_at for
                // every leg in this save.
                string now = DateTime.UtcNow.ToString("o");
                foreach (FiscalReturnLegPlan legPlan in plan.Legs)
                {
                    long legId;
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // last_insert_rowid() runs in the same command and connection, so it
                        // returns the id of the leg just inserted. That id is the foreign key for
                        // the leg's items and payments.
                        cmd.CommandText = @"
INSERT INTO fiscal_return_legs(
 return_id,original_sale_leg_id,fiscal_profile_id,legal_entity_id_snapshot,provider_type_snapshot,provider_config_key_snapshot,fiscal_number_snapshot,
 ordinal,amount,status,created_at,updated_at)
VALUES(@return,@original,@profile,@entity,@provider,@config,@fiscal,@ordinal,@amount,'Planned',@now,@now);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@return", plan.ReturnId);
                        cmd.Parameters.AddWithValue("@original", legPlan.OriginalSaleLegId);
                        cmd.Parameters.AddWithValue("@profile", legPlan.FiscalProfileId);
                        cmd.Parameters.AddWithValue("@entity", legPlan.LegalEntityId);
                        // A null provider type is stored as this default value.
                        cmd.Parameters.AddWithValue("@provider", legPlan.ProviderType ?? "NorvaFenPRRO");
                        // Blank or whitespace-only values are stored as NULL. The lookup query
                        // reads such NULLs back as empty strings.
                        cmd.Parameters.AddWithValue("@config", string.IsNullOrWhiteSpace(legPlan.ProviderConfigKey) ? (object)DBNull.Value : legPlan.ProviderConfigKey);
                        cmd.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(legPlan.FiscalNumber) ? (object)DBNull.Value : legPlan.FiscalNumber);
                        cmd.Parameters.AddWithValue("@ordinal", legPlan.Ordinal);
                        cmd.Parameters.AddWithValue("@amount", ToDb(legPlan.TotalAmount));
                        cmd.Parameters.AddWithValue("@now", now);
                        legId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }

                    foreach (FiscalReturnLegItemPlan item in legPlan.Items)
                    {
                        using (SqliteCommand cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
INSERT INTO fiscal_return_leg_items(return_leg_id,sale_return_item_id,sale_item_id,original_sale_leg_item_id,product_id,quantity,unit_price,discount_amount,line_total)
VALUES(@leg,@returnItem,@saleItem,@originalItem,@product,@qty,@price,@discount,@total);";
                            cmd.Parameters.AddWithValue("@leg", legId);
                            cmd.Parameters.AddWithValue("@returnItem", item.SaleReturnItemId);
                            cmd.Parameters.AddWithValue("@saleItem", item.SaleItemId);
                            cmd.Parameters.AddWithValue("@originalItem", item.OriginalSaleLegItemId);
                            cmd.Parameters.AddWithValue("@product", item.ProductId);
                            cmd.Parameters.AddWithValue("@qty", ToDb(item.Quantity));
                            cmd.Parameters.AddWithValue("@price", ToDb(item.UnitPrice));
                            cmd.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                            cmd.Parameters.AddWithValue("@total", ToDb(item.LineTotal));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // A null payment type is stored as an empty string, not as NULL.
                    foreach (FiscalPaymentAllocation p in legPlan.Payments)
                    {
                        using (SqliteCommand cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "INSERT INTO fiscal_return_leg_payments(return_leg_id,payment_type,amount) VALUES(@leg,@type,@amount);";
                            cmd.Parameters.AddWithValue("@leg", legId);
                            cmd.Parameters.AddWithValue("@type", p.PaymentType ?? string.Empty);
                            cmd.Parameters.AddWithValue("@amount", ToDb(p.Amount));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                tx.Commit();
            }
        }

        private static string ToDb(decimal value)
        {
            // Writes up to 28 fractional digits, drops trailing zeros and always uses a dot as the
            // decimal separator, whatever the current culture. For example, 12.50m becomes "12.5"
            // and 3m becomes "3".
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }
    }
}
