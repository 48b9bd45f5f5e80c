/*
 * Gives WPF elements two opt-in behaviours through attached properties. Enter plays a delayed
 * fade-and-slide entrance through Reveal whenever the element loads or becomes visible.
 * Interactive scales and nudges the element as pointer, key, focus and enabled state change. Each
 * element lazily gets one MotionState, kept in a private attached property, which owns the
 * transforms both behaviours animate. Those transforms are spliced into the element's
 * RenderTransform on first use, after any transform it already had.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MajesticRules.UI;

/// <summary>
/// Small, deliberate motion primitives. Entrances stay keyframed for exact
/// starts and ends; all motion is skipped while Windows's client-area
/// animation setting is off.
/// </summary>
public static class Motion
{
    /// <summary>
    /// True hooks pointer, key, focus, enabled, size and unload events, and false unhooks them and
    /// resets the motion. The callback runs only on a real change, so setting true twice hooks
    /// nothing twice.
    /// </summary>
    public static readonly DependencyProperty InteractiveProperty =
        DependencyProperty.RegisterAttached(
            "Interactive",
            typeof(bool),
            typeof(Motion),
            new PropertyMetadata(false, InteractiveChanged));

    /// <summary>
    /// When true, Loaded and IsVisibleChanged call Reveal, so the entrance replays each time the
    /// element shows again.
    /// </summary>
    public static readonly DependencyProperty EnterProperty =
        DependencyProperty.RegisterAttached(
            "Enter",
            typeof(bool),
            typeof(Motion),
            new PropertyMetadata(false, EnterChanged));

    /// <summary>
    /// The validation callback rejects non-finite values and values outside 0 to 3000 ms. Setting
    /// 5000 throws instead of clamping.
    /// </summary>
    public static readonly DependencyProperty DelayProperty =
        DependencyProperty.RegisterAttached(
            "Delay",
            typeof(double),
            typeof(Motion),
            new PropertyMetadata(0.0),
            static value => value is double delay && double.IsFinite(delay) && delay is >= 0 and <= 3000);

    /// <summary>
    /// Holds each element's MotionState; only State creates it, once per element.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(MotionState),
            typeof(Motion),
            new PropertyMetadata(null));

    public static void SetInteractive(DependencyObject element, bool value) =>
        element.SetValue(InteractiveProperty, value);

    public static bool GetInteractive(DependencyObject element) =>
        (bool)element.GetValue(InteractiveProperty);

    public static void SetEnter(DependencyObject element, bool value) =>
        element.SetValue(EnterProperty, value);

    public static bool GetEnter(DependencyObject element) =>
        (bool)element.GetValue(EnterProperty);

    public static void SetDelay(DependencyObject element, double value) =>
        element.SetValue(DelayProperty, value);

    public static double GetDelay(DependencyObject element) =>
        (double)element.GetValue(DelayProperty);

    /// <summary>
    /// Starts an entrance from the element's base opacity after the given or
    /// attached delay. Hidden elements do nothing.
    /// </summary>
    public static void Reveal(FrameworkElement element, double? delayMs = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Transforms and animations belong to the element's dispatcher, so calls from another
        // thread throw here.
        element.VerifyAccess();

        // Enter reruns Reveal once IsVisible turns true, so an invisible element can wait.
        if (!element.IsVisible)
        {
            return;
        }

        var state = State(element);
        // With client-area animation off, clearing the entrance lets opacity and offset fall back
        // to their base values instead of stopping mid-fade.
        if (!SystemParameters.ClientAreaAnimation)
        {
            state.RevealTranslate.BeginAnimation(
                TranslateTransform.YProperty,
                null);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            return;
        }

        state.EnsureTransforms();
        // An explicit argument overrides the attached Delay. The clamp repeats that range for
        // direct callers, and NaN or infinity become no delay.
        double requested = delayMs ?? GetDelay(element);
        TimeSpan delay = TimeSpan.FromMilliseconds(
            double.IsFinite(requested) ?
            Math.Clamp(requested, 0, 3000) :
            0);

        // The base value ignores a running fade, so a repeat Reveal still aims at the resting
        // opacity. For example, a base of 0.8 starts at 0.192 and eases to 0.8 over 230 ms.
        double from = (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);
        var opacity = EntranceFrames(
            from * 0.24,
            from,
            delay,
            230,
            2.4);
        // Slides up from 9 units below, slower and with a steeper ease than the fade.
        var translation = EntranceFrames(9, 0, delay, 320, 4);

        // SnapshotAndReplace drops an entrance still in progress. Every key frame is explicit, so
        // the new one starts from its own first value.
        element.BeginAnimation(
            UIElement.OpacityProperty,
            opacity,
            HandoffBehavior.SnapshotAndReplace);
        state.RevealTranslate.BeginAnimation(
            TranslateTransform.YProperty,
            translation,
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Ease-out starts fast and slows toward the target; a higher power brakes harder.
    /// </summary>
    private static PowerEase Ease(double power) => new()
    {
        Power = power,
        EasingMode = EasingMode.EaseOut
    };

    private static DoubleAnimationUsingKeyFrames EntranceFrames(
        double from,
        double to,
        TimeSpan delay,
        int milliseconds,
        double power)
    {
        // The delay is folded into one timeline. FillBehavior.Stop then releases the property to
        // its base value, which equals the last key frame.
        TimeSpan duration = delay + TimeSpan.FromMilliseconds(milliseconds);
        DoubleAnimationUsingKeyFrames animation = new()
        {
            Duration = duration,
            FillBehavior = FillBehavior.Stop
        };
        // Keep the initial sample active while the delay counts down.
        // Without this, delayed content would flash visible before its turn.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
            from,
            KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // A hold frame at the delay makes the eased segment start there; without it the ease would
        // span the whole timeline. For example, a 100 ms delay with 230 ms gives holds at 0 and
        // 100 ms and an ease from 100 to 330 ms.
        if (delay > TimeSpan.Zero)
        {
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
                from,
                KeyTime.FromTimeSpan(delay)));
        }
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            to,
            KeyTime.FromTimeSpan(duration),
            Ease(power)));
        return animation;
    }

    /// <summary>
    /// Every handler on an element shares this one cached state, with its Pressed flag and
    /// transforms.
    /// </summary>
    private static MotionState State(FrameworkElement element)
    {
        if (element.GetValue(StateProperty) is MotionState state)
        {
            return state;
        }

        state = new MotionState(element);
        element.SetValue(StateProperty, state);
        return state;
    }

    private static void InteractiveChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element)
        {
            return;
        }

        var state = State(element);
        if ((bool)args.NewValue)
        {
            element.MouseEnter += InteractivePointerChanged;
            element.MouseLeave += InteractivePointerChanged;
            // handledEventsToo lets the press register even after another handler has marked the
            // event handled.
            element.AddHandler(
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(PointerDown),
                handledEventsToo: true);
            element.AddHandler(
                UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(PointerUp),
                handledEventsToo: true);
            // Capture can end without a button-up reaching the element, so this clears Pressed
            // too.
            element.LostMouseCapture += CaptureLost;
            element.PreviewKeyDown += KeyDown;
            element.PreviewKeyUp += KeyUp;
            element.IsKeyboardFocusedChanged += KeyboardFocusChanged;
            element.IsEnabledChanged += EnabledChanged;
            element.Unloaded += InteractiveUnloaded;
            element.SizeChanged += SizeChanged;
        }
        else
        {
            element.MouseEnter -= InteractivePointerChanged;
            element.MouseLeave -= InteractivePointerChanged;
            element.RemoveHandler(
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(PointerDown));
            element.RemoveHandler(
                UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(PointerUp));
            element.LostMouseCapture -= CaptureLost;
            element.PreviewKeyDown -= KeyDown;
            element.PreviewKeyUp -= KeyUp;
            element.IsKeyboardFocusedChanged -= KeyboardFocusChanged;
            element.IsEnabledChanged -= EnabledChanged;
            element.Unloaded -= InteractiveUnloaded;
            element.SizeChanged -= SizeChanged;
            // Settles the element at scale 1 with no offset; the wrapper group stays in place.
            state.Reset();
        }
    }

    private static void EnterChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element)
        {
            return;
        }

        if ((bool)args.NewValue)
        {
            element.Loaded += EnterLoaded;
            element.IsVisibleChanged += EnterVisibleChanged;
            // Loaded has already fired for an element that is live when the property is set, so
            // the entrance starts here instead.
            if (element.IsLoaded && element.IsVisible)
            {
                Reveal(element);
            }
        }
        else
        {
            element.Loaded -= EnterLoaded;
            element.IsVisibleChanged -= EnterVisibleChanged;
        }
    }

    private static void EnterLoaded(object sender, RoutedEventArgs args) =>
        Reveal((FrameworkElement)sender);

    private static void EnterVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs args)
    {
        // Only turning visible while loaded reveals; before loading, EnterLoaded covers the first
        // appearance.
        if ((bool)args.NewValue && sender is FrameworkElement element &&
            element.IsLoaded)
        {
            Reveal(element);
        }
    }

    private static void InteractivePointerChanged(object sender, MouseEventArgs args)
    {
        var element = (FrameworkElement)sender;
        var state = State(element);
        // Leaving mid-press cancels the press, so coming back with the button released shows no
        // pressed look.
        if (!element.IsMouseOver)
        {
            state.Pressed = false;
        }
        state.Update();
    }

    private static void PointerDown(object sender, MouseButtonEventArgs args)
    {
        var element = (FrameworkElement)sender;
        if (!element.IsEnabled)
        {
            return;
        }

        var state = State(element);
        state.Pressed = true;
        state.Update();
    }

    private static void PointerUp(object sender, MouseButtonEventArgs args)
    {
        var state = State((FrameworkElement)sender);
        state.Pressed = false;
        state.Update();
    }

    private static void CaptureLost(object sender, MouseEventArgs args)
    {
        var state = State((FrameworkElement)sender);
        state.Pressed = false;
        state.Update();
    }

    /// <summary>
    /// Only a keyboard-focused ButtonBase treats Space or Enter as a press.
    /// </summary>
    private static bool IsActivationKey(FrameworkElement element, Key key) =>
        element is System.Windows.Controls.Primitives.ButtonBase &&
        element.IsKeyboardFocused &&
        (key is Key.Space or Key.Enter);

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        var element = (FrameworkElement)sender;
        // Auto-repeat key-downs are ignored, so holding Space does not restart the press
        // animation.
        if (args.IsRepeat || !IsActivationKey(element, args.Key))
        {
            return;
        }

        var state = State(element);
        state.Pressed = true;
        state.Update();
    }

    private static void KeyUp(object sender, KeyEventArgs args)
    {
        var element = (FrameworkElement)sender;
        if (!IsActivationKey(element, args.Key))
        {
            return;
        }

        var state = State(element);
        state.Pressed = false;
        state.Update();
    }

    private static void KeyboardFocusChanged(
        object sender,
        DependencyPropertyChangedEventArgs args)
    {
        var state = State((FrameworkElement)sender);
        // After focus leaves, IsActivationKey rejects the matching key-up, so the press must be
        // cleared here or it would stick.
        if (!(bool)args.NewValue)
        {
            state.Pressed = false;
        }
        state.Update();
    }

    /// <summary>
    /// Re-evaluates so that disabling drops any hover or press look at once.
    /// </summary>
    private static void EnabledChanged(
        object sender,
        DependencyPropertyChangedEventArgs args) =>
        State((FrameworkElement)sender).Update();

    /// <summary>
    /// The scale pivot depends on the element's size, so it is recomputed.
    /// </summary>
    private static void SizeChanged(object sender, SizeChangedEventArgs args) =>
        State((FrameworkElement)sender).UpdateCenter();

    /// <summary>
    /// Clears a held press and its animations; the handlers stay for a later reload.
    /// </summary>
    private static void InteractiveUnloaded(object sender, RoutedEventArgs args) =>
        State((FrameworkElement)sender).Reset();

    private sealed class MotionState
    {
        private FrameworkElement element;
        public readonly ScaleTransform Scale;
        public readonly TranslateTransform InteractiveTranslate;
        public readonly TranslateTransform RevealTranslate;
        public bool Pressed;
        private TransformGroup? wrapper;

        public MotionState(FrameworkElement element)
        {
            this.element = element;
            Scale = new ScaleTransform(1, 1);
            InteractiveTranslate = new TranslateTransform();
            RevealTranslate = new TranslateTransform();
        }

        public void EnsureTransforms()
        {
            // Rebuilds only if RenderTransform is no longer this wrapper. Whatever replaced it
            // becomes the first child of the new group.
            if (wrapper is not null && element.RenderTransform == wrapper)
            {
                return;
            }

            Transform? original = element.RenderTransform;
            wrapper = new TransformGroup();
            // Identity adds nothing, so it is left out; any other transform applies before the
            // motion transforms.
            if (original is not null && original != Transform.Identity)
            {
                wrapper.Children.Add(original);
            }
            wrapper.Children.Add(Scale);
            wrapper.Children.Add(InteractiveTranslate);
            wrapper.Children.Add(RevealTranslate);
            // SetCurrentValue changes the effective value without replacing the property's value
            // source, such as a binding.
            element.SetCurrentValue(UIElement.RenderTransformProperty, wrapper);
            UpdateCenter();
        }

        public void UpdateCenter()
        {
            // Scale centres are measured from RenderTransformOrigin, so this offsets the pivot to
            // the element's middle. For example, origin (0,0) on a 200×40 element gives (100,20),
            // and origin (0.5,0.5) gives (0,0).
            Point origin = element.RenderTransformOrigin;
            Scale.CenterX = element.ActualWidth * (0.5 - origin.X);
            Scale.CenterY = element.ActualHeight * (0.5 - origin.Y);
        }

        public void Update()
        {
            // The system setting is read on every update, so switching it off drops to the static
            // look.
            if (!SystemParameters.ClientAreaAnimation)
            {
                Reset();
                return;
            }

            EnsureTransforms();
            bool enabled = element.IsEnabled;
            // A disabled element counts as idle whatever the pointer or focus does.
            bool pressed = enabled && Pressed;
            bool hover = enabled && element.IsMouseOver;
            bool focus = enabled && element.IsKeyboardFocused;

            // Pressed wins over hover, and hover over focus. A hovered, unpressed element scales
            // to 1.025 and lifts 1 unit over 190 ms; a press sinks it 0.6 units at 0.965 in 85 ms.
            double scale = pressed ? 0.965 : hover ? 1.025 : focus ? 1.012 : 1;
            double y = pressed ? 0.6 : hover ? -1.0 : focus ? -0.4 : 0;
            int milliseconds = pressed ? 85 : 190;
            Animate(Scale, ScaleTransform.ScaleXProperty, scale, milliseconds);
            Animate(Scale, ScaleTransform.ScaleYProperty, scale, milliseconds);
            Animate(InteractiveTranslate, TranslateTransform.YProperty, y, milliseconds);
        }

        /// <summary>
        /// Removing the animations returns the transforms to their base values: scale 1 and no
        /// offset.
        /// </summary>
        public void Reset()
        {
            Pressed = false;
            Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            InteractiveTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        }

        private static void Animate(
            Animatable target,
            DependencyProperty property,
            double value,
            int milliseconds)
        {
            // A To-only animation with SnapshotAndReplace starts from the current animated value,
            // so rapid state changes stay continuous. HoldEnd keeps the target until the next
            // Update.
            target.BeginAnimation(
                property,
                new DoubleAnimation(value, TimeSpan.FromMilliseconds(milliseconds))
                {
                    EasingFunction = Ease(3),
                    FillBehavior = FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);
        }
    }
}
