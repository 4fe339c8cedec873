namespace Alnerio.Application.Common;

/// <summary>
/// Test-injection seam: a slot a test sets and the runtime path consumes
/// once, scoped to the async control flow it was set in.
/// </summary>
internal sealed class TestHook<T> where T : class
{
    /// <summary>
    /// The StrongBox is shared by reference with async flows started after it was created, so
    /// writes into the box reach them; a fresh box made in a child flow stays in that child.
    /// </summary>
    private readonly System.Threading.AsyncLocal<System.Runtime.CompilerServices.StrongBox<T>?> _box = new();

    public T? Value
    {
        get => _box.Value?.Value;
        set
        {
            var box = _box.Value;
            // Writes into the existing box so a value set later reaches flows that already
            // captured it.
            if (box is not null) box.Value = value;
            else _box.Value = new(value);
        }
    }

    /// <summary>Consume-and-clear: read the slot's contents and wipe them.</summary>
    public T? Take()
    {
        var box = _box.Value;
        var value = box?.Value;
        // Clears the shared box so the value is consumed once across every flow that sees it.
        if (box is not null) box.Value = null;
        return value;
    }
}
