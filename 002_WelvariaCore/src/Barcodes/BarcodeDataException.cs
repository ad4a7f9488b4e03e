namespace Welvaria.Core.Barcodes;

/// <summary>Thrown when the given data cannot be encoded in the chosen bar code.</summary>
public sealed class BarcodeDataException(string message) : ArgumentException(message);
