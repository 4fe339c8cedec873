namespace Alnerio.Printing.Transport;

/// <summary>ESC/POS control sequences. Each call returns a fresh array.</summary>
public static class EscPosCommands
{
    /// <summary>ESC @: resets the printer's modes left over from an earlier job.</summary>
    public static byte[] Initialize => [0x1B, 0x40];

    /// <summary>ESC p 0 t1 t2: a pulse on drawer connector pin 2 (50 ms on, 500 ms off).</summary>
    public static byte[] OpenCashDrawerPin2 => [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>ESC d n feeds <paramref name="lines"/> lines, then GS V 1 makes a partial cut.</summary>
    public static byte[] FeedAndCut(int lines) => [0x1B, 0x64, (byte)Math.Clamp(lines, 0, 255), 0x1D, 0x56, 0x01];
}
