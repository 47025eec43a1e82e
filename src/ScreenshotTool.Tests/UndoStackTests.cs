/*
 * Tests the undo history: the order in which steps run and undo, dropping the redo branch, a cap
 * on the number of steps, and a cap on retained bytes. Each test shares one log list with its
 * steps and compares the order of the entries.
 */
using ScreenshotTool.History;

namespace ScreenshotTool.Tests;

public class UndoStackTests
{
    /// <summary>
    /// Writes each Execute and Undo to the shared log. The optional byte count is reported as
    /// RetainedBytes for the memory-cap test.
    /// </summary>
    private sealed class Step(string name, List<string> log, long bytes = 0) : IHeavyUndoableAction
    {
        public string Description => name;
        public long RetainedBytes => bytes;
        public void Execute() => log.Add("do " + name);
        public void Undo() => log.Add("undo " + name);
    }

    [Fact]
    public void Undo_and_redo_replay_in_order_and_a_new_action_drops_the_redo_branch()
    {
        var log = new List<string>();
        var stack = new UndoStack();
        stack.Do(new Step("a", log));
        stack.Do(new Step("b", log));
        stack.Undo();
        stack.Undo();
        stack.Undo(); // nothing left: no-op
        stack.Redo();
        // Redo runs a again, so the log ends with "do a" and b is left on the redo branch.
        Assert.Equal(new[] { "do a", "do b", "undo b", "undo a", "do a" }, log);
        Assert.True(stack.CanRedo);

        stack.Push(new Step("c", log)); // pushed, not executed
        // Pushing c removes the redo branch that held b. The two undoable steps are a and c.
        Assert.False(stack.CanRedo);
        Assert.Equal("c", stack.LastAction!.Description);
        Assert.Equal(2, stack.UndoCount);
    }

    [Fact]
    public void History_keeps_the_newest_hundred_steps()
    {
        var log = new List<string>();
        var stack = new UndoStack();
        // After 105 pushes, 100 steps remain. The last item of RecentActions is step 5, so it
        // lists newest first and steps 0 to 4 were dropped.
        for (int i = 0; i < 105; i++) stack.Push(new Step(i.ToString(), log));
        Assert.Equal(100, stack.UndoCount);
        Assert.Equal("5", stack.RecentActions(100)[^1].Description);
    }

    [Fact]
    public void Heavy_steps_over_the_memory_cap_drop_the_oldest_but_never_the_last()
    {
        var log = new List<string>();
        var stack = new UndoStack();
        const long mb = 1024 * 1024;
        stack.Push(new Step("small", log));
        stack.Push(new Step("big1", log, 250 * mb));
        stack.Push(new Step("big2", log, 250 * mb));
        // Together the three steps hold 500 MB, which is over the cap. Dropping starts with the
        // oldest, so the small step goes as well and only big2 remains.
        Assert.Equal(new[] { "big2" }, stack.RecentActions(10).Select(a => a.Description));

        stack.Clear();
        // A single 900 MB step is still kept, because the newest step is never dropped.
        stack.Push(new Step("huge", log, 900 * mb));
        Assert.Equal(1, stack.UndoCount);
    }
}
