// Stand-in for QuestPDF.Helpers: the colour names Alnerio.Printing.Core uses.
namespace QuestPDF.Helpers;

public static class Colors
{
    public const string Black = "#000000";
    public const string White = "#FFFFFF";
}
