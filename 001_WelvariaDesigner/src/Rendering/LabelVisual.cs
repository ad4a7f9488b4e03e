using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Welvaria.Designer.Rendering;

/// <param name="Root">The printed label.</param>
/// <param name="ObjectElements">
/// The element that carries each object, keyed by its ID.
/// </param>
public sealed record LabelVisual(Canvas Root, IReadOnlyDictionary<string, FrameworkElement> ObjectElements);
