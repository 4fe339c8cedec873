using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Domain.POS.Services;

/// <summary>Dia de emissão sob o policy configurado em <c>NumeratorSettings.ResetPolicy</c>.</summary>
public static class BusinessDay
{
    public static string PeriodKeyFor(DateTime utcNow, string timeZoneId, int cutoffMinutes, NumeratorResetPolicy policy)
    {
        // The Never policy never resets, so every instant shares the same empty key.
        if (policy == NumeratorResetPolicy.Never) return string.Empty;

        var atZone = utcNow;
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            atZone = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), tz);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // fuso desconhecido: mantém o instante em UTC
        }

        // day_cutoff: "a venda do fim da noite ainda pertence ao dia comercial que começou há pouco"
        var businessDate = atZone.AddMinutes(-cutoffMinutes).Date;
        // Invariant culture keeps the key identical on any server locale.
        return businessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Resolve o fuso pelo id; vazio ou desconhecido cai em UTC.</summary>
    public static System.TimeZoneInfo ResolveZone(string? timeZoneId)
    {
        // Blank or unknown ids yield UTC instead of throwing, the same fallback PeriodKeyFor uses.
        if (string.IsNullOrWhiteSpace(timeZoneId)) return System.TimeZoneInfo.Utc;
        try { return System.TimeZoneInfo.FindSystemTimeZoneById(timeZoneId); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return System.TimeZoneInfo.Utc; }
    }

    public static DateTime ToLocal(DateTime utc, System.TimeZoneInfo zone) =>
        System.TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    /// <summary>
    /// Dia cujo período principal contém o instante: recorta o horário do corte ao começar —
    /// o que começa dentro do período principal pertence ao período que começou nele.
    /// </summary>
    public static DateOnly DateOf(DateTime utc, System.TimeZoneInfo zone, int cutoffMinutes) =>
        DateOnly.FromDateTime(ToLocal(utc, zone).AddMinutes(-cutoffMinutes));

    /// <summary>
    /// Piso UTC (inclusivo) do período principal: <c>date + cutoffMinutes</c> no fuso do
    /// estabelecimento. Invariante: mesmo cutoff em todos os pisos — a janela única que separa
    /// principal e reforço é independente da data.
    /// </summary>
    public static DateTime StartUtc(DateOnly date, System.TimeZoneInfo zone, int cutoffMinutes)
    {
        // Example: cutoff 240 on 2024-03-10 gives 04:00 local, and that is the floor of that day's
        // period.
        var local = date.ToDateTime(TimeOnly.MinValue).AddMinutes(cutoffMinutes);
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

        // pular janela de DST: um piso de cutoff cair dentro dele não pode virar ArgumentException
        // derrubando o caixa no meio da emissão; avança a grade (15 min) até achar a parede do relógio
        for (var step = 0; zone.IsInvalidTime(local) && step < 96; step++)
            local = local.AddMinutes(15);

        // An ambiguous local time (clocks set back) is left for the runtime conversion to settle.
        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }
}
