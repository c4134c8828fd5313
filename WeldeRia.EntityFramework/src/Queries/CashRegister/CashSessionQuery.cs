using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Common;

namespace WeldeRia.EntityFramework.Queries.CashRegister;

public class CashSessionQuery
{
	private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

	public CashSessionQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
	{
		_contextFactory = contextFactory;
	}

	/// <summary>
	/// La sesión de caja abierta, o null si no hay ninguna. Sólo hay una a la
	/// vez, y sin ella no se registra nada.
	/// </summary>
	public async Task<CashSession?> GetOpenSessionAsync()
	{
		return await Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			// Sorting by descending id makes the newest open session win if more than one is left
			// unclosed.
			return context.CashSessions
				.Where(s => s.ClosedAtUtc == null)
				.OrderByDescending(s => s.Id)
				.FirstOrDefault();
		});
	}

	public async Task<CashSession?> GetSessionByIdAsync(int sessionId)
	{
		return await Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			return context.CashSessions.FirstOrDefault(s => s.Id == sessionId);
		});
	}

	/// <summary>
	/// Lo que el cálculo del cierre necesita de la sesión. El monto esperado
	/// y la diferencia se calculan después; acá sólo se juntan los números.
	/// </summary>
	public Task<CashSessionTotalsData> GetSessionTotalsAsync(int sessionId)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			// The transaction keeps every read in ReadTotals on one consistent snapshot, so the
			// several queries cannot see half-written data from another terminal.
			using var _ = context.Database.BeginTransaction();

			return ReadTotals(context, sessionId);
		});
	}

	/// <summary>
	/// Los totales de la sesión. También lo usan el movimiento de caja y el
	/// cierre para revalidar el saldo dentro de su misma transacción, en vez
	/// de leerlo dos veces.
	/// </summary>
	internal static CashSessionTotalsData ReadTotals(ZenravanDbContext context, int sessionId)
	{
		// Las ventas pueden ser miles y las lecturas no modifican nada, así
		// que no tiene sentido rastrearlas.
		var paymentsOfSession = (from payment in context.SalePayments.AsNoTracking()
								 join sale in context.Sales.IgnoreAutoIncludes() on payment.SaleId equals sale.Id
								 where sale.CashSessionId == sessionId
								 select payment).ToList();

		var collectedFromCustomers = context.CustomerBalanceMovements.AsNoTracking().IgnoreAutoIncludes()
			.Where(m => m.CashSessionId == sessionId && m.MovementType == CustomerBalanceMovementType.Payment)
			.ToList();
		var returns = context.SaleReturns.AsNoTracking().IgnoreAutoIncludes().Where(r => r.CashSessionId == sessionId)
			.ToList();
		var sessionSales = context.Sales.IgnoreAutoIncludes().Where(s => s.CashSessionId == sessionId);
		// The nullable casts make an empty set sum to null instead of throwing, and the "?? 0"
		// turns that null into zero. Line discounts and whole-sale discounts are added together.
		var discounts = (context.SaleDetails
			                 .Join(sessionSales, detail => detail.SaleId, sale => sale.Id,
				                 (detail, sale) => (decimal?)detail.LineDiscount)
			                 .Sum() ?? 0)
		                + (sessionSales.Sum(s => (decimal?)s.DiscountAmount) ?? 0);
		// Rounding from customer collections is added to the sales rounding so that the drawer
		// total includes both.
		var cashRounding = (sessionSales.Sum(s => (decimal?)s.CashRounding) ?? 0)
		                   + collectedFromCustomers.Sum(m => m.CashRounding);

		// Las monedas de la sesión, con lo que se abrió en cada una.
		var sessionCurrencies = context.CashSessionCurrencies.AsNoTracking()
			.Where(c => c.CashSessionId == sessionId)
			.ToList();
		// The opening amount uses Single, so this throws if the session id does not exist. The
		// operations are read again here rather than passed in, so the totals and the count list
		// agree.
		var cash = CurrencyCash.Build(
			context.CashSessions.Where(s => s.Id == sessionId).Select(s => s.OpeningAmount).Single(),
			sessionCurrencies.Select(c => new CurrencyOpening(c.CurrencyCode, c.OpeningAmount)),
			ReadOperations(context, sessionId).Select(o => o.ToOperation()));
		// The main currency always comes first in the list built by CurrencyCash.Build, so index
		// zero holds the cash in, cash out and foreign-change figures for the main currency.
		var input = cash[0].Input;

		return new CashSessionTotalsData
		{
			// El desglose por combinación (método + moneda), pero con la
			// venta contada una sola vez, aunque tenga dos líneas con la
			// misma moneda.
			SalesByPaymentMethod = paymentsOfSession.AsEnumerable()
		                           .GroupBy(p => (p.PaymentMethod, p.CurrencyCode))
		                           .OrderBy(g => g.Key.PaymentMethod)
		                           .ThenBy(g => g.Key.CurrencyCode)
		                           .Select(g => new CashSessionSalesByMethod
		                           {
			                           PaymentMethod = g.Key.PaymentMethod,
			                           CurrencyCode = g.Key.CurrencyCode,
			                           SalesCount = g.Select(p => p.SaleId).Distinct().Count(),
			                           Total = g.Sum(p => p.Amount),
			                           ForeignTotal =
				                           g.Sum(p => p.ToPart().ForeignValue)
		                           })
		                           .ToList(),
			SalesCount = sessionSales.Count(),
			CustomerPaymentsByMethod = collectedFromCustomers.AsEnumerable()
		                           .GroupBy(p => (p.PaymentMethod, p.CurrencyCode))
		                           .OrderBy(g => g.Key.PaymentMethod)
		                           .ThenBy(g => g.Key.CurrencyCode)
		                           .Select(g => new CashSessionPaymentsByMethod
		                           {
			                           PaymentMethod = g.Key.PaymentMethod ?? string.Empty,
			                           CurrencyCode = g.Key.CurrencyCode,
			                           PaymentsCount = g.Count(),
			                           Total = g.Sum(p => p.Amount + p.CashRounding),
			                           ForeignTotal =
				                           g.Sum(p => p.ToPaymentPart().ForeignValue)
		                           })
		                           .ToList(),
			RefundsByMethod = returns.SelectMany(RefundPayments)
		                          .GroupBy(p => (p.Method, p.CurrencyCode))
		                          .OrderBy(g => g.Key.Method)
		                          .ThenBy(g => g.Key.CurrencyCode)
		                          .Select(g => new CashSessionRefundsByMethod
		                          {
			                          PaymentMethod = g.Key.Method,
			                          CurrencyCode = g.Key.CurrencyCode,
			                          RefundsCount = g.Count(),
			                          Total = g.Sum(p => p.Amount),
			                          ForeignTotal = g.Sum(p => p.ForeignAmount ?? 0)
		                          })
		                          .ToList(),
			CashIn = input.CashIn,
			CashOut = input.CashOut,
			Discounts = discounts,
			CashRounding = cashRounding,
			RefundsToDebt = returns.Sum(r => r.DebtAmount),
			ForeignPaymentChange = input.ForeignPaymentChange,
			CurrencyInputs = cash,
			Currencies = sessionCurrencies
		};
	}

	/// <summary>
	/// Cuántas ventas y cuánto total hay por cada usuario del cajero en la
	/// sesión, para conciliar cuánto de lo cobrado le corresponde a cada uno.
	/// </summary>
	public Task<List<(int? UserId, int SalesCount, decimal Total)>> GetSalesByUserAsync(int sessionId)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();

			var rows = from payment in context.SalePayments.AsNoTracking()
					   join sale in context.Sales.IgnoreAutoIncludes() on payment.SaleId equals sale.Id
					   where sale.CashSessionId == sessionId
					   group payment by sale.UserId
				into grouped
					   select new
					   {
						   grouped.Key,
						   SalesCount = grouped.Select(p => p.SaleId).Distinct().Count(),
						   Total = grouped.Sum(p => p.Amount)
					   };

			return rows.AsEnumerable()
				.Select(row => (row.Key, row.SalesCount, row.Total))
				.ToList();
		});
	}

	/// <summary>
	/// Las monedas de cada una de las sesiones pedidas. Se cargan aparte
	/// cuando se muestran varias, y el query de la sesión no tiene que
	/// arrastrarlas por cada fila.
	/// </summary>
	public Task<List<CashSessionCurrency>> GetCurrenciesAsync(IReadOnlyList<int> sessionIds)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			return context.CashSessionCurrencies.AsNoTracking()
				.Where(c => sessionIds.Contains(c.CashSessionId))
				.ToList();
		});
	}

	/// <summary>
	/// Todo lo que hubo en la caja durante una sesión, para el arqueo.
	/// </summary>
	public Task<List<CashSessionOperationData>> GetSessionOperationsAsync(int sessionId)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			return ReadOperations(context, sessionId);
		});
	}

	/// <summary>
	/// Las operaciones de una sesión para el arqueo: ventas, cobros de
	/// clientes, movimientos de efectivo, devoluciones y aperturas del cajón.
	/// </summary>
	private static List<CashSessionOperationData> ReadOperations(ZenravanDbContext context, int sessionId)
	{
		var result = new List<CashSessionOperationData>();

		var payments = from payment in context.SalePayments.AsNoTracking()
					   join sale in context.Sales.IgnoreAutoIncludes() on payment.SaleId equals sale.Id
					   where sale.CashSessionId == sessionId
					   select new
					   {
						   payment,
						   number = sale.Number,
						   at = sale.SaleDateTime,
						   customer = sale.CustomerNameSnapshot,
						   method = sale.PaymentMethod,
						   cashRounding = sale.CashRounding,
						   user = sale.UserId,
						   authorized = sale.DiscountAuthorizedById
					   };

		foreach (var entry in payments.ToList())
		{
			var part = entry.payment.ToPart();
			var details = new List<string> { $"N.º {entry.number}" };

			if (!string.IsNullOrEmpty(entry.customer)) details.Add(entry.customer);

			if (entry.method == "Mixto")
				details.Add("mixto");
			if (!string.IsNullOrEmpty(part.Reference)) details.Add($"ref. {part.Reference}");

			result.Add(new CashSessionOperationData
			{
				Id = entry.payment.Id,
				OccurredAtUtc = entry.at,
				Kind = "Sale",
				PaymentMethod = part.Method,
				Amount = CurrencyCash.DrawerAmount(part),
				Detail = string.Join(" · ", details),
				UserId = entry.user,
				AuthorizedById = entry.authorized,
				CurrencyCode = part.CurrencyCode,
				ExchangeRate = part.ExchangeRate,
				// Sólo el efectivo lleva el redondeo de la venta.
				CashRounding = PaymentMethods.IsCash(part.Method) ? entry.cashRounding : 0
			});

			AddPartialOperations(result, entry.payment.Id, entry.at, part, string.Join(" · ", details), entry.user,
				entry.authorized);
		}

		// Los cobros de clientes son movimientos en la cuenta del cliente,
		// sin venta de por medio, y cuentan igual que un cobro más.
		foreach (var movement in context.CustomerBalanceMovements.AsNoTracking().IgnoreAutoIncludes()
					 .Where(m => m.CashSessionId == sessionId
					             && m.MovementType == CustomerBalanceMovementType.Payment)
					 .ToList())
		{
			var part = movement.ToPaymentPart();
			result.Add(new CashSessionOperationData
			{
				Id = movement.Id,
				OccurredAtUtc = movement.MovementDateTime,
				Kind = "CustomerPayment",
				PaymentMethod = part.Method,
				Amount = CurrencyCash.DrawerAmount(part),
				Detail = movement.CustomerNameSnapshot,
				UserId = movement.UserId,
				AuthorizedById = movement.AuthorizedById,
				CurrencyCode = part.CurrencyCode,
				ExchangeRate = part.ExchangeRate,
				CashRounding = movement.CashRounding
			});

			// The movement id is negated so that its change rows do not share an id with a sale
			// payment that has the same number.
			AddPartialOperations(result, -movement.Id, movement.MovementDateTime, part, movement.CustomerNameSnapshot,
				movement.UserId, movement.AuthorizedById);
		}

		result.AddRange(context.CashMovements.AsNoTracking()
			.Where(m => m.CashSessionId == sessionId)
			.Select(m => new CashSessionOperationData
			{
				Id = m.Id,
				OccurredAtUtc = m.MovementDateTime,
				Kind = m.MovementType == CashMovementType.CashIn
					? "CashIn"
					: "CashOut",
				PaymentMethod = string.Empty,
				Amount = m.Amount,
				Detail = m.Reason ?? string.Empty,
				UserId = m.UserId,
				AuthorizedById = m.AuthorizedById,
				CurrencyCode = m.CurrencyCode
			})
			.ToList());

		// Las devoluciones restan lo que se le entregó al cliente.
		var refunds = from refund in context.SaleReturns.AsNoTracking().IgnoreAutoIncludes()
					  join sale in context.Sales.IgnoreAutoIncludes() on refund.SaleId equals sale.Id
					  where refund.CashSessionId == sessionId
					  select new
					  {
						  refund,
						  number = sale.Number,
						  customer = sale.CustomerNameSnapshot
					  };

		foreach (var entry in refunds.ToList())
		{
			var refund = entry.refund;

			var detail = string.IsNullOrEmpty(entry.customer)
				? $"N.º {entry.number}"
				: $"N.º {entry.number} · {entry.customer}";

			// Cada parte del reembolso se cuenta en la columna de su moneda.
			var operationId = refund.Id * 3;
			foreach (var part in RefundPayments(refund))
				result.Add(new CashSessionOperationData
				{
					Id = operationId++,
					OccurredAtUtc = refund.ReturnDateTime,
					Kind = "Refund",
					PaymentMethod = part.Method,
					Amount = part.CurrencyCode == null ? part.Amount : part.ForeignAmount ?? 0,
					Detail = detail,
					UserId = refund.UserId,
					AuthorizedById = refund.AuthorizedById,
					CurrencyCode = part.CurrencyCode,
					ExchangeRate = part.ExchangeRate
				});

			// Lo que se descontó de la deuda del cliente: no sale de ninguna
			// caja, pero aparece aparte en el detalle.
			if (refund.DebtAmount > 0)
				result.Add(new CashSessionOperationData
				{
					Id = operationId,
					OccurredAtUtc = refund.ReturnDateTime,
					Kind = "Refund",
					PaymentMethod = "Crédito",
					Amount = refund.DebtAmount,
					Detail = $"{detail} · de su deuda",
					UserId = refund.UserId,
					AuthorizedById = refund.AuthorizedById
				});
		}

		result.AddRange(context.CashDrawerOpenings.AsNoTracking()
						  .Where(o => o.CashSessionId == sessionId)
						  .Select(o => new
						  {
							  o.Id,
							  o.OpenedAtUtc,
							  o.IsTest,
							  o.UserId,
							  o.AuthorizedById
						  })
						  .AsEnumerable()
						  .Select(o => new CashSessionOperationData
						  {
							  Id = o.Id,
							  OccurredAtUtc = o.OpenedAtUtc,
							  Kind = "DrawerOpened",
							  PaymentMethod = string.Empty,
							  Amount = 0,
							  Detail = CashDrawer.DescribeOpening(o.IsTest),
							  UserId = o.UserId,
							  AuthorizedById = o.AuthorizedById
						  })
						  .ToList());

		return result;
	}

	/// <summary>
	/// El vuelto en efectivo de un cobro en otra moneda: una fila por el que
	/// salió en legal y otra por el que salió de otra caja, cada una en su
	/// moneda.
	/// </summary>
	private static void AddPartialOperations(List<CashSessionOperationData> result, int id, DateTime at,
		SalePaymentPart part, string detail, int? user, int? authorized)
	{
		// Change given in main currency for a foreign cash payment becomes its own row, with no
		// currency code, so it is subtracted from the main column.
		if (part.IsForeignCash && part.MainChange is > 0)
			result.Add(new CashSessionOperationData
			{
				Id = id,
				OccurredAtUtc = at,
				Kind = "ChangeForForeignPayment",
				PaymentMethod = "Efectivo",
				Amount = part.MainChange.Value,
				Detail = detail,
				UserId = user,
				AuthorizedById = authorized
			});

		// Change taken from another currency's drawer is recorded in that currency, with its own
		// rate.
		if (PaymentMethods.IsCash(part.Method) && part.ChangeFromAnotherDrawer > 0)
			result.Add(new CashSessionOperationData
			{
				Id = id,
				OccurredAtUtc = at,
				Kind = "ChangeForForeignPayment",
				PaymentMethod = "Efectivo",
				Amount = part.ChangeFromAnotherDrawer,
				Detail = detail,
				UserId = user,
				AuthorizedById = authorized,
				CurrencyCode = part.ChangeCurrencyCode,
				ExchangeRate = part.ChangeExchangeRate
			});
	}

	/// <summary>
	/// Lo que se le entregó a un cliente de su devolución: la parte en legal
	/// y, cuando hubo reembolso en otra moneda, otra con esa moneda; lo que
	/// fue a su deuda queda fuera porque no sale de la caja.
	/// </summary>
	private static IEnumerable<SalePaymentPart> RefundPayments(SaleReturn refund)
	{
		// A return with no refund method or no positive refund hands nothing out of the drawer, so
		// it yields no parts. Its debt portion is reported separately by the caller.
		if (refund.RefundMethod is not { } method || refund.RefundAmount <= 0)
			yield break;
		if (refund.MainRefundAmount > 0)
			yield return new SalePaymentPart(method, refund.MainRefundAmount, null, null, null, null, null, null,
				null, null, null);
		// Only the part above the main-currency amount goes in the foreign column. For example,
		// with RefundAmount 100 and MainRefundAmount 40, this part carries 60 in main currency
		// plus its own foreign amount and rate.
		if (refund.RefundCurrencyCode is { } code)
			yield return new SalePaymentPart(method, refund.RefundAmount - refund.MainRefundAmount, null, null, code,
				refund.RefundExchangeRate, refund.RefundForeignAmount, null, null, null, null);
	}

	public async Task<PagedResult<CashSession>> GetPagedSessionsAsync(PaginationInfo paginationInfo,
		CashSessionFilter? filter = null)
	{
		return await Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			var query = ApplyFilter(context.CashSessions, filter);

			var totalItems = query.Count();
			// The cast to double keeps the division from truncating. For example, 21 items with a
			// page size of 10 gives 3 pages, and zero items gives 0 pages.
			var totalPages = (int)Math.Ceiling((double)totalItems / paginationInfo.PageSize);
			var data = query.OrderByDescending(s => s.Id)
				.Skip((paginationInfo.PageNumber - 1) * paginationInfo.PageSize)
				.Take(paginationInfo.PageSize)
				.ToList();

			return new PagedResult<CashSession>
			{
				Data = data,
				TotalItems = totalItems,
				TotalPages = totalPages
			};
		});
	}

	/// <summary>
	/// Todas las sesiones que calzan, sin paginación, para el export.
	/// </summary>
	public async Task<List<CashSession>> GetAllSessionsAsync(CashSessionFilter? filter = null)
	{
		return await Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			return ApplyFilter(context.CashSessions, filter).OrderByDescending(s => s.Id).ToList();
		});
	}

	private static IQueryable<CashSession> ApplyFilter(IQueryable<CashSession> query, CashSessionFilter? filter)
	{
		// A null filter returns every session. The date bounds are inclusive on both ends and are
		// compared with the opening time.
		if (filter == null) return query;
		if (filter.StartDate.HasValue)
			query = query.Where(s => s.OpenedAtUtc >= filter.StartDate.Value);
		if (filter.EndDate.HasValue)
			query = query.Where(s => s.OpenedAtUtc <= filter.EndDate.Value);
		return query;
	}

	/// <summary>
	/// Abre la caja. Sólo fija lo que se ingresa al abrir: el conteo y la
	/// diferencia se guardan al cerrar.
	/// </summary>
	public Task<int> OpenAsync(CashSession session, IReadOnlyList<CurrencyOpening> currencies)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			using var transaction = context.Database.BeginTransaction();

			// Dos cajas abiertas al mismo tiempo descuadran el historial;
			// no se puede confiar sólo en la UI porque dos terminales pueden
			// coincidir.
			if (context.CashSessions.Any(s => s.ClosedAtUtc == null))
				throw new InvalidOperationException(
					"Ya hay una caja abierta. Ciérrala antes de abrir una nueva.");

			if (session.OpeningAmount < 0 || currencies.Any(c => c.Amount < 0))
				throw new InvalidOperationException("El monto inicial no puede ser negativo");

			context.CashSessions.Add(session);
			// This first save is needed so that session.Id is generated before the currency rows
			// refer to it.
			context.SaveChanges();

			context.CashSessionCurrencies.AddRange(currencies.Select(c => new CashSessionCurrency
			{
				CashSessionId = session.Id,
				CurrencyCode = c.CurrencyCode,
				OpeningAmount = c.Amount
			}));
			context.SaveChanges();

			// Nothing is kept unless commit is reached: any throw above disposes the transaction
			// and rolls back both inserts.
			transaction.Commit();
			return session.Id;
		});
	}

	/// <summary>
	/// Registra entrada o salida de efectivo sin vender ni devolver: el
	/// monto y el motivo se guardan en el movimiento, que es de cualquier
	/// moneda.
	/// </summary>
	public Task RegisterMovementAsync(CashMovement movement)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			using var transaction = context.Database.BeginTransaction();

			// Se revalida dentro de la transacción: pudo cerrarse desde otra
			// terminal entre el momento en que se abrió el formulario y ahora
			if (!context.CashSessions.Any(s => s.Id == movement.CashSessionId && s.ClosedAtUtc == null))
				throw new InvalidOperationException("La caja ya no está abierta, no se registró el movimiento.");

			// The direction comes from MovementType, not from the sign, so the amount must always
			// be positive.
			if (movement.Amount <= 0)
				throw new InvalidOperationException("El monto debe ser mayor a cero");

			// Cuánto se espera que haya en esa moneda antes de este movimiento.
			var cash = CashSessionQuery.ReadTotals(context, movement.CashSessionId).CurrencyInputs
				.FirstOrDefault(c => c.CurrencyCode == movement.CurrencyCode);
			var beforeMovements = cash?.ExpectedAmount ?? 0;

			if (movement.MovementType == CashMovementType.CashOut
			    && !CurrencyCash.CanWithdraw(movement.Amount, beforeMovements))
				throw new InvalidOperationException("No puedes retirar más efectivo del que hay en caja");

			context.CashMovements.Add(movement);
			context.SaveChanges();

			transaction.Commit();
		});
	}

	/// <summary>
	/// Cierra la caja: fija el monto esperado de cada moneda (lo recalcula
	/// al momento) y, si hay conteo, la diferencia de cada una. Una sola
	/// transacción para que el arqueo refleje un total bien calculado.
	/// </summary>
	public Task CloseAsync(int sessionId, decimal? counted, string? note, IReadOnlyList<CurrencyCount> counts,
		IReadOnlyDictionary<string, decimal?> rates, DateTime closedAtUtc, int? userId = null,
		int? authorizedById = null)
	{
		return Task.Run(() =>
		{
			using var context = _contextFactory.CreateDbContext();
			using var transaction = context.Database.BeginTransaction();

			// Reading the session together with ClosedAtUtc being null makes a second close, or a
			// close from another terminal, fail here instead of overwriting the first close.
			var session = context.CashSessions.SingleOrDefault(s => s.Id == sessionId && s.ClosedAtUtc == null)
			              ?? throw new InvalidOperationException("La caja ya no está abierta.");

			// The totals are read before any field changes, so the expected amounts are the ones
			// from before the close.
			var totalsData = CashSessionQuery.ReadTotals(context, sessionId);

			if (counted is < 0 || counts.Any(c => c.CountedAmount < 0))
				throw new InvalidOperationException("El monto contado no puede ser negativo");

			// A negative count throws before anything is changed.
			session.ClosedAtUtc = closedAtUtc;

			// La moneda local es siempre la primera
			session.ExpectedAmount = totalsData.CurrencyInputs[0].ExpectedAmount;
			session.CountedAmount = counted;
			session.DifferenceAmount =
				counted == null ? null : CashSessionTotals.ResolveDifference(session.ExpectedAmount.Value, counted.Value);
			session.ClosingNote = string.IsNullOrWhiteSpace(note) ? null : note;
			session.ClosedByUserId = userId;
			session.ClosedAuthorizedById = authorizedById;

			// A cada moneda extranjera que hubo se le fija lo que había al
			// cerrar, lo que se contó y el tipo de cambio que se usó. Una
			// moneda que no se registró al abrir se agrega.
			foreach (var line in totalsData.CurrencyInputs.Where(c => c.CurrencyCode != null))
			{
				var sessionCurrency = context.CashSessionCurrencies.SingleOrDefault(c =>
					c.CashSessionId == sessionId && c.CurrencyCode == line.CurrencyCode);

				// A currency can appear only through movements or payments. It is added here with
				// its computed opening amount, so the close still records it.
				if (sessionCurrency == null)
				{
					sessionCurrency = new CashSessionCurrency
					{
						CashSessionId = sessionId,
						CurrencyCode = line.CurrencyCode!,
						OpeningAmount = line.Input.OpeningAmount
					};
					context.CashSessionCurrencies.Add(sessionCurrency);
				}

				// Si se contó la moneda local, cada moneda tiene que traer
				// su conteo.
				var count = counts.FirstOrDefault(c => c.CurrencyCode == line.CurrencyCode);
				// Counting the main currency requires a count for every foreign currency too.
				// CurrencyCount appears to be a value type, since FirstOrDefault here yields a
				// default whose CountedAmount is null.
				if (counted != null && count.CountedAmount == null)
					throw new InvalidOperationException("Cuenta el efectivo para ver la diferencia");

				sessionCurrency.ExpectedAmount = line.ExpectedAmount;
				sessionCurrency.CountedAmount = counted == null ? null : count.CountedAmount;
				sessionCurrency.DifferenceAmount = counted == null
					? null
					: CashSessionTotals.ResolveDifference(line.ExpectedAmount, sessionCurrency.CountedAmount!.Value);

				// A currency with no rate supplied is stored with a null rate.
				sessionCurrency.ClosingExchangeRate = rates.TryGetValue(line.CurrencyCode!, out var rate) ? rate : null;
			}

			// One save for the session and all currency rows, then commit, so the close is stored
			// completely or not at all.
			context.SaveChanges();
			transaction.Commit();
		});
	}
}
