using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ScreenshotTool.Services;

/// <summary>
/// The animation toolbox. Every tween is fixed-Duration and FillBehavior=Stop, so a new
/// animation started mid-tween re-targets from wherever the property currently is.
/// </summary>
public static class Motion
{
    /// <summary>Hover/press state changes.</summary>
    public const int FastMs = 120;

    /// <summary>The longest any animation runs.</summary>
    public const int MaxMs = 350;

    /// <summary>How long the drawn streak is held before it fades.</summary>
    public const int StreakHoldMs = 600;

    /// <summary>
    /// The largest capture, in pixels, a background shot may fade; past it the shot
    /// shows static.
    /// </summary>
    public const long FadeMaxPixels = 12_000_000L;

    /// <summary>
    /// Test seam: when set, <see cref="On"/> follows it instead of
    /// <see cref="SlingEffects.On"/>.
    /// </summary>
    public static bool? OverrideForTests { get; set; }

    /// <summary>
    /// Whether to animate: the test override when set, otherwise the app's effects setting.
    /// </summary>
    public static bool On => OverrideForTests ?? SlingEffects.On;

    /// <summary>
    /// Whether a background shot may fade its captured frame in: motion is on, the capture
    /// is non-empty and no larger than <see cref="FadeMaxPixels"/>, and rendering is
    /// hardware-accelerated.
    /// </summary>
    public static bool CanFadeShot(bool on, long pixels, int renderTier)
        => on && pixels > 0 && pixels <= FadeMaxPixels && renderTier > 0;

    /// <summary>A fixed-duration tween. FillBehavior Stop: the animated value clears the
    /// instant it finishes, so the next animation's GetAnimationBaseValue reads the truth.</summary>
    private static DoubleAnimation Run(double from, double to, int ms)
        => new(from, to, TimeSpan.FromMilliseconds(Math.Min(ms, MaxMs)))
        {
            // Stop makes the property fall back to its base value when the tween ends. Durations
            // are clamped to MaxMs, so Run(0, 1, 500) lasts 350 ms.
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };

    /// <summary>
    /// Fade a control in while settling it from a small offset to rest.
    /// Animates the element's existing <see cref="TranslateTransform"/> when it already has
    /// one, so its final position is the control's own margin and not a guess.
    /// </summary>
    public static bool Rise(UIElement element, double dx, double dy,
                           double fromOpacity = 0, int ms = 150)
    {
        // With motion off nothing changes, and false tells the caller to set final values itself.
        if (!On) return false;
        // The animation removes itself with FillBehavior.Stop, so it ends on the element's
        // own base opacity.
        var rest = (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);
        element.BeginAnimation(UIElement.OpacityProperty, Run(fromOpacity, rest, ms));
        // No offset means a pure fade, and the transform is left untouched.
        if (dx == 0 && dy == 0) return true;

        var t = element.RenderTransform as TranslateTransform;
        // Only an identity transform is replaced. A scale, group or other transform is kept, and
        // the element just fades.
        if (t == null && element.RenderTransform == Transform.Identity)
            element.RenderTransform = t = new TranslateTransform();
        // A frozen transform cannot be animated, so only the fade runs.
        if (t == null || t.IsFrozen) return true;
        t.BeginAnimation(TranslateTransform.XProperty, Run(dx, 0, ms));
        t.BeginAnimation(TranslateTransform.YProperty, Run(dy, 0, ms));
        return true;
    }

    /// <summary>
    /// Draw a thin accent streak along the top of <paramref name="host"/>: it grows from the
    /// left, holds for <see cref="StreakHoldMs"/>, then fades out. Returns null when motion is off.
    /// </summary>
    public static Border? Streak(Panel host)
    {
        if (!On) return null;
        // ScaleX starts at 0 and the default render origin is the top-left corner, so the streak
        // grows from the left edge.
        var scale = new ScaleTransform(0, 1);
        var streak = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransform = scale,
        };
        // A resource reference rather than a fixed brush, so the colour follows resource changes.
        streak.SetResourceReference(Border.BackgroundProperty, "PrimaryButtonBackground");
        host.Children.Add(streak);

        // Opacity jumps to 1, holds until 600 ms, then falls to 0 by 950 ms. Afterwards Stop
        // returns it to the base Opacity of 0 set above.
        var fade = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(StreakHoldMs))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(StreakHoldMs + MaxMs))));
        streak.BeginAnimation(UIElement.OpacityProperty, fade);
        // Growth takes 350 ms, finishing inside the 600 ms hold.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, Run(0, 1, MaxMs));
        return streak;
    }

    /// <summary>
    /// Flash a ring: fade it out from nearly opaque while it swells slightly, when its
    /// render transform is a scale that can be animated.
    /// </summary>
    public static bool Pulse(FrameworkElement ring)
    {
        if (!On) return false;
        // After 160 ms the ring returns to its base opacity and scale, because every tween stops.
        ring.BeginAnimation(UIElement.OpacityProperty, Run(0.9, 0, 160));
        if (ring.RenderTransform is ScaleTransform scale && !scale.IsFrozen)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Run(1, 1.06, 160));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Run(1, 1.06, 160));
        }
        return true;
    }

    /// <summary>Marks a button whose hover and press are already watched.</summary>
    public static readonly DependencyProperty ButtonFadeProperty =
        DependencyProperty.RegisterAttached(
            "ButtonFade", typeof(bool), typeof(Motion), new PropertyMetadata(false));

    public static bool GetButtonFade(DependencyObject d) => (bool)d.GetValue(ButtonFadeProperty);

    /// <summary>
    /// Bound to a button's <c>IsMouseOver</c>; a change starts the fades, from wherever the
    /// colour already is.
    /// </summary>
    private static readonly DependencyProperty WatchedHoverProperty =
        DependencyProperty.RegisterAttached("WatchedHover", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnWatchedState));

    private static readonly DependencyProperty WatchedPressProperty =
        DependencyProperty.RegisterAttached("WatchedPress", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnWatchedState));

    private static readonly DependencyProperty FadeTargetsProperty =
        DependencyProperty.RegisterAttached("FadeTargets", typeof(List<FadeTarget>), typeof(Motion));

    /// <summary>
    /// One element/property pair whose base value is tracked between state changes.
    /// </summary>
    private sealed class FadeTarget(FrameworkElement element, DependencyProperty property)
    {
        public FrameworkElement Element { get; } = element;
        public DependencyProperty Property { get; } = property;
        /// <summary>The last resting colour seen on this property — the next fade's origin.</summary>
        public Color? Last { get; set; }

        /// <summary>The last resting opacity seen on this property.</summary>
        public double LastOpacity { get; set; } = 1;
    }

    /// <summary>Opt every <see cref="Button"/> under <paramref name="root"/> in.</summary>
    public static void AttachButtonFades(DependencyObject root)
    {
        // Walks only the logical tree, so buttons that exist only inside templates are not
        // reached.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is Button button) AttachButtonFade(button);
            AttachButtonFades(child);
        }
    }

    /// <summary>
    /// Watch one button's hover and press.
    /// </summary>
    public static void AttachButtonFade(Button button)
    {
        // The flag makes attaching idempotent; a second pass would add another Loaded handler.
        if (GetButtonFade(button)) return;
        button.SetValue(ButtonFadeProperty, true);
        // Resting values are recorded before the bindings fire, so the first hover has an origin
        // to fade from.
        RememberColors(button);

        // IsMouseOver and IsPressed are read-only, so they are mirrored one way into private
        // attached properties whose change callback drives the fades.
        BindingOperations.SetBinding(button, WatchedHoverProperty, new Binding(nameof(Button.IsMouseOver))
        { Source = button, Mode = BindingMode.OneWay });
        BindingOperations.SetBinding(button, WatchedPressProperty, new Binding(nameof(Button.IsPressed))
        { Source = button, Mode = BindingMode.OneWay });

        // The template may only be applied once the button loads; remember the colours again then.
        button.Loaded += (_, _) => RememberColors(button);
    }

    /// <summary>How many things will fade for this button — zero means it only snaps.</summary>
    public static int ButtonFadeTargetCount(Button button)
        => TargetsOf(button).Count;

    /// <summary>The visuals a button's hover fades, resolved from its template's
    /// "Bd" and "HoverOverlay" borders.</summary>
    private static List<FadeTarget> TargetsOf(Button button)
    {
        // An empty list is resolved again rather than reused, since an earlier call may have run
        // before the template existed.
        if (button.GetValue(FadeTargetsProperty) is List<FadeTarget> cached && cached.Count > 0)
            return cached;

        // Template parts can only be found once the template has been applied.
        button.ApplyTemplate();
        var targets = new List<FadeTarget>();
        // Each border found adds three targets (background, border brush, opacity), so a template
        // with both borders gives six.
        foreach (var name in new[] { "Bd", "HoverOverlay" })
            if (button.Template?.FindName(name, button) is Border b)
            {
                targets.Add(new FadeTarget(b, Border.BackgroundProperty));
                targets.Add(new FadeTarget(b, Border.BorderBrushProperty));
                targets.Add(new FadeTarget(b, UIElement.OpacityProperty));
            }

        button.SetValue(FadeTargetsProperty, targets);
        return targets;
    }

    /// <summary>
    /// Gradient and other non-solid brushes yield null, so they snap instead of fading.
    /// </summary>
    private static Color? ColorOf(object? brush) => (brush as SolidColorBrush)?.Color;

    private static void RememberColors(Button button)
    {
        foreach (var target in TargetsOf(button))
        {
            var baseValue = target.Element.GetAnimationBaseValue(target.Property);
            // Opacity targets get a null Last, and brush targets leave LastOpacity unchanged.
            target.Last = ColorOf(baseValue);
            if (baseValue is double opacity) target.LastOpacity = opacity;
        }
    }

    /// <summary>
    /// A watched state changed: animate every target toward its new base value, starting from
    /// wherever it currently is, so a fade interrupted mid-way re-targets smoothly instead of
    /// snapping (<see cref="FillBehavior.Stop"/> makes the new animation's
    /// <c>GetAnimationBaseValue</c> the resting value).
    /// </summary>
    private static void OnWatchedState(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button button) return;
        foreach (var target in TargetsOf(button))
        {
            var baseValue = target.Element.GetAnimationBaseValue(target.Property);
            // Only the opacity target has a double base value.
            if (baseValue is double now)
            {
                // Opacity: start from the currently shown value when it differs from the
                // target, otherwise from the last resting value.
                var atEnd = target.LastOpacity;
                // Recorded even with motion off, so the next change starts from the right value.
                target.LastOpacity = now;
                // Example: the base drops from 1 to 0.6 with nothing animating. Opacity already
                // reads 0.6, so the fade starts from 1. If a fade is in flight, it starts from the
                // shown value instead.
                if (On && atEnd != now)
                    target.Element.BeginAnimation(target.Property,
                        Run(target.Element.Opacity != now ? target.Element.Opacity : atEnd,
                            now, FastMs));
                continue;
            }

            // A colour: fade from the previous resting colour, or from the colour still
            // showing when an animation is in flight.
            var previous = target.Last;
            var resting = ColorOf(baseValue);
            target.Last = resting;
            // Last is updated before this check, so skipped changes still move the origin of the
            // next fade.
            if (!On || resting is not Color to || previous is not Color from || from == to) continue;

            // HasAnimatedProperties covers the whole element, so the shown colour is compared with
            // the target before being used as the start.
            if (target.Element.HasAnimatedProperties
                && ColorOf(target.Element.GetValue(target.Property)) is Color current
                && current != to)
                from = current;

            // BeginAnimation replaces any brush animation already running on this property.
            target.Element.BeginAnimation(target.Property, new ColorFade(from, to, FastMs));
        }
    }

    /// <summary>Per-channel blend between two colours; a fully transparent end takes the
    /// other end's RGB so the blend does not pass through grey.</summary>
    public static Color MixColor(Color from, Color to, double p)
    {
        // Rounds before narrowing. With p in 0..1 the result stays within a byte, e.g. 0 to 255 at
        // 0.5 gives 128.
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * p);

        // Transparent black into opaque white at p = 0.5 gives half-alpha white rather than grey.
        if (from.A == 0) from = Color.FromArgb(0, to.R, to.G, to.B);
        if (to.A == 0) to = Color.FromArgb(0, from.R, from.G, from.B);
        return Color.FromArgb(Mix(from.A, to.A), Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }

    /// <summary>A brush animation that blends one solid colour into another.</summary>
    private sealed class ColorFade : AnimationTimeline
    {
        private readonly Color _from, _to;

        public ColorFade(Color from, Color to, int ms)
        {
            _from = from;
            _to = to;
            Duration = TimeSpan.FromMilliseconds(ms);
            FillBehavior = FillBehavior.Stop;
            // Frozen only after every field and property is set, because a frozen timeline cannot
            // be changed.
            Freeze();
        }

        public override Type TargetPropertyType => typeof(Brush);

        /// <summary>
        /// Freezable cloning calls this. The duration round-trips through whole milliseconds, so
        /// fractions are dropped.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new ColorFade(_from, _to, (int)Duration.TimeSpan.TotalMilliseconds);

        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue,
            AnimationClock animationClock)
        {
            // A clock with no progress counts as finished, so the end colour shows.
            var progress = animationClock.CurrentProgress ?? 1;
            var brush = new SolidColorBrush(MixColor(_from, _to, progress));
            brush.Freeze();
            return brush;
        }
    }
}
