/*
 * Publishes Accounting outbox events to an Internet relay as encrypted batches, at most one batch
 * per RunOnceAsync call. Each run first asks the relay for its source state: identity, overall
 * cursor and one cursor per active grant. It then either re-uploads a batch left in the local
 * pending file, or reads the next outbox slice from the database, encrypts it for the grants whose
 * cursor equals the lowest one, saves it as pending and uploads it. The pending file is the only
 * state kept between runs. It is written before the POST and deleted only after a confirmed accept
 * or a grant_inactive rejection, so a crash or failed upload replays the same ciphertext. All HTTP
 * goes through one static HttpClient with capped request and response sizes, and AssertContract
 * exercises recipient selection, the opt-in gate, wire casing and the pending round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingInternetRelayPublisher
    {
        /// <summary>
        /// Maximum number of outbox events requested from ReadBatch in one run.
        /// </summary>
        private const int BatchSize = 200;
        /// <summary>
        /// A 2 MiB cap applied to the serializer's MaxJsonLength, to the wire JSON before the POST,
        /// and to the pending file when it is saved and when it is loaded.
        /// </summary>
        private const int MaximumRequestBytes = 2 * 1024 * 1024;
        /// <summary>
        /// A 64 KiB cap on response bodies, enforced through Content-Length, by counting streamed
        /// bytes, and as the client's buffer size.
        /// </summary>
        private const int MaximumResponseBytes = 64 * 1024;
        /// <summary>
        /// Static, so every publisher instance shares one handler and connection pool.
        /// </summary>
        private static readonly HttpClient Client = CreateHttpClient();
        private readonly AccountingConnectorDataSource _source = new AccountingConnectorDataSource();
        private readonly AccountingInternetPairingClient _pairing = new AccountingInternetPairingClient();
        private readonly CloudSyncSettingsService _cloud = new CloudSyncSettingsService();
        private readonly NetworkIdentityService _identity = new NetworkIdentityService();
        /// <summary>
        /// This serializer handles responses and the pending file, so the pending file uses the C#
        /// property names, while uploads go through SerializeWire with camelCase keys.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumRequestBytes, RecursionLimit = 64 };

        public async Task<AccountingInternetRelayPublishResult> RunOnceAsync(AccountingConnectorConfiguration configuration, CancellationToken cancellationToken)
        {
            // The disabled gate returns before validation, secrets or any network call, so a
            // default configuration can be passed here without throwing.
            if (!AccountingInternetRelayFeature.CompiledEnabled || configuration == null || !configuration.InternetRelayEnabled)
            {
                return new AccountingInternetRelayPublishResult
                {
                    Enabled = false,
                    Message = "Internet relay вимкнений."
                };
            }
            // Validation and the connector switch are checked only once the relay is opted in;
            // each failure throws rather than returning a result.
            configuration.DemandValid();
            if (!configuration.Enabled) throw new InvalidOperationException("Accounting Connector вимкнений.");

            // Token and device id are checked before any request, and each throws when this PC is
            // not paired.
            string token = DemandDeviceToken();
            string deviceId = DemandDeviceId();
            // Source state is fetched even when a pending batch exists, so a relay reporting
            // another identity stops the run before anything is replayed.
            SourceStateWire state = await ReadSourceStateAsync(configuration, token, deviceId, cancellationToken)
                .ConfigureAwait(false);

            // A pending batch is uploaded unchanged and no new batch is built in the same run, so
            // a new slice is never read until the earlier one is confirmed or discarded.
            AccountingRelayEncryptedBatch pending = LoadPending(configuration);
            if (pending != null)
            {
                return await UploadPendingAsync(pending, token, deviceId, cancellationToken).ConfigureAwait(false);
            }

            AccountingConnectorProbe probe = _source.Probe(configuration.DatabasePath);
            DemandIdentity(configuration, probe, state);
            // The relay cursor can never exceed the highest local outbox id. For example, a relay
            // at 500 with an outbox max of 300 means this database is behind what was already
            // published.
            if (state.latestCursor > probe.OutboxMaxId)
            {
                throw new InvalidOperationException("Курсор Internet relay випереджає локальний outbox. " +
                    "Можлива заміна або відновлення старої бази.");
            }

            // Only active grants for this source installation and this gateway are kept; SameGuid
            // rejects unparsable or empty ids, so such grants drop out.
            List<AccountingInternetGrantSummary> activeGrants = (await _pairing.ListGrantsAsync(cancellationToken)
                    .ConfigureAwait(false))
                .Where(item => item != null
                               && item.Active
                               && SameGuid(item.SourceInstallationId, configuration.SourceInstallationId.ToString("D"))
                               && SameGuid(item.GatewayInstanceId, configuration.GatewayInstanceId))
                .ToList();
            // Comparing with the relay's activeGrantCount catches a grant added or revoked between
            // the two requests; the run throws and is retried later.
            if (activeGrants.Count != state.activeGrantCount)
            {
                throw new InvalidOperationException("Список підключених бухгалтерських ПК змінився під час синхронізації. Спроба буде повторена.");
            }
            // With no grant there is nobody to encrypt for, so nothing is read from the database
            // and the cursor is reported unchanged.
            if (activeGrants.Count == 0)
            {
                return new AccountingInternetRelayPublishResult
                {
                    Enabled = true,
                    CursorBefore = state.latestCursor,
                    CursorAfter = state.latestCursor,
                    Message = "Немає активного бухгалтерського ПК для Internet relay."
                };
            }
            // This limit of 20 recipients per batch is stricter than the 0..100 range accepted for
            // activeGrantCount in ReadSourceStateAsync.
            if (activeGrants.Count > 20)
            {
                throw new InvalidOperationException("До одного пакета можна безпечно прив’язати не більше 20 бухгалтерських ПК.");
            }

            // grantCursors is not empty here, because its count equals activeGrantCount, which
            // equals activeGrants.Count and is above zero, so Min cannot throw. The batch starts
            // at the furthest-behind grant: with cursors 200 and 0, nextCursor is 0, only the
            // grant at 0 receives it, and the grant at 200 waits until both are level.
            long nextCursor = state.grantCursors.Min(item => item.latestCursor);
            List<AccountingInternetGrantSummary> recipients = SelectRecipients(activeGrants, state.grantCursors, nextCursor);
            // The slice starts at the chosen cursor and holds at most BatchSize events.
            AccountingConnectorBatch batch = _source.ReadBatch(configuration.DatabasePath, nextCursor, BatchSize);
            // The batch is checked against the configured source and store before counterparties
            // are added and before anything is encrypted.
            DemandBatchIdentity(configuration, batch);
            batch.Counterparties = _source.ReadRelayCounterparties(configuration.DatabasePath, batch);
            // Equal cursors mean no events after nextCursor, so nothing is encrypted, saved or
            // uploaded.
            if (batch.CursorAfter == batch.CursorBefore)
            {
                return new AccountingInternetRelayPublishResult
                {
                    Enabled = true,
                    CursorBefore = batch.CursorBefore,
                    CursorAfter = batch.CursorAfter,
                    Message = "Нових Accounting подій немає."
                };
            }

            // Wrapped keys are produced only for the selected recipients, and the envelope is
            // bound to this gateway's id.
            AccountingRelayEncryptedBatch encrypted = AccountingInternetRelayCrypto.Encrypt(
                batch,
                configuration.GatewayInstanceId,
                recipients);
            // Saved before the upload, so a crash or HTTP failure leaves this exact envelope, with
            // its batch id, for the next run instead of a fresh encryption.
            SavePending(encrypted);
            return await UploadPendingAsync(encrypted, token, deviceId, cancellationToken).ConfigureAwait(false);
        }

        internal static void AssertContract()
        {
            // Two grants, one already at cursor 200 and one at 0, model a client that joined
            // later.
            string legacyGrant = Guid.NewGuid().ToString("D");
            string lateGrant = Guid.NewGuid().ToString("D");
            List<AccountingInternetGrantSummary> grants = new List<AccountingInternetGrantSummary>
            {
                new AccountingInternetGrantSummary { GrantId = legacyGrant },
                new AccountingInternetGrantSummary { GrantId = lateGrant }
            };
            List<GrantCursorWire> cursors = new List<GrantCursorWire>
            {
                new GrantCursorWire { grantId = legacyGrant, latestCursor = 200 },
                new GrantCursorWire { grantId = lateGrant, latestCursor = 0 }
            };
            // With nextCursor 0, only the grant at cursor 0 may receive the batch.
            List<AccountingInternetGrantSummary> lagging = SelectRecipients(grants, cursors, 0);
            if (lagging.Count != 1 || lagging[0].GrantId != lateGrant)
            {
                throw new InvalidOperationException("Late Accounting client did not start its history independently.");
            }
            // Once both cursors are 200, both grants must be recipients of the same batch.
            cursors[1].latestCursor = 200;
            List<AccountingInternetGrantSummary> caughtUp = SelectRecipients(grants, cursors, 200);
            if (caughtUp.Count != 2)
            {
                throw new InvalidOperationException("Caught-up Accounting clients cannot share the next encrypted batch.");
            }

            // A default configuration is run synchronously, and the result must show the disabled
            // gate path, with Enabled and Published both false.
            AccountingInternetRelayPublishResult offState = new AccountingInternetRelayPublisher().RunOnceAsync(
                    new AccountingConnectorConfiguration(),
                    CancellationToken.None)
                .GetAwaiter().GetResult();
            if (offState.Enabled || offState.Published || !offState.Message.Contains("вимкнений"))
            {
                throw new InvalidOperationException("Accounting Internet relay opt-in gate failed.");
            }

            // Synthetic byte arrays of 16, 16, 32 and 384 bytes filled with counting patterns
            // populate the envelope fields.
            byte[] iv = new byte[16];
            byte[] ciphertext = new byte[16];
            for (int offset = 0; offset < ciphertext.Length; offset++) ciphertext[offset] = (byte)(offset + 1);
            byte[] mac = new byte[32];
            for (int offset = 0; offset < mac.Length; offset++) mac[offset] = (byte)(offset + 17);
            byte[] wrapped = new byte[384];
            for (int offset = 0; offset < wrapped.Length; offset++) wrapped[offset] = (byte)(offset % 251);
            AccountingRelayEncryptedBatch upload = new AccountingRelayEncryptedBatch
            {
                ApiVersion = 1,
                EnvelopeVersion = 1,
                SourceInstallationId = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                StoreGlobalId = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                GatewayInstanceId = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                ProtocolVersion = "1",
                CursorBefore = 4,
                CursorAfter = 5,
                SourceOutboxMaxId = 5,
                EventCount = 1,
                Iv = Base64Url(iv),
                Ciphertext = Base64Url(ciphertext),
                Mac = Base64Url(mac),
                CipherSha256 = Sha256Hex(ciphertext),
                Keys = new List<AccountingRelayWrappedKey>
                {
                    new AccountingRelayWrappedKey
                    {
                        // This GrantId stays lowercase while the other ids are uppercased, so
                        // validation and serialization see both forms.
                        GrantId = Guid.NewGuid().ToString("D"),
                        ClientKeyThumbprint = new string('c', 64),
                        WrappedKey = Base64Url(wrapped)
                    }
                }
            };
            // BatchId is the lowercase SHA-256 hex of the identity string from
            // AccountingInternetRelayCrypto, so it is computed only after every other field is
            // set.
            upload.BatchId = Sha256Hex(Encoding.UTF8.GetBytes(AccountingInternetRelayCrypto.BatchIdentity(upload)));
            AccountingInternetRelayCrypto.ValidateEncryptedBatch(upload);
            string wire = SerializeWire(upload);
            // The wire form must carry camelCase keys such as apiVersion and wrappedKey and no
            // PascalCase ApiVersion.
            if (!wire.Contains("\"apiVersion\":1") || wire.Contains("\"ApiVersion\"") || !wire.Contains("\"wrappedKey\":"))
            {
                throw new InvalidOperationException("Accounting relay upload wire casing changed.");
            }

            // The pending round trip runs only when the QA data directory is overridden, because
            // it writes and deletes the file at AppPaths.AccountingInternetRelayPendingPath.
            if (AppPaths.IsQaDataDirectoryOverridden)
            {
                AccountingInternetRelayPublisher publisher = new AccountingInternetRelayPublisher();
                AccountingConnectorConfiguration guard = new AccountingConnectorConfiguration
                {
                    SourceInstallationId = Guid.Parse(upload.SourceInstallationId),
                    StoreGlobalId = upload.StoreGlobalId,
                    GatewayInstanceId = upload.GatewayInstanceId
                };
                try
                {
                    publisher.SavePending(upload);
                    // The guard configuration carries the same three ids as the envelope, so
                    // LoadPending must return it with the same batch id and cursors.
                    AccountingRelayEncryptedBatch restored = publisher.LoadPending(guard);
                    if (restored == null
                        || !string.Equals(restored.BatchId, upload.BatchId, StringComparison.Ordinal)
                        || restored.CursorBefore != upload.CursorBefore
                        || restored.CursorAfter != upload.CursorAfter)
                    {
                        throw new InvalidOperationException("Crash-safe Accounting relay pending envelope was not restored exactly.");
                    }
                    // With a different gateway id, LoadPending must throw
                    // InvalidOperationException rather than return the envelope.
                    guard.GatewayInstanceId = Guid.NewGuid().ToString("D");
                    bool rejectedOtherGateway = false;
                    try
                    {
                        publisher.LoadPending(guard);
                    }
                    catch (InvalidOperationException)
                    {
                        rejectedOtherGateway = true;
                    }
                    if (!rejectedOtherGateway)
                    {
                        throw new InvalidOperationException("Accounting relay accepted a pending envelope for another Gateway identity.");
                    }
                }
                finally
                {
                    // The pending file is removed whether the checks passed or threw.
                    DeletePending();
                }
            }
        }

        private static string Base64Url(byte[] value)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
            // dropped. For example, 16 bytes give 24 characters ending in "==", which are trimmed
            // to 22.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Sha256Hex(byte[] value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Produces 64 lowercase hex characters, the form LowerHex accepts.
                return BitConverter.ToString(sha256.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Every exception path leaves the pending file in place for a later retry. Only a
        /// grant_inactive conflict or a matching confirmation deletes it.
        /// </summary>
        private async Task<AccountingInternetRelayPublishResult> UploadPendingAsync(
            AccountingRelayEncryptedBatch batch,
            string token,
            string deviceId,
            CancellationToken cancellationToken)
        {
            AccountingInternetRelayCrypto.ValidateEncryptedBatch(batch);
            string json = SerializeWire(batch);
            // The limit is measured in UTF-8 bytes of the final JSON, not in string length.
            if (Encoding.UTF8.GetByteCount(json) > MaximumRequestBytes)
            {
                throw new InvalidOperationException("Зашифрований Accounting relay HTTP пакет перевищує 2 МіБ.");
            }
            using (HttpRequestMessage request = CreateRequest(
                HttpMethod.Post,
                "/api/v1/accounting/relay/batches",
                json,
                token,
                deviceId))
            using (HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string body = await ReadSmallResponseAsync(response).ConfigureAwait(false);
                // A 409 counts as a revocation only when errorCode is grant_inactive and accepted
                // is explicitly false; a missing accepted is null and does not match. The batch is
                // then dropped so the next run re-encrypts for the remaining grants. Any other 409
                // falls through to the non-success throw.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    UploadRejectionWire rejection = _json.Deserialize<UploadRejectionWire>(body);
                    if (rejection != null
                        && rejection.errorCode == "grant_inactive"
                        && rejection.accepted == false)
                    {
                        DeletePending();
                        return new AccountingInternetRelayPublishResult
                        {
                            Enabled = true,
                            Message = "Доступ бухгалтерського ПК відкликано. Пакет не прийнято; черга буде перебудована для чинних підключень."
                        };
                    }
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Internet relay не прийняв зашифрований пакет (HTTP " +
                        ((int)response.StatusCode) + "). Пакет збережено для безпечного повтору.");
                }
                // The confirmation must echo the same batch id, compared case-insensitively, and
                // the same cursorAfter; any mismatch throws and keeps the pending file.
                UploadResponseWire upload = _json.Deserialize<UploadResponseWire>(body);
                if (upload == null
                    || upload.apiVersion != 1
                    || !upload.accepted
                    || !string.Equals(upload.batchId, batch.BatchId, StringComparison.OrdinalIgnoreCase)
                    || upload.cursorAfter != batch.CursorAfter)
                {
                    throw new InvalidOperationException("Internet relay повернув суперечливе підтвердження; пакет залишено для звірки.");
                }
                DeletePending();
                // A duplicate flag means the relay already held this batch, for example after an
                // earlier run uploaded it but did not delete the pending file. It is reported as a
                // recovered accept.
                return Result(
                    batch,
                    true,
                    upload.duplicate,
                    upload.duplicate
                        ? "Повторний пакет підтверджено без дублювання."
                        : "Зашифрований пакет прийнято Internet relay.");
            }
        }

        private async Task<SourceStateWire> ReadSourceStateAsync(
            AccountingConnectorConfiguration configuration,
            string token,
            string deviceId,
            CancellationToken cancellationToken)
        {
            // Both ids are escaped into the query string; the source id is formatted as "D".
            string path = "/api/v1/accounting/relay/source-state?sourceInstallationId=" +
                Uri.EscapeDataString(configuration.SourceInstallationId.ToString("D")) +
                "&gatewayInstanceId=" + Uri.EscapeDataString(configuration.GatewayInstanceId);
            using (HttpRequestMessage request = CreateRequest(HttpMethod.Get, path, null, token, deviceId))
            using (HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string body = await ReadSmallResponseAsync(response).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Не вдалося звірити курсор Internet relay (HTTP " +
                        ((int)response.StatusCode) + ").");
                }
                SourceStateWire state = _json.Deserialize<SourceStateWire>(body);
                Guid source;
                Guid store;
                Guid gateway;
                // The state must have apiVersion 1 and be relayReady, and all three ids must parse
                // and match the configuration. activeGrantCount must lie in 0..100, grantCursors
                // must have exactly that many entries, and each entry needs a parseable grant id
                // and a cursor between 0 and latestCursor. latestBatchId must be blank or 64
                // lowercase hex characters. Any failure throws the same message.
                if (state == null
                    || state.apiVersion != 1
                    || !state.relayReady
                    || !Guid.TryParse(state.sourceInstallationId, out source)
                    || !Guid.TryParse(state.storeGlobalId, out store)
                    || !Guid.TryParse(state.gatewayInstanceId, out gateway)
                    || source != configuration.SourceInstallationId
                    || !SameGuid(store.ToString("D"), configuration.StoreGlobalId)
                    || !SameGuid(gateway.ToString("D"), configuration.GatewayInstanceId)
                    || state.activeGrantCount < 0
                    || state.activeGrantCount > 100
                    || state.latestCursor < 0
                    || state.grantCursors == null
                    || state.grantCursors.Count != state.activeGrantCount
                    || state.grantCursors.Any(item => item == null
                        || !Guid.TryParse(item.grantId, out _)
                        || item.latestCursor < 0
                        || item.latestCursor > state.latestCursor)
                    || (!string.IsNullOrWhiteSpace(state.latestBatchId) && !LowerHex(state.latestBatchId)))
                {
                    throw new InvalidOperationException("Internet relay повернув іншу identity або некоректний курсор.");
                }
                return state;
            }
        }

        /// <summary>
        /// First proves cursors pair one-to-one with grants: the counts are equal, each cursor is
        /// valid, grant ids are unique ignoring case, and every grant has a cursor. Any gap throws.
        /// It then returns the grants whose cursor equals nextCursor, keeping grant order.
        /// </summary>
        private static List<AccountingInternetGrantSummary> SelectRecipients(
            List<AccountingInternetGrantSummary> grants,
            List<GrantCursorWire> cursors,
            long nextCursor)
        {
            if (cursors == null
                || cursors.Count != grants.Count
                || cursors.Any(item => item == null || !Guid.TryParse(item.grantId, out _) || item.latestCursor < 0)
                || cursors.Select(item => item.grantId.ToUpperInvariant()).Distinct().Count() != grants.Count
                || grants.Any(grant => !cursors.Any(cursor => SameGuid(cursor.grantId, grant.GrantId))))
            {
                throw new InvalidOperationException("Список курсорів бухгалтерських ПК змінився або неповний. Надсилання відкладено.");
            }
            return grants
                .Where(grant => cursors.Any(cursor =>
                    SameGuid(cursor.grantId, grant.GrantId) && cursor.latestCursor == nextCursor))
                .ToList();
        }

        /// <summary>
        /// Returns null when no file exists. Otherwise the envelope must pass validation and match
        /// the configured source, store and gateway, or the run throws and the file is left as it
        /// is.
        /// </summary>
        private AccountingRelayEncryptedBatch LoadPending(AccountingConnectorConfiguration configuration)
        {
            if (!File.Exists(AppPaths.AccountingInternetRelayPendingPath)) return null;
            string json = File.ReadAllText(AppPaths.AccountingInternetRelayPendingPath, Encoding.UTF8);
            if (Encoding.UTF8.GetByteCount(json) > MaximumRequestBytes)
            {
                throw new InvalidOperationException("Локальний незавершений relay пакет завеликий.");
            }
            AccountingRelayEncryptedBatch pending = _json.Deserialize<AccountingRelayEncryptedBatch>(json);
            AccountingInternetRelayCrypto.ValidateEncryptedBatch(pending);
            if (!SameGuid(pending.SourceInstallationId, configuration.SourceInstallationId.ToString("D"))
                || !SameGuid(pending.StoreGlobalId, configuration.StoreGlobalId)
                || !SameGuid(pending.GatewayInstanceId, configuration.GatewayInstanceId))
            {
                throw new InvalidOperationException("Локальний незавершений relay пакет належить іншій identity.");
            }
            return pending;
        }

        /// <summary>
        /// Writes a uniquely named temp file next to the target, then swaps it in, so the pending
        /// path holds either the previous envelope or the complete new one.
        /// </summary>
        private void SavePending(AccountingRelayEncryptedBatch batch)
        {
            AccountingInternetRelayCrypto.ValidateEncryptedBatch(batch);
            Directory.CreateDirectory(AppPaths.AccountingConnectorDirectory);
            string json = _json.Serialize(batch);
            if (Encoding.UTF8.GetByteCount(json) > MaximumRequestBytes)
            {
                throw new InvalidOperationException("Локальний незавершений relay пакет завеликий.");
            }
            string temp = AppPaths.AccountingInternetRelayPendingPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            try
            {
                if (File.Exists(AppPaths.AccountingInternetRelayPendingPath))
                {
                    // File.Replace needs an existing destination, which is why a first save uses
                    // File.Move instead.
                    File.Replace(temp, AppPaths.AccountingInternetRelayPendingPath, null);
                }
                else
                {
                    File.Move(temp, AppPaths.AccountingInternetRelayPendingPath);
                }
            }
            finally
            {
                // Removes the temp file only if the swap did not consume it; errors here are
                // swallowed so the original exception, if any, propagates.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        private static void DeletePending()
        {
            // A missing file counts as success. A failed delete throws, because a leftover file
            // would make the next run upload the confirmed batch again.
            try { if (File.Exists(AppPaths.AccountingInternetRelayPendingPath)) File.Delete(AppPaths.AccountingInternetRelayPendingPath); }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Пакет підтверджено, але не вдалося видалити локальний relay marker.", exception);
            }
        }

        private string DemandDeviceToken()
        {
            // A missing token becomes an empty string and fails the 32..256 length check after
            // trimming.
            string token = (_cloud.LoadSecrets().DeviceToken ?? string.Empty).Trim();
            if (token.Length < 32 || token.Length > 256)
            {
                throw new InvalidOperationException("Цей ПК ще не підключено до Кабінету директора одноразовим кодом.");
            }
            return token;
        }

        private string DemandDeviceId()
        {
            Guid id;
            // An empty GUID is rejected, and the id is returned in canonical "D" form for the
            // device header.
            if (!Guid.TryParse(_identity.GetSnapshot().DeviceId, out id) || id == Guid.Empty)
            {
                throw new InvalidOperationException("DeviceId цього ПК недійсний.");
            }
            return id.ToString("D");
        }

        /// <summary>
        /// Requires the database probe, the configuration and the relay state to agree on identity,
        /// and requires the probe to report IsReady.
        /// </summary>
        private static void DemandIdentity(AccountingConnectorConfiguration configuration, AccountingConnectorProbe probe, SourceStateWire state)
        {
            if (probe == null
                || !probe.IsReady
                || probe.SourceInstallationId != configuration.SourceInstallationId
                || !SameGuid(probe.StoreGlobalId, configuration.StoreGlobalId)
                || !SameGuid(state.sourceInstallationId, configuration.SourceInstallationId.ToString("D"))
                || !SameGuid(state.storeGlobalId, configuration.StoreGlobalId)
                || !SameGuid(state.gatewayInstanceId, configuration.GatewayInstanceId))
            {
                throw new InvalidOperationException("Identity бази, конектора та Internet relay не збігаються.");
            }
        }

        private static void DemandBatchIdentity(AccountingConnectorConfiguration configuration, AccountingConnectorBatch batch)
        {
            // Only source and store are compared, because the plain batch carries no gateway id.
            if (batch == null
                || batch.SourceInstallationId != configuration.SourceInstallationId
                || !SameGuid(batch.StoreGlobalId, configuration.StoreGlobalId))
            {
                throw new InvalidOperationException("Accounting batch належить іншій базі магазину.");
            }
        }

        private static AccountingInternetRelayPublishResult Result(
            AccountingRelayEncryptedBatch batch,
            bool published,
            bool recovered,
            string message)
        {
            return new AccountingInternetRelayPublishResult
            {
                Enabled = true,
                Published = published,
                RecoveredAcceptedBatch = recovered,
                BatchId = batch.BatchId,
                CursorBefore = batch.CursorBefore,
                CursorAfter = batch.CursorAfter,
                EventCount = batch.EventCount,
                Message = message
            };
        }

        private static string SerializeWire(AccountingRelayEncryptedBatch batch)
        {
            // A fresh serializer is created here so this helper can stay static and independent of
            // the instance fields.
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = MaximumRequestBytes;
            json.RecursionLimit = 64;
            // Keys and envelope fields are written through dictionaries with explicit camelCase
            // names, so the wire keys do not follow the C# property names.
            List<object> keys = batch.Keys.Select(item => (object)new Dictionary<string, object>
            {
                ["grantId"] = item.GrantId,
                ["clientKeyThumbprint"] = item.ClientKeyThumbprint,
                ["wrappedKey"] = item.WrappedKey
            }).ToList();
            return json.Serialize(new Dictionary<string, object>
            {
                ["apiVersion"] = batch.ApiVersion,
                ["envelopeVersion"] = batch.EnvelopeVersion,
                ["batchId"] = batch.BatchId,
                ["sourceInstallationId"] = batch.SourceInstallationId,
                ["storeGlobalId"] = batch.StoreGlobalId,
                ["gatewayInstanceId"] = batch.GatewayInstanceId,
                ["protocolVersion"] = batch.ProtocolVersion,
                ["cursorBefore"] = batch.CursorBefore,
                ["cursorAfter"] = batch.CursorAfter,
                ["sourceOutboxMaxId"] = batch.SourceOutboxMaxId,
                ["eventCount"] = batch.EventCount,
                ["compression"] = batch.Compression,
                ["encryption"] = batch.Encryption,
                ["authentication"] = batch.Authentication,
                ["keyWrap"] = batch.KeyWrap,
                ["iv"] = batch.Iv,
                ["ciphertext"] = batch.Ciphertext,
                ["mac"] = batch.Mac,
                ["cipherSha256"] = batch.CipherSha256,
                ["keys"] = keys
            });
        }

        private static HttpRequestMessage CreateRequest(
            HttpMethod method,
            string path,
            string json,
            string token,
            string deviceId)
        {
            // ServiceUrl is trimmed of trailing '/' because every path passed in starts with '/'.
            HttpRequestMessage request = new HttpRequestMessage(method, AccountingInternetPairingClient.ServiceUrl.TrimEnd('/') + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("X-NorvaFen-Device-Id", deviceId);
            request.Headers.TryAddWithoutValidation("User-Agent", "NorvaFen/0.24.4 Windows AccountingRelay");
            // GET requests pass null JSON and therefore carry no body.
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }

        private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // OR-ing adds TLS 1.2 to the enabled protocols without removing any; this setting is
            // process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // ResponseHeadersRead leaves the body unread, so ReadSmallResponseAsync can count
            // bytes as they arrive.
            return await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects early when the declared length exceeds 64 KiB, then reads 4 KiB chunks and
        /// throws as soon as the running total passes the cap. This also covers responses without a
        /// Content-Length. The body is decoded as UTF-8.
        /// </summary>
        private static async Task<string> ReadSmallResponseAsync(HttpResponseMessage response)
        {
            if (response.Content.Headers.ContentLength.HasValue
                && response.Content.Headers.ContentLength.Value > MaximumResponseBytes)
            {
                throw new InvalidOperationException("Відповідь Accounting Internet relay завелика.");
            }
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int total = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > MaximumResponseBytes)
                    {
                        throw new InvalidOperationException("Відповідь Accounting Internet relay завелика.");
                    }
                    await memory.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                }
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        private static HttpClient CreateHttpClient()
        {
            // With redirects off, a 3xx response reaches the callers as a non-success status and
            // throws there.
            HttpClientHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            HttpClient client = new HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromSeconds(20),
                MaxResponseContentBufferSize = MaximumResponseBytes
            };
            return client;
        }

        private static bool SameGuid(string left, string right)
        {
            Guid a;
            Guid b;
            // Both strings must parse and give the same non-empty GUID, so case and braces do not
            // matter. For example, an uppercase "D" string equals its lowercase braced form, while
            // null or garbage gives false.
            return Guid.TryParse(left, out a) && Guid.TryParse(right, out b) && a != Guid.Empty && a == b;
        }

        private static bool LowerHex(string value)
        {
            // Exactly 64 characters from 0-9 and a-f; uppercase hex is rejected.
            return value != null
                   && value.Length == 64
                   && value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }

        /// <summary>
        /// Lowercase property names match the relay's JSON keys for deserialization.
        /// </summary>
        private sealed class SourceStateWire
        {
            public int apiVersion { get; set; }
            public bool relayReady { get; set; }
            public string sourceInstallationId { get; set; }
            public string storeGlobalId { get; set; }
            public string gatewayInstanceId { get; set; }
            public int activeGrantCount { get; set; }
            public long latestCursor { get; set; }
            public string latestBatchId { get; set; }
            public string latestBatchAt { get; set; }
            public List<GrantCursorWire> grantCursors { get; set; }
        }

        /// <summary>
        /// One relay cursor per grant, matched to grants by GUID value.
        /// </summary>
        private sealed class GrantCursorWire
        {
            public string grantId { get; set; }
            public long latestCursor { get; set; }
        }

        /// <summary>
        /// Acknowledgement fields compared against the uploaded envelope.
        /// </summary>
        private sealed class UploadResponseWire
        {
            public int apiVersion { get; set; }
            public bool accepted { get; set; }
            public bool duplicate { get; set; }
            public string batchId { get; set; }
            public long cursorAfter { get; set; }
        }

        /// <summary>
        /// accepted is nullable so that a missing field stays distinct from an explicit false.
        /// </summary>
        private sealed class UploadRejectionWire
        {
            public string errorCode { get; set; }
            public bool? accepted { get; set; }
        }
    }
}
