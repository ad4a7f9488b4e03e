using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// UNDO: snapshots of the document, taken after each committed change, up to a limit. A snapshot
/// is the whole document's JSON plus its own copy of the image map; the image bytes themselves
/// are shared by reference with the live document.
/// </summary>
public sealed class UndoHistory
{
    private readonly int _limit;
    private readonly List<State> _states = [];
    private int _index;
    private int _savedIndex;

    public UndoHistory(LabelDocument initial, int limit = 200)
    {
        // With a limit of 1, the state just added would be the only one left after eviction, so no
        // undo step could exist.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 2);
        _limit = limit;
        _states.Add(Capture(initial));
    }

    public bool CanUndo => _index > 0;
    public bool CanRedo => _index < _states.Count - 1;

    /// <summary>Edited since the last MarkSaved (or since the initial state was recorded).</summary>
    public bool IsDirty => _index != _savedIndex;

    /// <summary>
    /// Snapshots the current document, dropping the redo stack (a new edit diverges).
    /// If the snapshot equals the current state, nothing is added. Evicts the oldest past the
    /// limit. Returns whether it added a step.
    /// </summary>
    public bool Record(LabelDocument doc)
    {
        State snapshot = Capture(doc);
        // An unchanged snapshot returns before the truncation, so a no-op edit leaves the redo
        // stack intact.
        if (Same(snapshot, _states[_index])) return false;
        _states.RemoveRange(_index + 1, _states.Count - _index - 1);
        // A saved state on the dropped redo branch can't be reached again: from here on the
        // document counts as unsaved until the next MarkSaved.
        if (_savedIndex > _index) _savedIndex = -1;
        _states.Add(snapshot);
        _index++;
        if (_states.Count <= _limit) return true;
        _states.RemoveAt(0);
        _index--;
        // A saved state evicted off the front moves to -1 or below. No index reaches that, so the
        // document stays dirty until the next MarkSaved.
        _savedIndex--;
        return true;
    }

    /// <summary>Steps back, returning a fresh document restored from the earlier state.</summary>
    public LabelDocument Undo()
    {
        if (!CanUndo) throw new InvalidOperationException("Nothing to undo.");
        return Restore(_states[--_index]);
    }

    /// <summary>Steps forward, returning a fresh document restored from the later state.</summary>
    public LabelDocument Redo()
    {
        if (!CanRedo) throw new InvalidOperationException("Nothing to redo.");
        return Restore(_states[++_index]);
    }

    /// <summary>The current state is now the saved one (document saved - the dirty marker clears).</summary>
    public void MarkSaved() => _savedIndex = _index;

    // The images stay out of the JSON: the snapshot keeps its own copy of the image map, sharing
    // the byte arrays with the live document.
    private static State Capture(LabelDocument doc)
    {
        Dictionary<string, byte[]> images = doc.Images;
        // The live document is briefly stripped of its images so the serializer leaves them out.
        // The finally puts the map back even if serialization throws.
        doc.Images = new Dictionary<string, byte[]>();
        try
        {
            return new State(LabelSerializer.Serialize(doc), new Dictionary<string, byte[]>(images));
        }
        finally
        {
            doc.Images = images;
        }
    }

    // Cheap checks first (the JSON and the image count), then each image: the same array or
    // equal bytes under the same key.
    private static bool Same(State a, State b) => a.Json == b.Json
                                                && a.Images.Count == b.Images.Count
                                                && a.Images.All(i => b.Images.TryGetValue(i.Key, out byte[]? other) && (ReferenceEquals(i.Value, other) || i.Value.AsSpan().SequenceEqual(other)));

    private static LabelDocument Restore(State state)
    {
        LabelDocument doc = LabelSerializer.Deserialize(state.Json);
        // This is another copy, so adding or removing images on the restored document never
        // changes the stored state.
        doc.Images = new Dictionary<string, byte[]>(state.Images);
        return doc;
    }

    // The image map is part of the state: the same objects with other image bytes, or the same
    // bytes under another key, are a different document.
    private sealed record State(string Json, Dictionary<string, byte[]> Images);
}
