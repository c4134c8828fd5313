namespace WeldeRia.Domain.Cash
{
    public static class CashRegisterGate
    {
        // Solo en Pro y con la casilla encendida se exige una caja abierta para vender.
        public static bool RequiresOpenSessionToSell(bool isPro, bool requireSetting)
            => isPro && requireSetting;

        // Una sesión abierta ayer se resuelve sola al primer ingreso de hoy: el local no se entera.
        public static bool ShouldAutoClose(bool isPro, DateTime openedAtLocal, DateTime nowLocal)
            => !isPro && openedAtLocal.Date < nowLocal.Date;

        // El cierre es el fin del día de apertura, o la última operación si fue después, pero nunca después de ahora.
        public static DateTime ResolveClosingLocal(DateTime openedAtLocal, DateTime? lastOperationLocal, DateTime nowLocal)
        {
            // The last tick of the opening day, 23:59:59.9999999.
            var endOfDay = openedAtLocal.Date.AddDays(1).AddTicks(-1);
            var final = lastOperationLocal is { } last && last > endOfDay ? last : endOfDay;
            // For example, a session opened at 10:00 with no later operations closes at the end of
            // that day. If that moment is still in the future, it closes now.
            return final < nowLocal ? final : nowLocal;
        }
    }
}
