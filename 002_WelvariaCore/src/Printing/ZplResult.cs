/*
 * Carries ZPL output text together with the warnings gathered while producing it.
 */
namespace Welvaria.Core.Printing;

public sealed record ZplResult(string Zpl, IReadOnlyList<string> Warnings);
