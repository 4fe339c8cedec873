/*
 * Describes the import workbook as data: four sheets, each an ordered roster of column definitions
 * built through C, plus the limits, choice lists, header folding and help text that go with them.
 * Readers look a sheet up by key through Sheet, which uses Single, so an unknown key or a
 * duplicated key throws instead of returning nothing. Headers are compared only after
 * NormalizeHeader, and HeadersOf feeds both matching and AssertAliasesAreUnique, so both see the
 * same identities. Static fields initialise in textual order, so the choice arrays must come
 * before the sheets and All must come last.
 */
using System.Text;

namespace Alnerio.Application.Import;

// The shape of the import workbook: one roster per sheet, one entry per column.
// No I/O here. The column ids are the file's contract once merchants keep a workbook,
// so a renamed id is a silent field.
public static class ImportColumns
{
    // The sheet key on the hidden setup sheet, and the error sheetName for flow problems.
    public const string SetupKind = "setup";

    // The dictionary whose ids are the cell-level validation lists, and its version — stored
    // on the file so a column added later reads validly on an old one.
    public const int DictionaryVersion = 1;

    // Sheet keys. Import run rows name the sheet these literals identify.
    public const string ProductSheet = "product";
    /// <summary>
    /// These literals are also what ImportDependencyGroups compares a node's Sheet against, so a
    /// changed value there moves rows out of their group.
    /// </summary>
    public const string IngredientSheet = "ingredient";
    public const string RecipeSheet = "recipe";
    public const string LotSheet = "lot";

    // Lengths the create commands enforce, so a column allows no more than the save would.
    public const int ProductNameMaxLength = 300;
    /// <summary>
    /// Passed as max on the product name and barcode columns. CategoryNameMaxLength caps the
    /// category column.
    /// </summary>
    public const int ProductBarcodeMaxLength = 100;
    public const int CategoryNameMaxLength = 200;

    // Item name, SKU and barcode ceilings, matching CreateItemCommandValidator.
    public const int ItemNameMaxLength = 300;
    /// <summary>
    /// Used by the ingredient name, SKU and barcode columns. The name ceiling also caps
    /// recipe.ingredient, so a recipe cannot name an ingredient longer than one could be saved.
    /// </summary>
    public const int ItemSkuMaxLength = 100;
    public const int ItemBarcodeMaxLength = 100;

    public const string GuideUrlAr = "https://pos.example/guide/manage/import/";
    public const string GuideUrlEn = "https://pos.example/en/guide/manage/import/";

    // One definition for every roster line. max is null where a column has no ceiling.
    private static ImportColumn C(string id, ImportColumnType type, bool required,
        string labelAr, string labelEn, string helpAr, string helpEn, string example,
        string[]? legacy = null, ImportChoice[]? choices = null,
        bool text = false, bool stock = false, int? max = null) =>
        new(id, type, required, labelAr, labelEn, helpAr, helpEn, example,
            legacy ?? Array.Empty<string>(), choices ?? Array.Empty<ImportChoice>(),
            text, stock, max);

    // The sheet with this key, or a clear failure if the roster and its readers disagree.
    public static ImportSheet Sheet(string key)
        => All.Single(s => s.Key == key);

    // The part of a header a person may write differently without the column changing: case,
    // hyphens, underscores, a trailing "*", harakat, tatweel, and the alef/ta-marbuta/alef-
    // maqsura shapes.
    public static string NormalizeHeader(string header)
    {
        // Each input character yields at most one output character, and a space only replaces a
        // skipped separator, so the output never exceeds the input length. A null header throws
        // here.
        var builder = new StringBuilder(header.Length);
        // Separators are not written when seen. They are remembered and emitted only before the
        // next kept character, so runs collapse to one space and trailing ones vanish.
        var pendingSpace = false;
        foreach (var raw in header)
        {
            // A "*" counts as a separator like whitespace, so "Price *" and "Price" fold alike,
            // and "a*b" becomes "a b".
            if (raw is '*' || char.IsWhiteSpace(raw))
            {
                // Set only once something has been kept, so leading spaces and stars are dropped.
                pendingSpace = builder.Length > 0;
                // A skipped mark below does not flush a pending space either, so "a ً" ends as
                // "a".
                continue;
            }

            // Harakat and tatweel carry no identity.
            if (raw == '\u0640' || (raw >= '\u064B' && raw <= '\u065F') || raw == '\u0670')
                continue;

            // Folding runs after the marks are stripped. Example: "الفئة *" loses its trailing
            // separator and its ta marbuta becomes ha, giving "الفئه". Latin letters only
            // lower-case, so "Name (Arabic)" gives "name (arabic)".
            var folded = raw switch
            {
                // All alef shapes are one letter: hamza above, hamza below, madda above.
                'أ' or 'إ' or 'آ' => 'ا',
                'ة' => 'ه', // ta marbuta and ha are one letter
                'ى' => 'ي', // alef maqsura and ya are one letter
                _ => char.ToLowerInvariant(raw),
            };

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(folded);
        }

        // Empty or separator-only input gives the empty string.
        return builder.ToString();
    }

    // Every identity a merchant's header may carry for one column: the visible labels in
    // both languages and the older data names written into old workbooks.
    internal static IEnumerable<string> HeadersOf(ImportColumn c)
        => new[] { c.LabelAr, c.LabelEn }.Concat(c.LegacyAliases).Select(NormalizeHeader);

    // Throws if two columns on one sheet answer to the same header.
    public static void AssertAliasesAreUnique()
    {
        // Uniqueness is checked per sheet, so the legacy "Quantity" and "Cost" aliases may repeat
        // across the product, ingredient and lot sheets.
        foreach (var sheet in All)
        {
            // Ordinal is enough because every key has already been lower-cased and folded.
            var owners = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var column in sheet.Columns)
            {
                // Distinct keeps a column from colliding with itself. On the Lots sheet,
                // lot.quantity has the English label "Quantity" and the alias "Quantity", and both
                // normalise to "quantity".
                foreach (var header in HeadersOf(column).Distinct())
                {
                    // The first column to claim a header keeps it, so the message names the
                    // earlier column, then the later one.
                    if (!owners.TryAdd(header, column.Id))
                        throw new InvalidOperationException(
                            $"Import header '{header}' on sheet {sheet.Key} names both {owners[header]} and {column.Id}.");
                }
            }
        }
    }

    // The three numbered steps under the primary action.
    public static IReadOnlyList<string> HelpSteps(bool arabic) => arabic
        ? new[]
          {
              "1. املأ الأوراق: الحقول المعلَّمة بعلامة * مطلوبة، وورقة «مثال» توضّح الشكل المطلوب.",
              "2. احفظ الملف وارفعه من شاشة «استيراد من ملف».",
              "3. راجع الصفوف في الجدول وأصلح المشكلات ثم أكّد. لا يُكتب شيء قبل التأكيد.",
          }
        : new[]
          {
              "1. Fill the sheets. Columns marked * are required; the Example sheet shows the shape.",
              "2. Save the file and upload it from «Import from file».",
              "3. Review the rows, fix any problems, then confirm. Nothing is saved before you confirm.",
          };

    // The one place the import's absences are said.
    public static string NotImported(bool arabic) => arabic
        ? "لا يشمل الاستيراد: الأحجام، والإضافات، والمنتجات المحسوبة بالوقت، والصور، والمخزون المتتبَّع بالرقم التسلسلي (استلمه من شاشة الاستلام)."
        : "Not imported: variants, modifiers, timed products, images, and serial-tracked stock (use Receive).";

    /// <summary>
    /// Declared above the sheets because static initialisers run in order. If moved below, the
    /// sheets would receive null here, and C would silently turn that into an empty choice list.
    /// </summary>
    private static readonly ImportChoice[] SoldByChoices =
    [
        new("unit", "بالقطعة", "piece"),
        new("weight", "بالوزن", "weight"),
        new("length", "بالطول", "length"),
    ];

    private static readonly ImportChoice[] ItemTypeChoices =
    [
        new("Stocked", "مخزني", "Stocked"),
        new("NonStocked", "غير مخزني", "NonStocked"),
        new("Service", "خدمة", "Service"),
    ];

    private static readonly ImportChoice[] TrackingChoices =
    [
        new("Basic", "بسيط", "Basic"),
        new("Batch", "بالدفعات", "Batch"),
    ];

    private static readonly ImportChoice[] CostingChoices =
    [
        new("WeightedAverage", "متوسط مرجح", "Weighted average"),
        new("FIFO", "الوارد أولًا يصرف أولًا", "FIFO"),
        new("FEFO", "الأقرب انتهاءً يصرف أولًا", "FEFO"),
    ];

    /// <summary>
    /// Required here: the Arabic name, the category and the price. The opening quantity and unit
    /// cost are flagged stock, and the barcode and scale code are flagged text. Decimals and scale
    /// code have an empty example.
    /// </summary>
    public static readonly ImportSheet Products = new(ProductSheet, "الأصناف", "Products",
    [
        C("product.nameAr", ImportColumnType.Text, true, "الاسم بالعربية", "Name (Arabic)",
            "اسم الصنف كما يظهر على شاشة البيع والإيصال.", "The item's name on the till and the receipt.",
            "قهوة تركية", ["NameAr", "Product"], max: ProductNameMaxLength),
        C("product.nameEn", ImportColumnType.Text, false, "الاسم بالإنجليزية", "Name (English)",
            "اختياري. إذا تركته فارغًا يُستخدم الاسم العربي.", "Optional. Left empty, the Arabic name is used.",
            "Turkish coffee", ["NameEn"], max: ProductNameMaxLength),
        C("product.category", ImportColumnType.Reference, true, "الفئة", "Category",
            "اختر فئة موجودة أو اكتب اسمًا جديدًا فتُنشأ الفئة.", "Choose a category or type a new name to create it.",
            "مشروبات ساخنة", ["Category"], max: CategoryNameMaxLength),
        C("product.price", ImportColumnType.Money, true, "السعر", "Price",
            "سعر البيع. للبيع بالوزن أو الطول: السعر لكل كيلوجرام أو متر.", "Selling price; per kg or per metre when sold by weight or length.",
            "35.00", ["Price"]),
        C("product.barcode", ImportColumnType.Text, false, "الباركود", "Barcode",
            "اختياري. لا يتكرر بين صنفين نشطين.", "Optional. Unique among active items.",
            "6221234567890", ["Barcode"], text: true, max: ProductBarcodeMaxLength),
        C("product.soldBy", ImportColumnType.Choice, false, "طريقة البيع", "Sold by",
            "بالقطعة إذا تركته فارغًا.", "By the piece if left empty.",
            "بالقطعة", ["SoldBy"], choices: SoldByChoices),
        C("product.decimals", ImportColumnType.Number, false, "عدد الخانات العشرية", "Decimals",
            "كم خانة عشرية تقبل الكمية عند البيع بالوزن أو الطول.", "Decimal places a measured quantity may have.",
            "", ["QuantityDecimals"]),
        C("product.scaleCode", ImportColumnType.Text, false, "كود الميزان", "Scale code",
            "أرقام فقط، 16 خانة على الأكثر.", "Digits only, at most 16.",
            "", ["ScaleCode"], text: true),
        C("product.openingQuantity", ImportColumnType.Number, false, "الكمية الافتتاحية", "Opening quantity",
            "الكمية الموجودة الآن، بوحدة البيع. الصفر مقبول.", "What you hold now, in the sale unit. Zero is allowed.",
            "20", ["Quantity"], stock: true),
        C("product.unitCost", ImportColumnType.Money, false, "تكلفة الوحدة", "Unit cost",
            "تكلفة وحدة البيع قبل الضريبة.", "Cost of one sale unit, before tax.",
            "12.50", ["Cost"], stock: true),
    ]);

    /// <summary>
    /// Name, unit, SKU and barcode carry the item limits. The three choice columns use
    /// ItemTypeChoices, TrackingChoices and CostingChoices, and each example is one of its list's
    /// Arabic labels.
    /// </summary>
    public static readonly ImportSheet Ingredients = new(IngredientSheet, "المكوّنات", "Ingredients",
    [
        C("ingredient.nameAr", ImportColumnType.Text, true, "الاسم بالعربية", "Name (Arabic)",
            "اسم المكوّن.", "The ingredient's name.", "بن بالهيل", ["NameAr"], max: ItemNameMaxLength),
        C("ingredient.nameEn", ImportColumnType.Text, false, "الاسم بالإنجليزية", "Name (English)",
            "اختياري.", "Optional.", "Cardamom coffee", ["NameEn"], max: ItemNameMaxLength),
        C("ingredient.unit", ImportColumnType.Reference, true, "الوحدة", "Unit",
            "الوحدة الأساسية التي يُعدّ بها المكوّن.", "The base unit the ingredient is counted in.",
            "كيلوجرام", ["UomName"]),
        C("ingredient.sku", ImportColumnType.Text, false, "رمز الصنف", "SKU",
            "اختياري. يُنشأ رمز تلقائي إذا تركته فارغًا.", "Optional. Generated if left empty.",
            "ING-001", ["SKU"], text: true, max: ItemSkuMaxLength),
        C("ingredient.barcode", ImportColumnType.Text, false, "الباركود", "Barcode",
            "اختياري.", "Optional.", "", ["Barcode"], text: true, max: ItemBarcodeMaxLength),
        C("ingredient.openingQuantity", ImportColumnType.Number, false, "الكمية الافتتاحية", "Opening quantity",
            "الكمية الموجودة الآن، بالوحدة الأساسية.", "What you hold now, in the base unit.",
            "5", ["Quantity"], stock: true),
        C("ingredient.unitCost", ImportColumnType.Money, false, "تكلفة الوحدة", "Unit cost",
            "تكلفة الوحدة الأساسية قبل الضريبة.", "Cost of one base unit, before tax.",
            "420.00", ["Cost"], stock: true),
        C("ingredient.itemType", ImportColumnType.Choice, false, "نوع الصنف", "Item type",
            "مخزني إذا تركته فارغًا.", "Stocked if left empty.",
            "مخزني", ["ItemType"], choices: ItemTypeChoices),
        C("ingredient.tracking", ImportColumnType.Choice, false, "طريقة التتبع", "Tracking",
            "بسيط إذا تركته فارغًا.", "Basic if left empty.",
            "بسيط", ["TrackingMode"], choices: TrackingChoices),
        C("ingredient.costing", ImportColumnType.Choice, false, "طريقة التكلفة", "Costing",
            "متوسط مرجح إذا تركته فارغًا.", "Weighted average if left empty.",
            "متوسط مرجح", ["CostingMethod"], choices: CostingChoices),
    ]);

    /// <summary>
    /// Every column is required. recipe.dish and recipe.unit have no legacy aliases and no max, so
    /// only their two labels match a header.
    /// </summary>
    public static readonly ImportSheet Recipes = new(RecipeSheet, "الوصفات", "Recipes",
    [
        C("recipe.dish", ImportColumnType.Reference, true, "الصنف", "Dish",
            "اسم الصنف كما في ورقة الأصناف أو كما هو محفوظ.", "The dish, as on the Products sheet or as already saved.",
            "قهوة تركية"),
        C("recipe.ingredient", ImportColumnType.Reference, true, "المكوّن", "Ingredient",
            "اسم المكوّن كما في ورقة المكوّنات أو كما هو محفوظ.", "The ingredient, as on its sheet or as already saved.",
            "بن بالهيل", max: ItemNameMaxLength),
        C("recipe.quantity", ImportColumnType.Number, true, "الكمية", "Quantity",
            "الكمية في حصة واحدة.", "The quantity in one serving.", "10"),
        C("recipe.unit", ImportColumnType.Reference, true, "الوحدة", "Unit",
            "من نفس مجموعة وحدة المكوّن: جرام مع كيلوجرام، لا قطعة مع كيلوجرام.", "In the ingredient's unit group: g with kg, not pcs with kg.",
            "جرام"),
    ]);

    /// <summary>
    /// lot.batchNumber answers to four aliases that fold to "batchnumber", "batch", "lotnumber" and
    /// "lot". Its English label folds to "lot number" with a space, so it stays a distinct header
    /// from "lotnumber".
    /// </summary>
    public static readonly ImportSheet Lots = new(LotSheet, "الدفعات", "Lots",
    [
        C("lot.product", ImportColumnType.Reference, true, "الصنف", "Item",
            "اسم الصنف أو باركوده، كما في ورقة الأصناف أو كما هو محفوظ.", "The item's name or barcode, as on the Products sheet or as already saved.",
            "باراسيتامول 500", ["Product"]),
        C("lot.batchNumber", ImportColumnType.Text, true, "رقم الدفعة", "Lot number",
            "رقم الدفعة كما على العبوة. لا يتكرر للصنف نفسه.", "The lot number on the pack. It does not repeat for one item.",
            "A1024", ["BatchNumber", "Batch", "LotNumber", "Lot"], text: true),
        C("lot.expiryDate", ImportColumnType.Date, true, "تاريخ الانتهاء", "Expiry date",
            "اكتبه بالصيغة 2027-06-30 أو 30/06/2027 (اليوم ثم الشهر). الدفعة المنتهية تُسجَّل مع تنبيه.", "Write it as 2027-06-30 or 30/06/2027 (day, then month). An expired lot is recorded with a warning.",
            "2027-06-30", ["ExpiryDate", "Expiry"]),
        C("lot.quantity", ImportColumnType.Number, true, "الكمية", "Quantity",
            "الكمية الموجودة الآن من هذه الدفعة، بوحدة البيع. أكبر من صفر.", "What you hold now of this lot, in the sale unit. Above zero.",
            "20", ["Quantity"], stock: true),
        C("lot.unitCost", ImportColumnType.Money, false, "تكلفة الوحدة", "Unit cost",
            "تكلفة وحدة البيع من هذه الدفعة قبل الضريبة.", "Cost of one sale unit of this lot, before tax.",
            "12.50", ["Cost"], stock: true),
    ]);

    /// <summary>
    /// Must stay below the four sheets, or it would hold nulls. Sheet and AssertAliasesAreUnique
    /// walk it in this order.
    /// </summary>
    public static readonly IReadOnlyList<ImportSheet> All = [Products, Ingredients, Recipes, Lots];
}
