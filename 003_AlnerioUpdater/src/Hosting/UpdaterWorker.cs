using Alnerio.Updater.Configuration;
using Alnerio.Updater.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Updater.Hosting;

/// <summary>
/// The service's work loop: first resolves whatever the journal says was left in progress, then
/// polls the request drop directory for a relayed <c>keyset.json</c> (adopted first, so a rotated
/// key applies to the request next to it) and for <c>update-request.json</c>, which runs the apply
/// pipeline. Each drop is archived and removed once it has been taken, a request before it runs.
/// </summary>
public sealed class UpdaterWorker : BackgroundService
{
    public const string KeySetFileName = "keyset.json";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly ApplyPipeline _pipeline;
    private readonly RequestInbox _inbox;
    private readonly ILogger<UpdaterWorker> _logger;

    public UpdaterWorker(ApplyPipeline pipeline, UpdaterConfig config, ILogger<UpdaterWorker> logger)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _inbox = new RequestInbox(config.Paths.RequestsDir, config.Paths.RequestArchiveDir);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var resumed = await _pipeline.ResumeAsync(stoppingToken).ConfigureAwait(false);
        _logger.LogInformation("Journal resolved at start: {Outcome} ({Reason})", resumed.Outcome, resumed.Reason);
        _logger.LogInformation("Watching {Dir} for {Request} and {KeySet}", _inbox.PathOf(""), RequestInbox.RequestFileName, KeySetFileName);

        while (!stoppingToken.IsCancellationRequested)
        {
            string? keySet = _inbox.TryRead(KeySetFileName, out var unsafeKeySet);
            if (keySet is not null || unsafeKeySet is not null)
            {
                string reason = unsafeKeySet ?? string.Empty;
                bool adopted = keySet is not null && _pipeline.AdoptKeySet(keySet, out reason);
                if (keySet is null)
                    _logger.LogWarning("Refusing the key set drop: {Reason}", reason);
                _inbox.Consume(KeySetFileName, keySet ?? string.Empty, adopted ? "Adopted" : "Rejected");
            }

            string? body = _inbox.TryRead(RequestInbox.RequestFileName, out var unsafeRequest);
            if (body is not null || unsafeRequest is not null)
            {
                // Taken is taken: the drop is removed before the apply runs, so an apply interrupted
                // here, even by a kill, is resolved from the journal at the next start, never re-run
                // from the drop.
                _inbox.Consume(RequestInbox.RequestFileName, body ?? string.Empty, "Taken");
                var result = await ApplyOrRejectAsync(body, unsafeRequest, stoppingToken).ConfigureAwait(false);
                _logger.LogInformation("Update request finished: {Outcome} ({Reason})", result.Outcome, result.Reason);
            }

            await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false);
        }
    }

    private Task<ApplyResult> ApplyOrRejectAsync(string? body, string? unsafeReason, CancellationToken ct)
    {
        if (body is null)
            return _pipeline.RejectUnreadableRequestAsync("unsafe request drop: " + unsafeReason, ct);
        ParsedRequest request;
        try { request = UpdateRequestReader.Read(body); }
        catch (UpdateRequestFormatException ex) { return _pipeline.RejectUnreadableRequestAsync(ex.Message, ct); }
        return _pipeline.ApplyAsync(request, ct);
    }
}
