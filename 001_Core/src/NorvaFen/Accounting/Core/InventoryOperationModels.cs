/*
 * Input line shape for inventory operations, and the rule that prices a partial outflow at its
 * proportional share of book value.
 */
using System;
namespace NorvaFen.Accounting.Core;
public sealed class InventoryOperationLineInput{public string ProductStableUid{get;set;}public string ProductName{get;set;}public string UnitCode{get;set;}public string QuantityDecimal{get;set;}public string Memo{get;set;}public long CostTotalMinor{get;set;}}
/// <summary>
/// Taking all the stock returns the full value, so no rounding remainder is left behind. Otherwise
/// value times quantity is divided in decimal and rounded half away from zero: a value of 1000 over
/// a quantity of 3000000, taking 1000000, gives 333. A result of 0 throws.
/// </summary>
public static class InventoryOperationValuationPolicy{public static long ProportionalBookCost(long availableQuantityMicrounits,long availableValueMinor,long requestedQuantityMicrounits){if(availableQuantityMicrounits<=0||availableValueMinor<=0)throw new InvalidOperationException("Для операції потрібен додатний кількісний і вартісний залишок товару.");if(requestedQuantityMicrounits<=0||requestedQuantityMicrounits>availableQuantityMicrounits)throw new InvalidOperationException("Кількість операції перевищує доступний залишок товару.");if(requestedQuantityMicrounits==availableQuantityMicrounits)return availableValueMinor;decimal r=decimal.Round(decimal.Divide(decimal.Multiply(availableValueMinor,requestedQuantityMicrounits),availableQuantityMicrounits),0,MidpointRounding.AwayFromZero);if(r<=0||r>long.MaxValue)throw new InvalidOperationException("Розрахована облікова собівартість виходить за допустимі межі.");return (long)r;}}
