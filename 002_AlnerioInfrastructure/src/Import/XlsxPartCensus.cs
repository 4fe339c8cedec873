using System.Xml;
using Alnerio.Domain.Common;

namespace Alnerio.Infrastructure.Import;

/// <summary>
/// Counts the XLSX parts that expand worker memory during parsing: worksheet cells and
/// shared-string entries. The shared-string table has no declared count, so this streams it
/// under the same cell cap as the worksheets, while bounding the bytes decompressed across
/// the whole workbook.
/// </summary>
internal static class XlsxPartCensus
{
    /// <summary>
    /// Decompressed-byte budget shared by every part in the workbook: 50 * 1024 * 1024 = 52,428,800
    /// bytes.
    /// </summary>
    private const long MaxDecompressedBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Both the transitional and the strict spreadsheetml namespaces are accepted, so a part is
    /// counted under either one.
    /// </summary>
    private static readonly string[] SpreadsheetNamespaces =
    {
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
        "http://purl.oclc.org/ooxml/spreadsheetml/main",
    };

    /// <summary>
    /// DTDs are prohibited and there is no resolver, so a part cannot pull in external entities or
    /// expand declared entities while it is read.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
        IgnoreProcessingInstructions = true,
        CloseInput = true,
    };

    /// <summary>
    /// Throws DomainException with IMPORT_WORKBOOK_TOO_BIG once a worksheet's cells or the
    /// shared-string table's strings exceed maxCells. Reads a part as a SPREADSHEET part only
    /// when its ROOT element is a spreadsheetml one: /xl/embeddings/*.bin and other unbounded
    /// parts are never buffered.
    /// </summary>
    public static void Check(Stream content, int maxCells, CancellationToken ct)
    {
        // Counters run across the whole workbook rather than per part, so cells summed over all
        // worksheets share the one maxCells cap.
        int cells = 0;
        int strings = 0;
        long unpacked = 0;
        using var archive = new System.IO.Compression.ZipArchive(content, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            // Every byte ACTUALLY decompressed, sheets, strings, and unrelated parts alike, so
            // mixed or compressed junk parts cannot unpack unbounded. BoundedStream stops here;
            // the extracted entry is disposed without buffering.
            XmlReader reader = null;
            string root;
            try
            {
                // The bounded stream is wrapped before MoveToContent, so even the root sniff of a
                // non-XML part is charged against the byte budget.
                reader = XmlReader.Create(new BoundedStream(entry.Open(), () => unpacked, n => unpacked += n), Settings);
                root = reader.MoveToContent() == XmlNodeType.Element && Array.IndexOf(SpreadsheetNamespaces, reader.NamespaceURI) >= 0
                    ? reader.LocalName
                    : null;
            }
            catch (XmlException)
            {
                // A part whose start is not well-formed XML, such as a binary embedding, is
                // skipped instead of failing the import.
                reader?.Dispose();
                continue;
            }

            using var _ = reader;
            // Only worksheet cells ("c") and shared-string items ("si") are counted; any other
            // spreadsheetml root is closed without reading further.
            var countOf = root switch { "worksheet" => "c", "sst" => "si", _ => null };
            if (countOf == null)
            {
                continue;
            }

            try
            {
                int visited = 0;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    // Cancellation is observed between reads, not only between parts, so one
                    // large decompressed entry cannot hold the request past its abort.
                    if ((++visited & 0xFFF) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    // The increment happens only after the name and namespace both match, so a "c"
                    // or "si" element from a foreign namespace is never counted.
                    if (reader.LocalName == countOf && Array.IndexOf(SpreadsheetNamespaces, reader.NamespaceURI) >= 0
                        && (countOf == "c" ? ++cells : ++strings) > maxCells)
                    {
                        throw TooBig();
                    }
                }
            }
            catch (XmlException)
            {
                // A part that turns malformed after its root is a spreadsheet part, so the error
                // is reported as unreadable rather than skipped.
                throw new DomainException("IMPORT_FILE_UNREADABLE", "The file could not be read as an Excel workbook.");
            }
        }
    }

    private static DomainException TooBig() =>
        new("IMPORT_WORKBOOK_TOO_BIG", "The workbook is too large once unpacked.");

    /// <summary>Caps the BYTES actually decompressed, across every part, BEFORE any part is
    /// inspected or parsed: a raw compressed-size precheck alone can be defeated by
    /// highly-compressible junk parts expanding arbitrarily under an allowed extension.
    /// Over the cap is DomainException(IMPORT_WORKBOOK_TOO_BIG), distinct from unreadable.</summary>
    private sealed class BoundedStream(Stream inner, Func<long> total, Action<long> add) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));

        private int Count(int n)
        {
            // The bytes are added before the check, so the read that crosses the cap throws
            // instead of returning its data.
            add(n);
            if (total() > MaxDecompressedBytes)
            {
                throw TooBig();
            }
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing this wrapper also disposes the entry stream it was given.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
