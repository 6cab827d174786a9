namespace TORRAVIO.Printing;

/// <summary>A print that did not come out; <see cref="Partial"/> says part of it may have.</summary>
public sealed class PrintFailedException : Exception
{
    public PrintFailedException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>
    /// False unless some bytes may have reached the printer. A retry then risks a duplicate slip.
    /// </summary>
    public bool Partial { get; init; }
}
