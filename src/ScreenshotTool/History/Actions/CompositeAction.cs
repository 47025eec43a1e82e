namespace ScreenshotTool.History.Actions;

/// <summary>Atomic: one history item for several steps applied together.</summary>
public class CompositeAction : IHeavyUndoableAction
{
    public string Description { get; }
    private readonly List<IUndoableAction> _children;

    public CompositeAction(string description, params IUndoableAction[] children)
    {
        Description = description;
        _children = children.ToList();
    }

    /// <summary>
    /// Only heavy children count, so a composite of light steps reports 0.
    /// </summary>
    public long RetainedBytes => _children.OfType<IHeavyUndoableAction>().Sum(c => c.RetainedBytes);

    public void Execute()
    {
        // Children run in the given order; Undo walks them backwards.
        foreach (var c in _children)
            c.Execute();
    }

    public void Undo()
    {
        // Last in, first out: each child undoes what it has done, so they unwind in reverse.
        for (int i = _children.Count - 1; i >= 0; i--)
            _children[i].Undo();
    }
}
