using Alnerio.Printing.Core.Layout;
using Alnerio.Printing.Transport;

namespace Alnerio.Printing.Tests;

public class PrintRulesTests
{
    [Theory]
    [InlineData(null, 80, 80, false)]
    [InlineData(58f, 80, 58, false)]
    [InlineData(80f, 58, 58, true)]
    [InlineData(72f, 0, 72, false)]
    [InlineData(null, 0, 80, false)]
    public void Receipt_width_follows_template_clamped_to_paper(float? designed, int printer, int width, bool clamped)
    {
        var resolved = ReceiptWidth.Resolve(designed, printer);

        Assert.Equal(width, resolved.WidthMm);
        Assert.Equal(clamped, resolved.Clamped);
        Assert.Equal(PaperSizes.DotsFor(width, 203), resolved.Dots);
    }

    [Theory]
    [InlineData(@"\\server\printer", true)]
    [InlineData("//server/printer", true)]
    [InlineData("EPSON TM-T20III", false)]
    [InlineData(null, false)]
    public void Network_queue_names_are_recognised(string? name, bool network)
        => Assert.Equal(network, PrintQueueNames.IsNetworkPath(name));

    [Theory]
    [InlineData("Kitchen copies", true)]
    [InlineData("طابعة (1)", true)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData(@"C:\out", false)]
    [InlineData(" padded", false)]
    public void File_targets_are_single_folder_names(string target, bool valid)
        => Assert.Equal(valid, FileOutputFolder.IsValidTarget(target));
}
