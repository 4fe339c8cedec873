using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alnerio.Updater.Core.State;

namespace Alnerio.Updater.Core.Journal;

/// <summary>
/// The durable update journal.
///
/// Record format — one record per line:
/// <code>&lt;hash16hex&gt; &lt;json&gt;\n</code>
/// where <c>hash16hex</c> is the first 16 lower-case hex chars of
/// SHA-256(json) and <c>json</c> is the UTF-8 JSON of a <see cref="JournalRecord"/>.
/// </summary>
public sealed class UpdateJournal
{
    /// <summary>Journal file name inside the journal directory.</summary>
    private const string JournalFileName = "update-journal.log";

    /// <summary>Number of hex characters used from the SHA-256 digest.</summary>
    private const int HashHexLength = 16;

    private readonly string _journalDir;
    private readonly string _journalPath;
    private readonly Func<DateTimeOffset> _utcNow;

    /// <summary>
    /// Initialises a journal that stores its file inside
    /// <paramref name="journalDir"/> (created on demand).
    /// <paramref name="utcNow"/> is injectable for tests; defaults to
    /// <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    public UpdateJournal(string journalDir, Func<DateTimeOffset>? utcNow = null)
    {
        // Only the argument is checked here; the directory is created lazily on the first Append.
        ArgumentException.ThrowIfNullOrWhiteSpace(journalDir);
        _journalDir = journalDir;
        _journalPath = Path.Combine(journalDir, JournalFileName);
        // The clock is used only for record timestamps, never for ordering; order comes from
        // Ordinal alone.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The absolute path of the on-disk journal file.</summary>
    public string JournalPath => _journalPath;

    // =====================================================================
    //  Append — durable write
    // =====================================================================

    /// <summary>
    /// Appends one record to the journal and forces it to durable storage
    /// (write + fsync) before returning.
    ///
    /// Validates the transition with <see cref="UpdateStateMachine.EnsureTransition"/>,
    /// so an out-of-order state is rejected before anything is written.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Transition is illegal.
    /// </exception>
    /// <exception cref="JournalCorruptException">
    /// The journal contains a mid-file corrupt record (the caller must
    /// quarantine, not append).
    /// </exception>
    public JournalRecord Append(
        string attemptId,
        UpdateState state,
        long releaseSequence = 0,
        string? version = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(attemptId);
        Directory.CreateDirectory(_journalDir);

        var existingBytes = File.Exists(_journalPath)
            ? File.ReadAllBytes(_journalPath)
            : Array.Empty<byte>();
        // Any non-Corrupt result here may still have dropped a torn last line; the truncation
        // further down relies on that, so only mid-file damage or an ordinal gap blocks the
        // append.
        var existing = ParseBytes(existingBytes, out var readStatus);
        if (readStatus == ReadStatus.Corrupt)
        {
            throw new JournalCorruptException(
                $"cannot append to a corrupt journal '{_journalPath}'");
        }

        // -- State-machine validation -----------------------------------
        long nextOrdinal;
        if (existing.Count == 0)
        {
            // First record: only Downloaded is legal (no prior state).
            if (state != UpdateState.Downloaded)
            {
                throw new InvalidOperationException(
                    $"a new update attempt must begin in the Downloaded state, not {state}");
            }
            nextOrdinal = 0;
        }
        else
        {
            // The attemptId check applies only mid-attempt; once the last record is terminal, any
            // new attemptId is accepted.
            var last = existing[^1];

            // After a terminal record only a fresh attempt beginning at
            // Downloaded is permitted.
            if (UpdateStateMachine.IsTerminal(last.State))
            {
                if (state != UpdateState.Downloaded)
                {
                    throw new InvalidOperationException(
                        $"a new update attempt after a terminal record must begin " +
                        $"in Downloaded, not {state}");
                }
            }
            else
            {
                // Mid-attempt: attemptId must match; transition must be legal.
                if (!string.Equals(attemptId, last.AttemptId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"attemptId '{attemptId}' does not match the in-progress " +
                        $"attempt '{last.AttemptId}'");
                }
                // Throws InvalidOperationException for an illegal step, before any bytes are
                // written.
                UpdateStateMachine.EnsureTransition(last.State, state);
            }

            // The ordinal keeps counting across attempts, so after a terminal record the fresh
            // Downloaded record continues the sequence instead of restarting at 0, matching the
            // contiguity check in ParseBytes.
            nextOrdinal = last.Ordinal + 1;
        }

        // -- Build the record -------------------------------------------
        var record = new JournalRecord
        {
            Ordinal = nextOrdinal,
            AttemptId = attemptId,
            State = state,
            Timestamp = _utcNow(),
            ReleaseSequence = releaseSequence,
            Version = version,
        };

        // -- On-disk framing --------------------------------------------
        // Format: 16 lower-hex + space + JSON + '\n'
        // Hash covers ONLY the JSON bytes (record JSON is self-verifying).
        var payloadBytes = Encoding.UTF8.GetBytes(SerializeLine(record) + "\n");

        // -- Crash-safe append ------------------------------------------
        //
        // A partial record can exist on disk from a prior crash mid-append.
        // We must truncate it away before writing the new record, otherwise
        // the new record would land after the partial one and the file would
        // look corrupt to the reader.
        //
        // The truncation offset is the byte position immediately after the
        // newline that ends the last accepted record.
        // For an empty journal that offset is 0.
        var truncateTo = OffsetAfterNthNewline(
            existingBytes, existing.Count); // == position of last '\n' + 1

        // Use a FileStream so we can seek + truncate + write in one handle.
        using var fs = new FileStream(
            _journalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);

        // Truncate any partial bytes that follow the last complete record.
        if (fs.Length > truncateTo)
        {
            // Without this cut, a torn tail followed by the new record would sit mid-file and the
            // next read would report Corrupt instead of dropping it.
            fs.SetLength(truncateTo);
        }

        // Seek to the end of the (now truncated) file and write the payload.
        fs.Seek(0, SeekOrigin.End);
        // Nothing is written until every check above has passed, so a rejected transition leaves
        // the file byte-for-byte unchanged.
        fs.Write(payloadBytes);

        // Force data + metadata to stable storage BEFORE returning.
        fs.Flush(flushToDisk: true);

        return record;
    }

    // =====================================================================
    //  ReadDurableRecords — the strict public read
    // =====================================================================

    /// <summary>
    /// Returns all durable, valid journal records in ordinal order.
    ///
    /// A torn TAIL (partial final line) is silently dropped — it is a normal
    /// crash artefact and never a fault.
    ///
    /// A corrupt record in the MIDDLE, or a non-contiguous ordinal sequence,
    /// throws <see cref="JournalCorruptException"/> so the caller can
    /// quarantine.
    /// </summary>
    /// <exception cref="JournalCorruptException">
    /// Mid-file corruption or non-contiguous ordinals detected.
    /// </exception>
    public IReadOnlyList<JournalRecord> ReadDurableRecords()
    {
        var records = ReadFile(out var status);

        if (status == ReadStatus.Corrupt)
        {
            throw new JournalCorruptException(
                $"update journal '{_journalPath}' is corrupt (mid-file damage or non-contiguous ordinals)");
        }

        return records;
    }

    // =====================================================================
    //  Resolve — classify the crash point and decide the next action
    // =====================================================================

    /// <summary>
    /// Resolves the crash point from the journal's last durable record and
    /// returns the recovery action the caller should apply.
    ///
    /// This is a READ-ONLY inspection — it never writes to the journal.
    ///
    /// Any corrupt read (mid-file damage or I/O failure) yields
    /// <see cref="ResolutionAction.Quarantine"/>, never a crash — the caller
    /// must not assume this method throws.
    /// </summary>
    public JournalResolution Resolve()
    {
        // ReadFile can fail on File.ReadAllBytes, so I/O and permission errors are caught and
        // turned into Quarantine instead of being thrown to recovery.
        List<JournalRecord> records;
        ReadStatus readStatus;
        try
        {
            records = ReadFile(out readStatus);
        }
        catch (IOException ioEx)
        {
            return new JournalResolution(
                ResolutionAction.Quarantine,
                null,
                $"journal unreadable: {ioEx.Message}");
        }
        catch (UnauthorizedAccessException ioEx)
        {
            return new JournalResolution(
                ResolutionAction.Quarantine,
                null,
                $"journal unreadable: {ioEx.Message}");
        }

        // Corrupt records are never used to pick an action, even when a valid prefix was returned
        // with them.
        if (readStatus == ReadStatus.Corrupt)
        {
            return new JournalResolution(
                ResolutionAction.Quarantine,
                null,
                "journal is mid-file corrupt");
        }

        if (records.Count == 0)
        {
            return new JournalResolution(ResolutionAction.None, null, "empty journal — nothing to resolve");
        }

        // Only the last durable record decides the action; earlier attempts in the file are
        // ignored.
        var last = records[^1];

        // Map last durable state to recovery action.
        ResolutionAction action = last.State switch
        {
            UpdateState.Downloaded or UpdateState.Verified or UpdateState.HandedOff
                => ResolutionAction.Resume,

            UpdateState.Applying
                => ResolutionAction.Restore,

            UpdateState.BootVerified
                => ResolutionAction.Commit,

            UpdateState.Committed
                => ResolutionAction.None, // normal terminal — nothing to recover

            UpdateState.Failed
                => ResolutionAction.None, // terminal soft-failure

            UpdateState.Quarantined
                => ResolutionAction.Quarantine,

            _ => ResolutionAction.Quarantine // unknown / unexpected state
        };

        return new JournalResolution(
            action,
            last,
            $"last durable state = {last.State}");
    }

    // =====================================================================
    //  Internal helpers
    // =====================================================================

    private enum ReadStatus { Ok, Corrupt }

    /// <summary>Reads and parses the journal file, returning validated records.</summary>
    private List<JournalRecord> ReadFile(out ReadStatus status)
    {
        // A missing file reads as an empty journal with status Ok, which Resolve maps to None.
        if (!File.Exists(_journalPath))
        {
            status = ReadStatus.Ok;
            return new List<JournalRecord>();
        }

        var bytes = File.ReadAllBytes(_journalPath);
        return ParseBytes(bytes, out status);
    }

    /// <summary>
    /// Parses raw file bytes into a list of valid, in-order records.
    ///
    /// Algorithm:
    /// <list type="bullet">
    ///   <item>Decode as UTF-8.</item>
    ///   <item>Split on '\n'.</item>
    ///   <item>
    ///     A trailing empty string after the last '\n' is silently skipped
    ///     (normal file terminator — never a fault).
    ///   </item>
    ///   <item>
    ///     A final segment without a terminating '\n' is never accepted
    ///     (torn tail), and an invalid final line is dropped.
    ///     Any other segment that fails validation = mid-file corrupt.
    ///   </item>
    ///   <item>
    ///     Ordinals must be 0, 1, 2, … with no gaps or repeats.
    ///   </item>
    /// </list>
    /// </summary>
    private static List<JournalRecord> ParseBytes(byte[] bytes, out ReadStatus status)
    {
        status = ReadStatus.Ok;
        var records = new List<JournalRecord>();

        if (bytes.Length == 0)
        {
            return records;
        }

        var text = Encoding.UTF8.GetString(bytes);

        // Splitting "a\nb\n" yields ["a", "b", ""]; the trailing empty element is not a record, so
        // it is left out of count below.
        bool endsWithNewline = text.Length > 0 && text[^1] == '\n';

        var segments = text.Split('\n');
        int count = segments.Length;

        // When endsWithNewline, the last element is always "" — skip it.
        if (endsWithNewline)
        {
            count--;
        }

        for (int i = 0; i < count; i++)
        {
            // A segment counts as a complete line only if a '\n' follows it.
            // Without a trailing newline the final segment is a torn tail and
            // is never parsed.
            bool complete = i < count - 1 || endsWithNewline;

            // A segment without a following '\n' is never parsed, even if its hash and JSON happen
            // to be valid, because the write may not have finished.
            if (complete && TryParseLine(segments[i], out var rec))
            {
                records.Add(rec!);
            }
            else
            {
                // Only the last segment may fail quietly; a complete final line with a bad hash or
                // bad JSON is also dropped rather than flagged, since the file may have been cut
                // right after its newline.
                if (i == count - 1)
                {
                    // Final segment: drop it — it never completed its write.
                    // All prior records are still valid.
                    break;
                }

                // Invalid segment that is NOT the tail → mid-file corruption.
                status = ReadStatus.Corrupt;
                return records;
            }
        }

        // Validate ordinal sequence: must be 0, 1, 2, … contiguously.
        for (int i = 0; i < records.Count; i++)
        {
            // Records parsed before the gap are still returned, but Append refuses and Resolve
            // quarantines because of the status.
            if (records[i].Ordinal != i)
            {
                status = ReadStatus.Corrupt;
                break;
            }
        }

        return records;
    }

    /// <summary>Shared serializer options — one allocation, reused per call.</summary>
    private static readonly JsonSerializerOptions LineJson = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Attempts to parse one journal line of the form <c>hash16 json</c>.</summary>
    private static bool TryParseLine(string line, out JournalRecord? rec)
    {
        rec = null;
        if (string.IsNullOrEmpty(line)) return false;

        // Split on the first space.
        var spaceIdx = line.IndexOf(' ');
        // The first space must sit exactly at index 16; a shorter or longer hash prefix, or a line
        // with no space (IndexOf returns -1), is rejected.
        if (spaceIdx != HashHexLength) return false; // hash is always exactly 16 chars

        var hash = line[..spaceIdx];
        var json = line[(spaceIdx + 1)..];

        // Verify hash.
        if (!string.Equals(HashHex(json), hash, StringComparison.Ordinal)) return false;

        // Deserialise.
        try
        {
            // The hash is checked on the exact JSON text before deserialising, so serializer
            // settings must stay identical between writing and reading or every older line would
            // fail verification.
            rec = JsonSerializer.Deserialize<JournalRecord>(json, LineJson);
        }
        catch (JsonException)
        {
            return false;
        }

        // The literal JSON "null" deserialises to null without throwing; it counts as invalid
        // here.
        return rec is not null;
    }

    /// <summary>Serializes a record to a single JSON line (no trailing newline).</summary>
    private static string SerializeLine(JournalRecord rec)
    {
        var json = JsonSerializer.Serialize(rec, LineJson);
        var hash = HashHex(json);
        return $"{hash} {json}";
    }

    /// <summary>Returns the first 16 lower-hex chars of SHA-256(<paramref name="json"/>).</summary>
    private static string HashHex(string json)
    {
        // Hashes the UTF-8 bytes of the JSON string; that matches the on-disk bytes because the
        // whole file is read back with UTF-8 as well.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        // 8 bytes = 64 bits = 16 hex chars.
        return Convert.ToHexStringLower(digest.AsSpan(0, 8));
    }

    /// <summary>
    /// Returns the byte offset immediately after the <paramref name="n"/>th
    /// newline in <paramref name="bytes"/>.
    /// Used to find the "end of last complete record" for truncation.
    /// </summary>
    private static long OffsetAfterNthNewline(byte[] bytes, int n)
    {
        // An empty journal, or one whose first line was torn, truncates to offset 0.
        if (n <= 0) return 0;

        int found = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == (byte)'\n')
            {
                found++;
                if (found == n) return i + 1;
            }
        }

        // Fewer than n newlines found — return end of data.
        return bytes.Length;
    }
}
