using System.Collections.Generic;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>
/// Result of an import. The Document is the parsed LabelDocument; Notes are
/// human-readable observations gathered while importing.
/// </summary>
public sealed record ImportResult(
    LabelDocument Document,
    IReadOnlyList<string> Notes);
