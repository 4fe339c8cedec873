/*
 * Builds a print job processor wired to temporary folders: a folder spooler whose subfolders serve
 * as printer queues, and an output root for file-mode jobs. Both sit under a unique Root that
 * Dispose deletes. The constants supply a receipt template and a ticket payload, and Job packs
 * them with a printer name, mode, paper width and cutter and drawer flags into PrintJobData. A Raw
 * job reaches a queue only after InstallQueue created its folder; in the tests an unknown name is
 * refused as QueueNotFound.
 */
using Alnerio.Printing.Core;
using Alnerio.Printing.Core.Models;
using Alnerio.Printing.Core.Rendering;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using PrintSpooler;

namespace Alnerio.Printing.Tests;

/// <summary>The seeded receipt template, a ticket payload, and a processor printing into temp folders.</summary>
internal sealed class PrintingFixtures : IDisposable
{
    /// <summary>The receipt template a new tenant is seeded with (blocks only, no page).</summary>
    public const string SeededReceiptTemplate = """
        {"blocks":[
          {"id":"hdr","type":"header","order":0,"alignment":"center","fontSize":12,"fontWeight":"bold","config":{"showBusinessName":true,"showBranchName":true,"showAddress":false,"showPhone":false,"showTaxId":true}},
          {"id":"div1","type":"divider","order":1,"config":{"style":"dashed"}},
          {"id":"info","type":"ticket_info","order":2,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showTicketNumber":true,"showDateTime":true,"showCashier":true,"showEntityName":true,"dateFormat":"short"}},
          {"id":"div2","type":"divider","order":3,"config":{"style":"dashed"}},
          {"id":"items","type":"items_table","order":4,"fontSize":10,"fontWeight":"normal","config":{"showModifiers":true,"showHeaders":true,"columns":{"name":true,"quantity":true,"unitPrice":true,"totalPrice":true}}},
          {"id":"div3","type":"divider","order":5,"config":{"style":"dashed"}},
          {"id":"totals","type":"totals","order":6,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showSubtotal":true,"showCalculations":true,"highlightGrandTotal":true,"grandTotalFontSize":14}},
          {"id":"div4","type":"divider","order":7,"config":{"style":"dashed"}},
          {"id":"pay","type":"payments","order":8,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showChangeAmount":true,"showTimestamp":false}},
          {"id":"div5","type":"divider","order":9,"config":{"style":"dashed"}},
          {"id":"footer","type":"text","order":10,"alignment":"center","fontSize":10,"fontWeight":"normal","config":{"content":"شكراً لزيارتكم","useSettingsFooter":true}}
        ]}
        """;

    /// <summary>A closed ticket as the application's receipt payload writes it (camelCase).</summary>
    public const string TicketJson = """
        {"ticketNumber":1042,"ticketId":"6f1c2a52-3d4e-4c1b-9a57-0d1e2f3a4b5c","displayNumber":"A-17","state":"Closed",
         "businessName":"مقهى النيل","branchName":"فرع الزمالك","branchAddress":"26 July St","branchPhone":"0227350000",
         "taxId":"310-555-123","cashierName":"Mona","receiptFooter":"شكراً لزيارتكم","isCopy":false,"isPreBill":false,"isVoided":false,
         "subtotal":150.00,"totalTax":21.00,"totalDiscount":0,"grandTotal":171.00,"totalPaid":171.00,"changeAmount":29.00,
         "remainingBalance":0,"currency":"EGP","createdAt":"2026-05-04T18:45:00Z",
         "items":[
           {"productNameAr":"كابتشينو","productNameEn":"Cappuccino","unitPrice":45,"quantity":2,"unitCode":"EA","modifierTotal":0,"totalPrice":90,"lineDiscount":0,"notes":"بدون سكر","isVoided":false,"batches":[],
            "recipeCustomizations":[{"originalNameAr":"حليب","action":1,"substituteNameAr":"حليب شوفان","priceAdjustment":5}],
            "modifiers":[{"nameAr":"كبير","nameEn":"Large","priceAdjustment":0}]},
           {"productNameAr":"جبنة رومي","productNameEn":"Roumy cheese","unitPrice":140,"quantity":0.25,"unitCode":"KGM","modifierTotal":0,"totalPrice":35,"lineDiscount":0,"isVoided":false,
            "batches":[{"batchNumber":"LOT-2026-07","expiryDate":"2027-07-31T00:00:00"}],"recipeCustomizations":[],"modifiers":[]},
           {"productNameAr":"عصير برتقال","productNameEn":"Orange Juice","unitPrice":25,"quantity":1,"unitCode":"EA","modifierTotal":0,"totalPrice":25,"lineDiscount":0,"isVoided":false,"batches":[],"recipeCustomizations":[],"modifiers":[]}],
         "payments":[{"methodName":"نقدي","amount":171,"changeAmount":29,"paymentType":"Cash","paidAt":"2026-05-04T18:46:00Z"}],
         "calculations":[{"nameAr":"ضريبة القيمة المضافة 14%","nameEn":"VAT 14%","amount":21,"isTax":true,"sortOrder":0}],
         "entities":[{"entityTypeName":"طاولة","entityName":"طاولة 5"}],
         "tags":[]}
        """;

    /// <summary>
    /// Unique per fixture instance; SpoolRoot and OutputRoot are computed from it on each read.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "alnerio-printing-tests-" + Guid.NewGuid().ToString("N"));
    public string SpoolRoot => Path.Combine(Root, "spooler");
    public string OutputRoot => Path.Combine(Root, "print-output");
    public FolderPrintSpooler Spooler { get; }
    public PrintJobProcessor Processor { get; }

    public PrintingFixtures()
    {
        // Created before the spooler is built, because queues are subfolders of this directory.
        Directory.CreateDirectory(SpoolRoot);
        Spooler = new FolderPrintSpooler(SpoolRoot);
        // The printer service gets the file-mode output root and a queue over the same spooler the
        // tests inspect through Spooler.Jobs.
        var printerService = new PrinterService(NullLogger<PrinterService>.Instance, OutputRoot, new FolderPrintQueue(Spooler));
        Processor = new PrintJobProcessor(new ReceiptRenderer(NullLogger<ReceiptRenderer>.Instance), printerService,
            NullLogger<PrintJobProcessor>.Instance);
    }

    /// <summary>Installs a printer queue on the spooler stand-in.</summary>
    public void InstallQueue(string name) => Directory.CreateDirectory(Path.Combine(SpoolRoot, name));

    /// <summary>
    /// Defaults to 80 mm paper with a cutter and no drawer; every job gets a new id and always
    /// carries TicketJson as its payload.
    /// </summary>
    public static PrintJobData Job(string template, string printer, PrintMode mode, int paperWidth = 80,
        bool hasCutter = true, bool hasCashDrawer = false)
        => new(Guid.NewGuid(), template, TicketJson, printer, paperWidth, hasCutter, hasCashDrawer, mode);

    public void Dispose()
    {
        // An IOException while deleting is swallowed so a file still held open doesn't fail the
        // test; other exceptions propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
