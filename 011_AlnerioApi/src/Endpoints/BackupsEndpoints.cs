/*
 * Exposes backup operations as authorized HTTP endpoints under /api/backups. Each handler turns
 * the request into a query or command and sends it through ISender; most wrap the result in
 * ApiResponse. The download handler instead returns the file itself and records an export time in
 * BackupStatusStore once the response completes.
 */
using Alnerio.Application.Backup;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class BackupsEndpoints
{
    public static void MapBackupsEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped below it.
        var group = app.MapGroup("/api/backups")
            .WithTags("Backups")
            .RequireAuthorization();

        group.MapGet("", async (ISender sender) =>
        {
            var result = await sender.Send(new ListBackupsQuery());
            return Results.Ok(ApiResponse<IReadOnlyList<BackupInfo>>.Ok(result));
        })
        .WithName("ListBackups");

        group.MapPost("", async (ISender sender) =>
        {
            var result = await sender.Send(new BackupNowCommand());
            return Results.Ok(ApiResponse<BackupInfo>.Ok(result));
        })
        .WithName("BackupNow");

        group.MapGet("/status", async (ISender sender) =>
        {
            var result = await sender.Send(new GetBackupStatusQuery());
            return Results.Ok(ApiResponse<BackupStatusDto>.Ok(result));
        })
        .WithName("GetBackupStatus");

        // The route's fileName is passed unchanged to GetBackupFileQuery, which supplies the path
        // and name used for the download.
        group.MapGet("/{fileName}/download", async (string fileName, ISender sender, HttpContext http, BackupStatusStore status) =>
        {
            var file = await sender.Send(new GetBackupFileQuery(fileName));

            // Record once the response has completed so the timestamp reflects
            // the end of the transfer, not the start.
            http.Response.OnCompleted(() =>
            {
                status.RecordExport(DateTime.UtcNow);
                return Task.CompletedTask;
            });

            // Served as a generic binary download named with file.FileName.
            return Results.File(file.FullPath, "application/octet-stream", file.FileName);
        })
        .WithName("DownloadBackup");

        group.MapPost("/restore", async (RestoreRequest req, ISender sender) =>
        {
            // The success message is returned only if this command completes without throwing.
            await sender.Send(new RequestRestoreCommand(req.FileName));
            return Results.Ok(ApiResponse.Ok("Restore staged; the server is restarting."));
        })
        .WithName("RequestRestore");
    }

    /// <summary>
    /// Request body for the restore endpoint.
    /// </summary>
    private sealed record RestoreRequest(string FileName);
}
