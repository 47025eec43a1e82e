/*
 * Renumbers step annotations by assigning recorded old or new numbers; `ForRemoval` works out
 * which numbers must change after some annotations are deleted. The second constructor accepts
 * `StepAnnotation` tuples and converts them to `INumbered`.
 */
using ScreenshotTool.Drawing;

namespace ScreenshotTool.History.Actions;

public class SetStepNumbersAction(IEnumerable<(INumbered Step, int OldNumber, int NewNumber)> changes) : IUndoableAction
{
    public SetStepNumbersAction(IEnumerable<(StepAnnotation Step, int OldNumber, int NewNumber)> changes)
        : this(changes.Select(c => ((INumbered)c.Step, c.OldNumber, c.NewNumber))) { }

    private readonly List<(INumbered Step, int OldNumber, int NewNumber)> _changes = changes.ToList();

    /// <summary>
    /// False when every recorded number already matched its target, so callers can skip an empty
    /// history entry.
    /// </summary>
    public bool HasChanges => _changes.Count > 0;

    public string Description => "Renumber steps";

    public void Execute()
    {
        foreach (var (s, _, n) in _changes) s.Number = n;
    }

    public void Undo()
    {
        foreach (var (s, o, _) in _changes) s.Number = o;
    }

    public static SetStepNumbersAction ForRemoval(IEnumerable<Annotation> all, IEnumerable<Annotation> removed)
    {
        var gone = new HashSet<Annotation>(removed);
        // Keeps only numbered items that are not being removed, sorted by their current number.
        // The cast cannot fail, because the items come from a sequence of annotations.
        var ordered = all.OfType<INumbered>()
                         .Where(s => s.IsNumbered && !gone.Contains((Annotation)s))
                         .OrderBy(s => s.Number)
                         .ToList();
        var changes = new List<(INumbered, int, int)>();
        // Remaining items get 1..n in order. With steps 1,2,3,4 and step 2 removed, 3 becomes 2
        // and 4 becomes 3, while step 1 records no change.
        for (int i = 0; i < ordered.Count; i++)
        {
            int target = i + 1;
            if (ordered[i].Number != target)
                changes.Add((ordered[i], ordered[i].Number, target));
        }
        return new SetStepNumbersAction(changes);
    }
}
