using System.Reflection;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;

namespace ScreenshotTool.History;

/// <summary>
/// Byte size of a bitmap at 4 bytes per pixel.
/// </summary>
public static class BitmapBytes
{
    /// <summary>
    /// The cast to long comes before the multiply, so large sizes don't overflow int. Example:
    /// 1920×1080 gives 8,294,400 bytes. The 4 bytes per pixel apply whatever the real pixel format
    /// is.
    /// </summary>
    public static long Of(System.Windows.Media.Imaging.BitmapSource? bmp) =>
        bmp is null ? 0 : (long)bmp.PixelWidth * bmp.PixelHeight * 4;
}

public class UndoStack
{
    private const int MaxHistory = 100;
    /// <summary>
    /// Hard ceiling on the memory the undo history may keep alive, measured by
    /// what each heavy action declares it retains.
    /// </summary>
    private const long MaxRetainedBytes = 400L * 1024 * 1024;

    /// <summary>Number of undoable steps; for debug/diagnostics only.</summary>
    public int UndoCount => _undo.Count;

    /// <summary>Newest first, for read-only diagnostics.</summary>
    public IReadOnlyList<IUndoableAction> RecentActions(int count) =>
        _undo.Reverse().Take(count).ToList();

    private readonly LinkedList<IUndoableAction> _undo = new();
    private readonly Stack<IUndoableAction> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>Most recent undoable action; for diagnostics only.</summary>
    public IUndoableAction? LastAction => _undo.Last?.Value;
    public event Action? Changed;
    /// <summary>New user action onto the history stack only (not Redo/Undo).</summary>
    public event Action? Pushed;

    /// <summary>
    /// Called before Do, Undo and Redo touch the annotation set.
    /// </summary>
    public event Action? BeforeChange;

    /// <summary>
    /// Execute runs before Push, so an action whose Execute throws is never recorded.
    /// </summary>
    public void Do(IUndoableAction action)
    {
        BeforeChange?.Invoke();
        action.Execute();
        Push(action);
    }

    /// <summary>
    /// Records an action that is already applied, without executing it. Any new entry invalidates
    /// the redo branch.
    /// </summary>
    public void Push(IUndoableAction action)
    {
        _undo.AddLast(action);
        _redo.Clear();
        Trim();
        Pushed?.Invoke();
        Changed?.Invoke();
    }

    public void Undo()
    {
        BeforeChange?.Invoke();
        // BeforeChange fires even when there is nothing to undo.
        if (!CanUndo) return;
        var a = _undo.Last!.Value;
        _undo.RemoveLast();
        a.Undo();
        _redo.Push(a);
        Changed?.Invoke();
    }

    public void Redo()
    {
        BeforeChange?.Invoke();
        if (!CanRedo) return;
        var a = _redo.Pop();
        a.Execute();
        // Redo neither trims nor raises Pushed; the entry goes back where Undo took it from.
        _undo.AddLast(a);
        Changed?.Invoke();
    }

    /// <summary>
    /// History stores Annotation references; canvas moves replace the annotation object.
    ///
    /// <para>Recurses into composite children, lists and tuples via reflection, so nested
    /// actions are rewritten as well.</para>
    /// </summary>
    public void RemapAnnotation(Annotation from, Annotation to)
    {
        foreach (var action in _undo)
            RemapIn(action, from, to, 0);
        foreach (var action in _redo)
            RemapIn(action, from, to, 0);
    }

    private static void RemapIn(object action, Annotation from, Annotation to, int depth)
    {
        // The depth limit stops runaway recursion through nested or cyclic action references.
        if (depth > 4) return;
        // Actions that keep the annotation behind their own logic remap it themselves.
        if (action is Actions.IRemapsAnnotations remaps) { remaps.RemapAnnotation(from, to); return; }
        // Every other action is scanned field by field.
        for (var t = action.GetType(); t != null && t != typeof(object); t = t.BaseType)
        {
            // DeclaredOnly plus the walk up BaseType also reaches private fields of base classes,
            // which a plain GetFields would skip.
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var v = f.GetValue(action);
                if (v is null) continue;
                if (ReferenceEquals(v, from)) { f.SetValue(action, to); continue; }
                if (v is IUndoableAction child) { RemapIn(child, from, to, depth + 1); continue; }
                if (v is System.Collections.IList list)
                {
                    // Recurse into anything that could hold the annotation: composite
                    // children, or a tuple.
                    for (int i = 0; i < list.Count; i++)
                    {
                        var el = list[i];
                        if (ReferenceEquals(el, from)) { list[i] = to; continue; }
                        if (el is IUndoableAction childEl)
                        {
                            RemapIn(childEl, from, to, depth + 1);
                            continue;
                        }
                        // A value tuple comes out of the list boxed. Its fields are set on the
                        // box, which is then written back, since the list holds its own copy.
                        if (el is System.Runtime.CompilerServices.ITuple tup && tup.GetType().IsValueType)
                        {
                            bool changed = false;
                            foreach (var tf in tup.GetType().GetFields())
                            {
                                if (ReferenceEquals(tf.GetValue(tup), from)) { tf.SetValue(tup, to); changed = true; }
                            }
                            if (changed) list[i] = tup;
                        }
                    }
                }
            }
        }
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); Changed?.Invoke(); }

    /// <summary>Replaces the undo history with the given actions and clears redo.</summary>
    public void LoadHistoryActions(IEnumerable<IUndoableAction> actions)
    {
        _undo.Clear();
        _redo.Clear();
        foreach (var a in actions)
            _undo.AddLast(a);
        // Loaded history obeys the same count and byte caps as pushed history.
        Trim();
        Changed?.Invoke();
    }

    private void Trim()
    {
        while (_undo.Count > MaxHistory) _undo.RemoveFirst();
        long total = 0;
        foreach (var a in _undo)
            if (a is IHeavyUndoableAction h) total += h.RetainedBytes;
        // The newest entry always survives, even if it alone exceeds the byte cap. Redo entries
        // are not counted here.
        while (total > MaxRetainedBytes && _undo.Count > 1)
        {
            var a = _undo.First!.Value;
            _undo.RemoveFirst();
            if (a is IHeavyUndoableAction h) total -= h.RetainedBytes;
        }
    }

    /// <summary>Sum of what the live history entries declare they retain; for diagnostics only.</summary>
    public long RetainedBytes
    {
        get
        {
            long total = 0;
            foreach (var a in _undo)
                if (a is IHeavyUndoableAction h) total += h.RetainedBytes;
            foreach (var a in _redo)
                if (a is IHeavyUndoableAction h) total += h.RetainedBytes;
            return total;
        }
    }
}
