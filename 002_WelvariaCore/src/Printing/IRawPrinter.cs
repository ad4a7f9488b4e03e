namespace Welvaria.Core.Printing;

/// <summary>
/// Sends prepared bytes to a printer.
/// </summary>
public interface IRawPrinter
{
    string DisplayName { get; }
    /// <summary>
    /// The bytes must already be in the printer's command language; they are sent as given.
    /// </summary>
    Task SendAsync(byte[] data, CancellationToken cancellationToken = default);
}
