namespace Alnerio.Application.Import;

using System.IO.Compression;
using Alnerio.Domain.Common;

/// <summary>
/// The CPU-bound half of an upload: reading the workbook and the header row. Bounded, because an
/// Open XML parse of a large file otherwise occupies the pool thread the request is serviced on and
/// starves everything behind it. The slot pool is a semaphore, not a queue: when it stays full for
/// the time budget the request fails instead of waiting behind an unbounded number of parses.
/// </summary>
public sealed class ImportParseSlots
{
    private readonly SemaphoreSlim _slots;

    /// <summary>
    /// Two parses at once by default; initial and maximum counts match so an extra Release throws
    /// instead of widening the pool.
    /// </summary>
    public ImportParseSlots(int count = 2) => _slots = new SemaphoreSlim(count, count);

    public Task<bool> WaitAsync(TimeSpan limit, CancellationToken ct) => _slots.WaitAsync(limit, ct);

    public void Release() => _slots.Release();
}

public sealed class ImportFileReader
{
    private readonly IImportWorkbook _workbook;
    private readonly ImportParseSlots _slots;

    public ImportFileReader(IImportWorkbook workbook, ImportParseSlots slots)
    {
        _workbook = workbook;
        _slots = slots;
    }

    /// <summary>
    /// Reads one sheet, on a thread of its own. A workbook that will not parse inside the time
    /// budget is cancelled there, and the wait is capped as well so a reader that never observes
    /// the token cannot hold the request forever either.
    /// </summary>
    public async Task<ParsedImportFile> ReadAsync(
        string fileName, byte[] content, string? sheet, CancellationToken ct, TimeSpan? budget = null)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // Extension is lower-cased first, so "DATA.XLSX" passes; anything else, including no
        // extension, is refused before any bytes are read.
        if (extension is not (".xlsx" or ".csv"))
        {
            throw new DomainException("IMPORT_FILE_TYPE", "Only .xlsx and .csv files can be imported.");
        }

        // 5 MB is 5,242,880 bytes; the long literal keeps the product out of int arithmetic.
        if (content.Length > 5L * 1024 * 1024)
        {
            throw new DomainException(
                    "IMPORT_FILE_TOO_LARGE",
                    "The file is larger than 5 MB.")
            { Details = new { maxMb = 5 } };
        }

        if (extension == ".xlsx")
        {
            // Only xlsx is a zip archive; a csv is read as it stands and has no unpacked size to
            // check.
            EnsureUncompressedSize(content);
        }

        var limit = budget ?? ImportBounds.MaxParseTime;
        // The same budget caps both the wait for a slot and the parse itself, so a request can
        // take up to about twice the limit.
        if (!await _slots.WaitAsync(limit, ct))
        {
            throw new DomainException("IMPORT_PARSE_TIMEOUT", "The file took too long to read.");
        }

        var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancel.CancelAfter(limit);
        var token = cancel.Token;

        // The task runs detached from the caller's token so it is always started and always
        // reaches the continuation that releases the slot.
        var work = Task.Run(() => extension == ".csv"
                ? CsvImportReader.Read(content, sheet)
                : _workbook.Read(new MemoryStream(content, writable: false), token), CancellationToken.None);

        // The slot is released and the token source disposed when the parse ends, not when the
        // caller gives up, so a timed-out parse keeps its slot until it truly stops.
        _ = work.ContinueWith(
                (Task<ParsedImportFile> t) =>
                {
                    // Reading a faulted task's exception is the point: it marks it observed.
                    _ = t.Exception;
                    cancel.Dispose();
                    _slots.Release();
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

        try
        {
            // On time-out this throws TimeoutException while the parse may still be running; the
            // continuation above still frees the slot later.
            var parsed = await work.WaitAsync(limit, ct);
            // Runs only on a parse that finished in time, after the slot may already be free.
            ImportCells.MarkMonthFirstDates(parsed.Rows);
            return parsed;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new DomainException("IMPORT_PARSE_TIMEOUT", "The file took too long to read.");
        }
        catch (TimeoutException)
        {
            throw new DomainException("IMPORT_PARSE_TIMEOUT", "The file took too long to read.");
        }
    }

    /// <summary>
    /// Bounds what the file occupies once opened, before any of it is read. An Open XML part is
    /// held as a node tree, and a worksheet stores one node per cell including blanks.
    /// </summary>
    private static void EnsureUncompressedSize(byte[] content)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(content, writable: false), ZipArchiveMode.Read);
            // The 50 MB cap is on declared entry lengths, summed before anything is inflated.
            if (UnpackedSizeExceeds(archive.Entries.Select(e => e.Length), 50L * 1024 * 1024))
            {
                throw new DomainException("IMPORT_WORKBOOK_TOO_BIG", "The workbook is too large once unpacked.");
            }
        }
        catch (InvalidDataException)
        {
            throw new DomainException("IMPORT_FILE_UNREADABLE", "The file could not be read as an Excel workbook.");
        }
    }

    /// <summary>
    /// True once the running total would pass <paramref name="max"/>, or when a length is negative.
    /// </summary>
    internal static bool UnpackedSizeExceeds(IEnumerable<long> lengths, long max)
    {
        long total = 0;
        foreach (var length in lengths)
        {
            // Compared as length > max - total so the sum never overflows; total stays at most max
            // throughout. For max 50 and lengths 30, 25: 25 > 20, so it stops.
            if (length < 0 || length > max - total)
            {
                return true;
            }

            total += length;
        }

        return false;
    }
}
