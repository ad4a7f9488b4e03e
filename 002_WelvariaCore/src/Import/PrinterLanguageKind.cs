namespace Welvaria.Core.Import;

/// <summary>A printer's own command language; Unknown when it cannot be told.</summary>
public enum PrinterLanguageKind { Unknown, Zpl, Epl, Tspl, Ezpl, Dpl, Mpcl }
