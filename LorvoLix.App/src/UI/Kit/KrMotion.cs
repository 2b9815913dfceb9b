/*
 * Decides whether UI motion runs and drives single double-valued animations. AnimationsEnabled is
 * the gate: a forced override wins; otherwise the WPF client-area animation flag and the WinRT
 * UISettings flag must both be on. The WinRT answer is read once and cached until Refresh, which
 * KrTheme calls on each relevant OS preference change. Animate and Fade consult that gate, take
 * their timing and curve from Duration and Easing for each KrMotionCurve, and call their
 * completion callback once the value has landed.
 */
using LorvoLix.Core.Design;
using System;
using System.Windows;
using System.Windows.Media.Animation;
namespace LorvoLix.App.UI.Kit;

public static class KrMotion
{
    // Cached answer of the WinRT animation setting; cleared by `Refresh`.
    private static bool? _winRtAnimationsEnabled;

    /// <summary>
    /// Frozen so one shared instance can serve every animation and cannot be changed through any of
    /// them.
    /// </summary>
    private static readonly IEasingFunction StandardEase = CreateStandardEase();

    /// <summary>
    /// Forced animation gate. Null (the default) trusts the OS.
    /// </summary>
    public static bool? AnimationsOverride { get; set; }

    /// <summary>Whether animations run: the override if set, else the OS settings.</summary>
    public static bool AnimationsEnabled
    {
        get
        {
            if (AnimationsOverride is { } local)
            {
                return local;
            }
            // SystemParameters covers only Display Effects > "Animate controls and
            // elements inside windows", so it is a necessary floor, not the whole answer.
            if (!SystemParameters.ClientAreaAnimation)
            {
                return false;
            }
            return WinRtAnimationsEnabled();
        }
    }

    public static Duration Duration(KrMotionCurve curve)
    {
        // KrMotionTiming receives the gate as well as the curve, so the length it returns can
        // depend on whether animations are on.
        return new(KrMotionTiming.Duration(curve, AnimationsEnabled));
    }

    public static IEasingFunction Easing(KrMotionCurve curve)
    {
        return
            curve == KrMotionCurve.Spring
            ? KrSpringEase.Instance
            : StandardEase;
    }

    /// <summary>
    /// Moves a double property to `to` along the given curve, with three outcomes: a target that
    /// cannot animate only gets the callback; with the gate off, any running animation is cleared
    /// and the value is set at once; otherwise an eased DoubleAnimation runs, and its Completed
    /// handler writes the final base value.
    /// </summary>
    public static void Animate(IAnimatable target, DependencyProperty property, double to, KrMotionCurve curve, Action? completed = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        // Nothing to animate on a non-dependency object or a frozen one; `completed`
        // still runs so the contract "fires once, when the value has landed" holds.
        if (target is not DependencyObject obj || (target is Freezable freezable && freezable.IsFrozen))
        {
            completed?.Invoke();
            return;
        }
        // Gate decided here, not by handing Reduced Motion a zero-length animation.
        // The value is set directly: with no animation running, SetValue is what
        // actually lands the element on `to`.
        if (!AnimationsEnabled)
        {
            // Clearing first drops any running animation, which would otherwise keep overriding
            // the base value set on the next line.
            target.BeginAnimation(property, null);
            obj.SetValue(property, to);
            completed?.Invoke();
            return;
        }
        DoubleAnimation animation = new(to, Duration(curve))
        {
            EasingFunction = Easing(curve),
        };
        // The base value is set before the animation is removed, so the property never shows its
        // old base value in between.
        animation.Completed += (_, _) =>
        {
            // Land the base value, then release the animation so it no longer holds it.
            obj.SetValue(property, to);
            target.BeginAnimation(property, null);
            completed?.Invoke();
        };
        // HandoffBehavior.SnapshotAndReplace lets a caller re-target safely: a change
        // of value mid-journey must not snap.
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// The one chrome rule. Opacity only: a control must not move or resize on
    /// screen state.
    /// </summary>
    public static void Fade(UIElement element, bool visible, KrMotionCurve curve = KrMotionCurve.Enter, Action? completed = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (visible)
        {
            if (element.Visibility != Visibility.Visible)
            {
                // Animation off: do not flash through opacity 0 on the way in.
                element.Opacity = AnimationsEnabled ? 0 : 1;
                element.Visibility = Visibility.Visible;
            }
            // This also runs when the element is already visible, so a fade-out in progress is
            // re-targeted to 1 from its current opacity.
            Animate(element, UIElement.OpacityProperty, 1, curve, completed);
            return;
        }
        // The element stays visible while it fades; collapsing waits for Completed.
        Animate(
            element,
            UIElement.OpacityProperty,
            0,
            curve,
            completed: () =>
            {
                // Opacity goes back to 1 after collapsing, so the element is fully opaque if it is
                // later made visible without going through Fade.
                element.Visibility = Visibility.Collapsed;
                element.Opacity = 1;
                completed?.Invoke();
            });
    }

    public static void Refresh()
    {
        _winRtAnimationsEnabled = null;
    }

    private static IEasingFunction CreateStandardEase()
    {
        CubicEase ease = new() { EasingMode = EasingMode.EaseInOut };
        ease.Freeze();
        return ease;
    }

    private static bool WinRtAnimationsEnabled()
    {
        if (_winRtAnimationsEnabled is { } cached)
        {
            return cached;
        }
        bool enabled;
        try
        {
            // The Windows.UI.ViewManagement setting for animations.
            enabled = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Trust the SystemParameters answer - the caller has already checked it,
            // so true here is no veto.
            enabled = true;
        }
        _winRtAnimationsEnabled = enabled;
        return enabled;
    }
}

/// <summary>
/// Easing curve taken from KrMotionTiming.Spring. With EasingMode.EaseIn, EasingFunctionBase passes
/// the curve through EaseInCore unchanged rather than mirroring it.
/// </summary>
public sealed class KrSpringEase : EasingFunctionBase
{
    public static readonly KrSpringEase Instance = CreateShared();

    private static KrSpringEase CreateShared()
    {
        KrSpringEase ease = new() { EasingMode = EasingMode.EaseIn };
        ease.Freeze();
        return ease;
    }

    protected override double EaseInCore(double normalizedTime)
    {
        return KrMotionTiming.Spring(normalizedTime);
    }

    /// <summary>
    /// Freezable requires this factory so WPF can create new instances of the ease when it copies
    /// one.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new KrSpringEase();
    }
}
