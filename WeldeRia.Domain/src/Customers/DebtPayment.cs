/*
 * Validates debt payments and works out what is credited, rounded or given back. InMain handles
 * main-currency payments, where an exact cash payment of the rounded total is split into the debt
 * plus a rounding adjustment. InForeign converts a foreign amount through ForeignMoney. It rejects
 * non-cash overpayment and sends full cash payments to CheckoutPayment.SingleForeign to work out
 * change, change limits and cash rounding. Describe builds the display text for a foreign payment.
 */
using System;
using System.Linq;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Customers;

public sealed record DebtPaymentResult(
    string Method,
    decimal Amount,
    ForeignCurrency Currency,
    decimal ForeignAmount,
    decimal MainChange,
    decimal ForeignChange,
    DebtPaymentProblem Problem,
    string? ChangeCurrencyCode = null,
    decimal? ChangeExchangeRate = null,
    decimal CashRounding = 0,
    decimal ChangeMax = 0,
    string? ChangeMaxCode = null)
{
    public bool IsValid => Problem == DebtPaymentProblem.None;
    /// <summary>
    /// Set only when foreign change is positive; falls back to the payment currency's code when no
    /// separate change currency was set.
    /// </summary>
    public string? OtherChangeCode =>
        ForeignChange > 0m ? ChangeCurrencyCode ?? Currency.Code : null;
}

public sealed record MainDebtPaymentResult(
    decimal Amount,
    decimal CashRounding,
    DebtPaymentProblem Problem)
{
    public bool IsValid => Problem == DebtPaymentProblem.None;
    /// <summary>
    /// Debt 10.03 settled as 10.05 gives Amount 10.03 and CashRounding 0.02, so Charged is 10.05.
    /// </summary>
    public decimal Charged => Amount + CashRounding;
}

public static class DebtPayment
{
    public static DebtPaymentProblem CheckMainAmount(decimal debt, decimal amount)
    {
        // Zero is checked first, so a negative amount reports Zero rather than OverDebt.
        if (amount <= 0m) return DebtPaymentProblem.Zero;
        return amount > debt ? DebtPaymentProblem.OverDebt : DebtPaymentProblem.None;
    }

    public static decimal SettleInCash(decimal debt, CashRounding? rounding)
    {
        // With no rounding, or nothing owed, the debt is returned unchanged.
        if (rounding is not { } value || debt <= 0m) return debt;

        return value.Due(debt);
    }

    public static MainDebtPaymentResult InMain(string method, decimal debt, decimal amount, CashRounding? rounding)
    {
        if (amount <= 0m)
            return new MainDebtPaymentResult(0m, 0m, DebtPaymentProblem.Zero);

        if (PaymentMethods.IsCash(method))
        {
            var settled = SettleInCash(debt, rounding);
            // Rounding is recorded only when the payer gives exactly the rounded total. If debt is
            // 10.03 and it rounds to 10.05, paying 10.05 is valid, while paying 10.04 falls
            // through and is OverDebt.
            if (settled != debt && amount == settled)
                return new MainDebtPaymentResult(debt, settled - debt, DebtPaymentProblem.None);
        }

        return new MainDebtPaymentResult(
            amount,
            0m,
            amount > debt ? DebtPaymentProblem.OverDebt : DebtPaymentProblem.None);
    }

    /// <summary>
    /// When changeInForeign is set, change is requested in the same currency for the amount from
    /// ForeignMoney.ForeignChange, and no cash rounding is applied.
    /// </summary>
    public static DebtPaymentResult InForeign(
        string method,
        decimal debt,
        ForeignCurrency currency,
        decimal foreignAmount,
        bool changeInForeign) =>
        InForeign(
            method,
            debt,
            currency,
            foreignAmount,
            changeInForeign
                ? new ChangeInOther(
                    currency,
                    ForeignMoney.ForeignChange(Math.Max(0m, foreignAmount), currency.Rate, debt))
                : null,
            null);

    public static DebtPaymentResult InForeign(
        string method,
        decimal debt,
        ForeignCurrency currency,
        decimal foreignAmount,
        ChangeInOther? change,
        CashRounding? rounding)
    {
        // Negative input is clamped to zero, so it reports Zero.
        var given = Math.Max(0m, foreignAmount);
        var rate = currency.Rate;

        // The debt expressed in the foreign currency, compared with given below.
        var asked = ForeignMoney.Asked(debt, rate);

        if (given <= 0m)
            return new(method, 0m, currency, given, 0m, 0m, DebtPaymentProblem.Zero);

        // Only cash can give change, so any other method paying above asked is rejected, reporting
        // the main-currency worth.
        if (!PaymentMethods.IsCash(method) && given > asked)
        {
            var worth = ForeignMoney.Worth(given, rate);
            return new(method, worth, currency, given, 0m, 0m, DebtPaymentProblem.OverDebt);
        }

        var covered = ForeignMoney.Covered(given, rate, debt);
        if (covered <= 0m)
            return new(method, 0m, currency, given, 0m, 0m, DebtPaymentProblem.Zero);

        // Non-cash payments and partial cash payments need no change, so they return with zero
        // change.
        if (!PaymentMethods.IsCash(method) || given < asked)
            return new(method, covered, currency, given, 0m, 0m, DebtPaymentProblem.None);

        // Cash that meets or exceeds asked is run through checkout to get change and rounding for
        // a single foreign payment.
        var checkout = CheckoutPayment.SingleForeign("Efectivo", debt, currency, given, change, reference: null, rounding: rounding);
        // The payment is rejected, but the covered amount and change limit are still returned for
        // display.
        if (checkout.Problem == CheckoutPaymentProblem.ChangeOverLimit)
            return new(
                method,
                covered,
                currency,
                given,
                0m,
                0m,
                DebtPaymentProblem.ChangeOverLimit,
                ChangeMax: checkout.ChangeMax,
                ChangeMaxCode: checkout.ChangeMaxCode);

        // Single throws unless checkout returns exactly one part.
        var part = checkout.Parts.Single();
        return new(
            method,
            covered,
            currency,
            given,
            part.MainChange ?? 0m,
            part.ForeignChange ?? 0m,
            DebtPaymentProblem.None,
            part.ChangeCurrencyCode,
            part.ChangeExchangeRate,
            checkout.CashRounding,
            checkout.ChangeMax,
            checkout.ChangeMaxCode);
    }

    public static string Describe(
        string method,
        string code,
        decimal foreignAmount,
        decimal rate,
        string mainSymbol,
        IFormatProvider provider)
    {
        // Joins the method, the foreign amount text and the rate label with a middle dot.
        var foreign = ForeignMoney.ForeignText(code, foreignAmount, provider);
        var label = ForeignMoney.RateLabel(code, rate, mainSymbol, provider);
        return $"{method} {foreign} · {label}";
    }
}
