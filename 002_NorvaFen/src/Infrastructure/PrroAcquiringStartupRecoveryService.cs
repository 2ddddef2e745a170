using System;
using NorvaFen.Data;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure { public sealed class PrroAcquiringStartupRecoveryService { private readonly PrroAcquiringJobRepository _jobs=new PrroAcquiringJobRepository(); public PrroAcquiringRecoveryResult Recover(TimeSpan? staleAge=null){var result=_jobs.RecoverInterrupted(staleAge??TimeSpan.Zero); try{new PrroPaymentFiscalSagaService().Recover();}catch(Exception ex){try{DiagnosticsService.WriteOperationalLog("prro-payment-fiscal-saga-startup-recovery",ex);}catch{}} return result;} } }
