/*
 * Maps authenticated routes under /api/import for a spreadsheet import workflow: fetching column
 * definitions and an xlsx template for a kind, uploading a file as a draft, browsing, editing and
 * deleting draft rows, choosing a store, and committing. Each handler binds route, query or body
 * values and sends one mediator command or query. Every handler except the template route wraps
 * its result in ApiResponse; the template route returns raw file bytes. Row and draft edits carry
 * revisions that the commands receive alongside the ids, and the commit carries a revision plus a
 * request id.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Import;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

public static class ImportEndpoints
{
    /// <summary>
    /// Content type of xlsx files, used for the template download.
    /// </summary>
    private const string XlsxType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public static IEndpointRouteBuilder MapImportEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/import")
            .WithTags("Import")
            .RequireAuthorization();

        // kind is a required query string; a request without it fails binding before the handler
        // runs.
        group.MapGet("/columns", async (string kind, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new GetImportColumnsQuery(kind), ct);
            return Results.Ok(ApiResponse<ImportColumnsDto>.Ok(result));
        })
        .WithName("GetImportColumns");

        group.MapGet("/template", async (string kind, string lang, ISender sender, HttpResponse response, CancellationToken ct) =>
        {
            var template = await sender.Send(new GetImportTemplateQuery(kind, lang), ct);
            // Set on the injected response before returning, so that caches do not store the
            // template download.
            response.Headers.CacheControl = "no-store";
            return Results.File(template.Content, XlsxType, template.FileName);
        })
        .WithName("GetImportTemplate");

        group.MapPost("/drafts", async (HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            // ReadFormAsync throws on a non-form body, so such a request is rejected here with a
            // domain error instead.
            if (!http.HasFormContentType)
                throw new DomainException("IMPORT_FILE_TYPE", "Send the file as multipart form data.");

            var form = await http.ReadFormAsync(ct);
            // Only the first file in the form is used; any further files are ignored.
            var file = form.Files.FirstOrDefault()
                ?? throw new DomainException("IMPORT_FILE_TYPE", "No file was sent.");

            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, so a 5,242,881-byte file is rejected
            // here, before its bytes are copied into memory.
            if (file.Length > 5 * 1024 * 1024L)
                throw new DomainException(
                    "IMPORT_FILE_TOO_LARGE",
                    "The file is larger than 5 MB.")
                {
                    Details = new { maxMb = 5 },
                };

            // The whole file is buffered into a byte array; after the size check this is at most
            // 5,242,880 bytes per upload.
            using var content = new MemoryStream();
            await file.CopyToAsync(content, ct);

            // The optional sheet form field selects a worksheet; when it is absent, FirstOrDefault
            // yields null.
            var result = await sender.Send(new UploadImportDraftCommand(
                file.FileName, content.ToArray(), form["sheet"].FirstOrDefault()), ct);
            return Results.Ok(ApiResponse<ImportDraftDto>.Ok(result));
        })
        .DisableAntiforgery()
        // 5 MB for the file plus 64 KB of headroom for multipart framing.
        .WithMetadata(new RequestSizeLimitAttribute(5 * 1024 * 1024L + 64 * 1024L))
        .WithName("UploadImportDraft");

        group.MapGet("/drafts", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new ListImportDraftsQuery(), ct);
            return Results.Ok(ApiResponse<List<ImportDraftListItemDto>>.Ok(result));
        })
        .WithName("ListImportDrafts");

        group.MapGet("/drafts/{id:guid}", async (Guid id, ISender sender, CancellationToken ct) =>
        {
            var draft = await sender.Send(new GetImportDraftQuery(id), ct);
            return Results.Ok(ApiResponse<ImportDraftDto>.Ok(draft));
        })
        .WithName("GetImportDraft");

        // When omitted, page and pageSize default to 1 and 100 and problemsOnly defaults to false;
        // sheet has no default and must be sent.
        group.MapGet("/drafts/{id:guid}/rows", async (
            Guid id, string sheet, bool? problemsOnly, int? page, int? pageSize,
            ISender sender, CancellationToken ct) =>
        {
            var rows = await sender.Send(new GetImportDraftRowsQuery(
                id, sheet, problemsOnly ?? false, page ?? 1, pageSize ?? 100), ct);
            return Results.Ok(ApiResponse<ImportDraftRowsDto>.Ok(rows));
        })
        .WithName("GetImportDraftRows");

        // Revisions travel in the body, not as If-Match headers.
        group.MapPatch("/drafts/{id:guid}/rows/{rowId:guid}", async (
            Guid id, Guid rowId, EditImportRowBody body, ISender sender, CancellationToken ct) =>
        {
            var row = await sender.Send(new EditImportDraftRowCommand(
                id, rowId, body.RowRevision, body.DraftRevision,
                body.Cells, body.Action, body.TargetId, body.ConfirmUnit), ct);
            return Results.Ok(ApiResponse<ImportDraftRowDto>.Ok(row));
        })
        .WithName("EditImportDraftRow");

        // The row revision rides the query string because a body on DELETE
        // is not portable.
        group.MapDelete("/drafts/{id:guid}/rows/{rowId:guid}", async (
            Guid id, Guid rowId, int rowRevision, ISender sender, CancellationToken ct) =>
        {
            // Deleting a row returns the whole updated draft rather than the row.
            var draft = await sender.Send(
                new DeleteImportDraftRowCommand(id, rowId, rowRevision), ct);
            return Results.Ok(ApiResponse<ImportDraftDto>.Ok(draft));
        })
        .WithName("DeleteImportDraftRow");

        group.MapPut("/drafts/{id:guid}/store", async (
            Guid id, SetImportStoreBody body, ISender sender, CancellationToken ct) =>
        {
            var draft = await sender.Send(
                new SetImportDraftStoreCommand(id, body.StoreId, body.DraftRevision), ct);
            return Results.Ok(ApiResponse<ImportDraftDto>.Ok(draft));
        })
        .WithName("SetImportDraftStore");

        group.MapDelete("/drafts/{id:guid}", async (Guid id, ISender sender, CancellationToken ct) =>
        {
            // The command's bool is returned inside the envelope rather than as an empty response.
            var removed = await sender.Send(new DeleteImportDraftCommand(id), ct);
            return Results.Ok(ApiResponse<bool>.Ok(removed));
        })
        .WithName("DeleteImportDraft");

        group.MapPost("/drafts/{id:guid}/commit", async (Guid id, CommitImportBody body, ISender sender) =>
        {
            // Revision, RequestId and Mode come from the body; the route supplies only the draft
            // id.
            var result = await sender.Send(new CommitImportDraftCommand(
                id, body.Revision, body.RequestId, body.Mode));
            return Results.Ok(ApiResponse<ImportCommitResultDto>.Ok(result));
        })
        .WithName("CommitImportDraft");

        // Returning the builder lets the caller chain further mappings.
        return app;
    }
}
