/*
 * The EditorCanvas part declares private nested types: alignment and distribution modes, plus two
 * plain int-field structs for a point and a rectangle. AnnotationState turns one annotation into a
 * JSON snapshot and restores a snapshot onto a live annotation by rebuilding a replica and copying
 * its reflected public properties across, handing back the replica when that is not possible.
 * StyleTargets works out which objects a style edit reaches and tells the editor once after
 * changing them all.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Views;

public partial class EditorCanvas
{
    private enum AlignMode
    {
        Left,
        HCenter,
        Right,
        Top,
        VCenter,
        Bottom,
        DistributeH,
        DistributeV,
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

public static class AnnotationState
{
    public static string? Snapshot(Annotation a)
    {
        // Wraps the annotation in a one-element list; any failure is logged and yields null, so
        // callers must handle a null snapshot.
        try { return AnnotationSerializer.SerializeToJson([a], null, 0, 0, 0, 0, 0, null, null); }
        catch (System.Exception ex) { ErrorLog.LogException(ex, "AnnotationState.Snapshot"); return null; }
    }

    public static Annotation? Apply(Annotation live, string state, BitmapSource? source)
    {
        var a = AnnotationSerializer.DeserializeFromJson(state)?.Annotations?.FirstOrDefault();
        if (a is null) return null;
        var replica = AnnotationSerializer.Rebuild(a, source);
        // A missing replica or one of another concrete type is returned as is, so the caller has
        // to swap objects instead of updating the live one in place.
        if (replica is null || replica.GetType() != live.GetType()) return replica;
        try
        {
            // Copies every property twice, so a value that a later setter changed during the first
            // pass is written again from the replica.
            for (int pass = 0; pass < 2; pass++)
                foreach (var p in StateProperties(live.GetType()))
                    p.SetValue(live, p.GetValue(replica));
        }
        catch (System.Exception ex) { ErrorLog.LogException(ex, "AnnotationState.Apply"); return replica; }
        // If the live object now serializes exactly like the replica, it is kept, preserving its
        // identity; otherwise the replica is returned to replace it.
        return Snapshot(live) == Snapshot(replica) ? live : replica;
    }

    /// <summary>
    /// Narrows StateProperties to value-typed and string properties, caching the result per type in
    /// its own dictionary.
    /// </summary>
    public static System.Reflection.PropertyInfo[] ValueProperties(System.Type t)
        => ValueCache.TryGetValue(t, out var v) ? v : ValueCache[t]
            = StateProperties(t).Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string)).ToArray();

    // Every settable public property of the type and its Annotation bases, with
    // virtual-override duplicates collapsed and ordering forced so `Offset` is applied after the
    // geometry a subclass stores its movable points in — restoring Offset before the points it
    // translates would move them twice and leave the annotation where it was.
    private static System.Reflection.PropertyInfo[] StateProperties(System.Type t)
    {
        if (Cache.TryGetValue(t, out var cached)) return cached;
        var props = new List<System.Reflection.PropertyInfo>();
        // Walks from the concrete type up through its bases while they still derive from
        // Annotation; since the most derived level is read first, the name check keeps its
        // declaration and skips base duplicates.
        for (var type = t; type is not null && typeof(Annotation).IsAssignableFrom(type); type = type.BaseType)
            foreach (var p in type.GetProperties(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && p.SetMethod is { IsPublic: true }
                    && !typeof(System.Delegate).IsAssignableFrom(p.PropertyType)
                    && !props.Any(x => x.Name == p.Name))
                    props.Add(p);
        // Sorts on a bool key, where false comes before true, so Offset moves to the end.
        props.Sort((x, y) => (x.Name == "Offset").CompareTo(y.Name == "Offset"));
        return Cache[t] = [.. props];
    }

    private static readonly Dictionary<System.Type, System.Reflection.PropertyInfo[]> Cache = [];
    private static readonly Dictionary<System.Type, System.Reflection.PropertyInfo[]> ValueCache = [];
}

public sealed class StyleTargets<T>(T? lead, EditorCanvas? editor) where T : class
{
    private readonly EditorCanvas? _editor = editor;
    /// <summary>
    /// A null lead gives no targets; without an editor, or when the lead is not an Annotation, only
    /// the lead is targeted; otherwise the editor's targets of type T are used.
    /// </summary>
    public IReadOnlyList<T> All { get; } = lead is null ? [] : editor is null || lead is not Annotation l ? [lead] : [.. editor.StyleTargetsOf(l).OfType<T>()];
    public bool Several => All.Count > 1;

    public void Set(System.Action<T> change)
    {
        // With no targets the editor is not notified at all.
        if (All.Count == 0) return;
        foreach (var a in All) change(a);
        // Notifies once after all changes rather than once per target.
        _editor?.NotifyAnnotationModified();
    }
}
