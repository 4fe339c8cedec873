namespace Alnerio.Domain.POS;

/// <summary>
/// Uma linha do cupom de encerramento: quantidade × preço unitário → total.
/// O snapshot mostra essas linhas, não o elapsed seco.
/// </summary>
public sealed record TimedSegmentLine(int Quantity, decimal UnitPrice, int Minutes);

/// <summary>
/// Resultado da cobrança de um segmento (mesma <c>PeriodStartedAt</c>). Quando o operador cobra
/// antes de terminar, o segmento continua e as próximas chamadas descontam o mínimo já pago
/// via <c>TimedSessionStarted.PaidUpToMinutes</c>:
/// <list type="bullet">
/// <item><c>FirstPeriod</c> é nulo quando o mínimo já foi pago em cobrança anterior;</item>
/// <item><c>CarryMinutes</c> devolve o que sobrou do mínimo ao fim do segmento (cronômetro
/// sobreposto), para acumular em <c>PaidUpToMinutes</c>.</item>
/// </list>
/// </summary>
public sealed record TimedBill(
    TimedSegmentLine? FirstPeriod,
    TimedSegmentLine? Extra,
    int BilledMinutes,
    int CarryMinutes,
    int ElapsedMinutes,
    bool ClockSkew);

/// <summary>
/// Aritmética de cobrança por tempo — função pura e injetável (catálogo §7.7,
/// appendix B.7 rule 2). Nova table_rate nunca muda o cálculo, por desenho.
///
/// Minutos são piso inteiro do delta em segundos (B.8 rule 1); valores monetários
/// arredondam meia-unidade-para-fora (B.8 rule 2).
/// </summary>
public static class TimedBilling
{
    /// <summary>
    /// Fecha o segmento que começou em <paramref name="segmentStartedAt"/>.
    /// <paramref name="sessionStartedAt"/> ancora a carência (B.7 rule 4): o grace da 1ª
    /// cobrança vale para ela toda, mesmo depois de uma continuação.
    /// </summary>
    public static TimedBill ComputeSegment(
        DateTime sessionStartedAt,
        DateTime segmentStartedAt,
        DateTime stoppedAt,
        int pausedMinutes,
        decimal ratePerHour,
        int blockMinutes,
        int minimumMinutes,
        int graceMinutes,
        int? paidUpToMinutes)
    {
        // A zero block would divide by zero when counting extra blocks.
        if (blockMinutes < 1)
            throw new ArgumentOutOfRangeException(nameof(blockMinutes));

        // A stop before the segment start is clamped to the start and flagged, so elapsed never
        // goes negative from a skewed clock.
        var clockSkew = stoppedAt < segmentStartedAt;
        var effectiveStop = clockSkew ? segmentStartedAt : stoppedAt;

        // B.8 rule 1: elapsed = piso do delta em minutos; elapsed ≥ 0.
        var elapsedSinceSession = effectiveStop < sessionStartedAt
            ? 0
            : (int)Math.Floor((effectiveStop - sessionStartedAt).TotalMinutes);
        // Negative paused minutes count as zero; pauses longer than the session also floor elapsed
        // at 0.
        var elapsed = Math.Max(0, elapsedSinceSession - Math.Max(0, pausedMinutes));

        // A null paidUpToMinutes marks the first charge of the session, so only then is the
        // minimum billed as its own line.
        var firstPeriodDue = paidUpToMinutes is null;
        // A zero minimum falls back to one block, so the first period always charges at least
        // blockMinutes.
        var cumulativeMinimum = minimumMinutes == 0 ? blockMinutes : minimumMinutes;
        var paid = paidUpToMinutes ?? cumulativeMinimum;
        // Negative while still inside the minimum already paid; no extra block is billed then.
        var coveredGlobal = elapsed - paid;

        // B.7 rule 4: carência única, ancorada no início da primeira cobrança.
        var extraBlocks = coveredGlobal <= graceMinutes
            ? 0
            : (int)Math.Ceiling((coveredGlobal - graceMinutes) / (double)blockMinutes);

        // Example: rate 30, minimum 60, block 15, grace 5, elapsed 82 → first line 1 × 30.00 for
        // 60 min; covered 22, (22−5)/15 rounds up to 2 extra blocks of 7.50.
        var first = firstPeriodDue
            ? new TimedSegmentLine(1, Price(ratePerHour, cumulativeMinimum), cumulativeMinimum)
            : null;
        var extra = extraBlocks > 0
            ? new TimedSegmentLine(extraBlocks, Price(ratePerHour, blockMinutes), extraBlocks * blockMinutes)
            : null;

        var billed = (firstPeriodDue ? cumulativeMinimum : 0) + (extraBlocks * blockMinutes);
        // Minutes paid but not yet used. With the example above: 60 + 30 − 82 = 8, which the next
        // charge passes back as paidUpToMinutes.
        var carry = paid + extraBlocks * blockMinutes - elapsed;

        return new TimedBill(first, extra, billed, carry, elapsed, clockSkew);
    }

    /// <summary>Wrapper retrocompatível do caminho limpo (sem paidUpToMinutes anterior).</summary>
    public static TimedBill Compute(
        DateTime startedAt,
        DateTime stoppedAt,
        int pausedMinutes,
        decimal ratePerHour,
        int blockMinutes,
        int minimumMinutes,
        int graceMinutes,
        bool continues,
        int carriedMinimumMinutes) =>
        ComputeSegment(startedAt, startedAt, stoppedAt, pausedMinutes, ratePerHour,
            blockMinutes, minimumMinutes, graceMinutes,
            continues ? carriedMinimumMinutes : null);

    /// <summary>Preço nativo R$/h → R$ dos minutos, meia-unidade-para-fora em R$0,01.</summary>
    public static decimal Price(decimal ratePerHour, int minutes) =>
        Math.Round(ratePerHour * minutes / 60m, 2, MidpointRounding.AwayFromZero);
}
