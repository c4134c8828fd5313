/*
 * Records changes to a customer's balance by creating a CustomerBalanceMovement, passing it with
 * the customer to CustomerBalanceHistory.Apply, and adding it to the caller's context; neither
 * method calls SaveChanges, so the caller decides when the change is persisted. An unknown
 * customer id returns without doing anything. Payments in a foreign currency, or with cash
 * rounding, are recomputed through DebtPayment against the current balance and must match every
 * figure the caller passed, otherwise an exception is thrown before any movement exists. Payments
 * are linked to the newest open cash session, if there is one.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Customers;

public static class CustomerDebts
{
    public static async Task AddCreditSaleAsync(ZenravanDbContext context, int customerId, decimal amount, int saleId, DateTime utcNow, int? userId = null)
    {
        // A missing customer is not an error here: no movement is created.
        Customer? customer = await context.Customers.SingleOrDefaultAsync(c => c.Id == customerId);
        if (customer is null) return;

        var movement = new CustomerBalanceMovement
        {
            CustomerId = customer.Id,
            CustomerNameSnapshot = customer.CustomerName,
            MovementType = CustomerBalanceMovementType.CreditSale,
            Amount = amount,
            MovementDateTime = utcNow,
            SaleId = saleId,
            UserId = userId
        };

        // Apply sees the customer and the movement before the movement is tracked; the customer
        // was loaded through this context, so both are saved together by the caller's SaveChanges.
        CustomerBalanceHistory.Apply(customer, movement);
        context.CustomerBalanceMovements.Add(movement);
    }

    public static Task AddPaymentAsync(ZenravanDbContext context, int customerId, decimal amount, string method, DateTime utcNow,
        int? userId = null, int? authorizedById = null, string? currencyCode = null, decimal? exchangeRate = null,
        decimal? foreignAmount = null, decimal? foreignChange = null, decimal? mainChange = null,
        string? changeCurrencyCode = null, decimal? changeExchangeRate = null, decimal cashRounding = 0m,
        CashRounding? rounding = null)
    {
        // Everything runs synchronously and an already completed task is returned, so a validation
        // exception is thrown to the caller at the call itself and not through the task.
        AddPayment(context, customerId, amount, method, utcNow, userId, authorizedById, currencyCode, exchangeRate,
            foreignAmount, foreignChange, mainChange, changeCurrencyCode, changeExchangeRate, cashRounding, rounding);
        return Task.CompletedTask;
    }

    public static void AddPayment(ZenravanDbContext context, int customerId, decimal amount, string method, DateTime utcNow,
        int? userId = null, int? authorizedById = null, string? currencyCode = null, decimal? exchangeRate = null,
        decimal? foreignAmount = null, decimal? foreignChange = null, decimal? mainChange = null,
        string? changeCurrencyCode = null, decimal? changeExchangeRate = null, decimal cashRounding = 0m,
        CashRounding? rounding = null)
    {
        // Find returns an entity this context already tracks without querying again, so earlier
        // changes to the customer in the same unit of work are seen.
        Customer? customer = context.Customers.Find(customerId);
        if (customer is null) return;

        // In the foreign path the rate must be positive and accepted by ForeignMoney.IsValidRate,
        // and foreignAmount is required.
        if (currencyCode is not null)
        {
            // Un abono en otra moneda tiene que dar exactamente la misma deuda que quiere el
            // mostrador: si el tipo de cambio no bate con las cantidades, cancelaria
            // otra distinta y el saldo quedaria mal.
            if (exchangeRate is not > 0 || !ForeignMoney.IsValidRate(exchangeRate.Value) || foreignAmount is null)
                throw new ArgumentException("Escribe el tipo de cambio");

            var received = new ForeignCurrency(currencyCode, exchangeRate.Value);
            // Change is modelled only when foreignChange is above zero; it uses the change
            // currency when both code and rate are given, otherwise the received currency.
            ChangeInOther? receivedChange = foreignChange is > 0
                ? new ChangeInOther(
                    changeCurrencyCode is not null && changeExchangeRate.HasValue
                        ? new ForeignCurrency(changeCurrencyCode, changeExchangeRate.Value)
                        : received,
                    foreignChange.Value, false, false)
                : null;
            DebtPaymentResult payment = DebtPayment.InForeign(method ?? "", customer.Balance, received, foreignAmount.Value,
                receivedChange, rounding);
            // The recomputed result must agree on all four figures; a null foreignChange or
            // mainChange is compared as 0, so DebtPayment must also produce zero there.
            if (!payment.IsValid || payment.Amount != amount || payment.ForeignChange != (foreignChange ?? 0m) ||
                payment.MainChange != (mainChange ?? 0m) || payment.CashRounding != cashRounding)
                throw new InvalidOperationException("No puedes abonar una cantidad mayor a la deuda total");
        }
        else if (cashRounding != 0m)
        {
            // The amount tendered is rebuilt as amount plus rounding: amount 99.98 with
            // cashRounding 0.02 sends 100.00, and the result must report back 99.98 and 0.02. A
            // main-currency payment with zero rounding skips DebtPayment and is recorded as given.
            MainDebtPaymentResult payment = DebtPayment.InMain(method ?? "", customer.Balance, amount + cashRounding, rounding);
            if (!payment.IsValid || payment.Amount != amount || payment.CashRounding != cashRounding)
                throw new InvalidOperationException("No puedes abonar una cantidad mayor a la deuda total");
        }

        // The open session with the highest Id is chosen; with no open session the id is null and
        // the payment is stored without one.
        int? cashSessionId = context.CashSessions
            .Where(s => s.ClosedAtUtc == null)
            .OrderByDescending(s => s.Id)
            .Select(s => (int?)s.Id)
            .FirstOrDefault();

        // The change currency fields are kept only when foreignChange is above zero, the same
        // condition used to build receivedChange.
        var movement = new CustomerBalanceMovement
        {
            CustomerId = customer.Id,
            CustomerNameSnapshot = customer.CustomerName,
            MovementType = CustomerBalanceMovementType.Payment,
            Amount = amount,
            MovementDateTime = utcNow,
            CashSessionId = cashSessionId,
            PaymentMethod = method,
            CurrencyCode = currencyCode,
            ExchangeRate = exchangeRate,
            ForeignAmount = foreignAmount,
            ForeignChange = foreignChange,
            MainChange = mainChange,
            ChangeCurrencyCode = foreignChange is > 0 ? changeCurrencyCode : null,
            ChangeExchangeRate = foreignChange is > 0 ? changeExchangeRate : null,
            CashRounding = cashRounding,
            UserId = userId,
            AuthorizedById = authorizedById
        };

        CustomerBalanceHistory.Apply(customer, movement);
        context.CustomerBalanceMovements.Add(movement);
    }
}
