/*
 * Defines a disposable client whose calls all only read from the e-Excise service. Every call is
 * asynchronous, takes a cancellation token and returns data models. All calls except the version
 * query and the operator listing are scoped to one economic operator id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface IEExciseReadClient:IDisposable
    {
        string ContractSha256{get;}
        Task<string> GetVersionAsync(System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Lists economic operators; an operator's id is the first argument of every scoped call
        /// below.
        /// </summary>
        Task<IReadOnlyList<EExciseEconomicOperator>> GetEconomicOperatorsAsync(System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<string>> GetPermissionsAsync(string economicOperatorId,System.Threading.CancellationToken cancellationToken);
        Task<EExciseEconomicOperatorDetails> GetEconomicOperatorDetailsAsync(string economicOperatorId,System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseObject>> GetObjectsAsync(string economicOperatorId,System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDirectoryItem>> GetFoundationDirectoriesAsync(string economicOperatorId,System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseCounterparty>> GetCounterpartiesAsync(string economicOperatorId,System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Looks up one mark by its unique identifier within the given operator.
        /// </summary>
        Task<EExciseMarkLookup> GetMarkAsync(string economicOperatorId,string uniqueIdentifier,System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Looks up one UGI code within the given operator.
        /// </summary>
        Task<EExciseUgiLookup> GetUgiAsync(string economicOperatorId,string ugiCode,System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDocumentSummary>> GetDocumentsAsync(string economicOperatorId,EExciseDocumentFilter filter,System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Details, history and validation each address a document by its id within the operator.
        /// </summary>
        Task<EExciseDocumentDetails> GetDocumentAsync(string economicOperatorId,string documentId,System.Threading.CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDocumentStatusChange>> GetDocumentHistoryAsync(string economicOperatorId,string documentId,System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Also takes the document number the caller expects, alongside the document id.
        /// </summary>
        Task<EExciseDocumentValidation> GetDocumentValidationAsync(string economicOperatorId,string documentId,string expectedNumber,System.Threading.CancellationToken cancellationToken);
    }
}
