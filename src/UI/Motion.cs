/*
 * Attached properties animate WPF elements. Interactive presses an element down slightly on mouse
 * or activation key. Enter plays a fade-and-slide entrance when it loads or becomes visible.
 * SetExpanded animates height and opacity to show or collapse it. Each element gets a lazily
 * created MotionState, held in a private attached property, which owns the transforms it inserts
 * into RenderTransform and the revision counters that let stale Completed callbacks be ignored.
 * Animations run only when both the app-level Enabled flag and the system client-area animation
 * setting are on; when either turns off, loaded states snap to rest.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Controls = System.Windows.Controls;

namespace MajesticRules.UI;

public static class Motion
{
    /// <summary>
    /// App-level switch; IsEnabled combines it with the system setting.
    /// </summary>
    private static bool enabled = true;
    /// <summary>
    /// Static event; a MotionState subscribes only while its element is loaded, so unloaded
    /// elements are not held by it.
    /// </summary>
    internal static event Action? PreferenceChanged;
    public static readonly DependencyProperty InteractiveProperty = DependencyProperty.RegisterAttached(
        "Interactive", typeof(bool), typeof(Motion), new PropertyMetadata(false, InteractiveChanged));
    public static readonly DependencyProperty EnterProperty = DependencyProperty.RegisterAttached(
        "Enter", typeof(bool), typeof(Motion), new PropertyMetadata(false, EnterChanged));
    /// <summary>
    /// Values that are NaN, infinite, negative or above 3000 ms fail validation, so setting them
    /// throws ArgumentException.
    /// </summary>
    public static readonly DependencyProperty DelayProperty = DependencyProperty.RegisterAttached(
        "Delay", typeof(double), typeof(Motion), new PropertyMetadata(0d),
        value => value is double delay && double.IsFinite(delay) && delay >= 0 && delay <= 3000);
    /// <summary>
    /// No default value, so GetValue returns null until State creates and stores one.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(MotionState), typeof(Motion));

    public static bool Enabled
    {
        get => enabled;
        set
        {
            // Listeners hear only real changes, not repeated sets of the same value.
            if (enabled == value) return;
            enabled = value;
            PreferenceChanged?.Invoke();
        }
    }

    public static bool IsEnabled => Enabled && SystemParameters.ClientAreaAnimation;

    static Motion() =>
        SystemParameters.StaticPropertyChanged += (_, args) =>
        {
            // An empty or null property name means every system parameter may have changed, so it
            // is treated like a change to ClientAreaAnimation.
            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                PreferenceChanged?.Invoke();
        };

    public static void SetInteractive(DependencyObject element, bool value) => element.SetValue(InteractiveProperty, value);
    public static bool GetInteractive(DependencyObject element) => (bool)element.GetValue(InteractiveProperty);
    public static void SetEnter(DependencyObject element, bool value) => element.SetValue(EnterProperty, value);
    public static bool GetEnter(DependencyObject element) => (bool)element.GetValue(EnterProperty);
    public static void SetDelay(DependencyObject element, double value) => element.SetValue(DelayProperty, value);
    public static double GetDelay(DependencyObject element) => (double)element.GetValue(DelayProperty);
    /// <summary>
    /// Fades in and slides up from 8 units below; a null delay falls back to the element's attached
    /// Delay.
    /// </summary>
    public static void Reveal(FrameworkElement element, double? delayMs = null) => Transition(element, false, 1, delayMs);
    /// <summary>
    /// Slides horizontally from 8 units right for a positive direction or left for a negative one;
    /// NaN or infinity counts as 1, and there is no delay.
    /// </summary>
    public static void Swap(FrameworkElement element, double direction = 1) =>
        Transition(element, true, double.IsFinite(direction) && direction < 0 ? -1 : 1, 0);

    public static void SetExpanded(FrameworkElement element, bool expanded)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.VerifyAccess();
        State(element).SetExpanded(expanded);
    }

    private static void Transition(FrameworkElement element, bool horizontal, double direction, double? delayMs)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.VerifyAccess();
        // Invisible elements are skipped before any state is created.
        if (!element.IsVisible) return;

        var state = State(element);
        // With motion off, an entrance already in flight is cancelled so the element shows at its
        // base values.
        if (!IsEnabled)
        {
            state.ResetEntrance();
            return;
        }

        state.EnsureTransforms();
        var rawDelay = delayMs ?? GetDelay(element);
        var delay = TimeSpan.FromMilliseconds(double.IsFinite(rawDelay) ? Math.Clamp(rawDelay, 0, 3000) : 0);
        // The base value is used so an opacity animation still running is not mistaken for the
        // target.
        var finalOpacity = (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);
        // A running entrance continues from its current values to avoid a jump; otherwise opacity
        // starts at a quarter, e.g. base 0.8 starts at 0.2.
        var startOpacity = state.Entering ? element.Opacity : finalOpacity * 0.25;
        var startX = state.Entering ? state.RevealTranslate.X : horizontal ? 8 * direction : 0;
        var startY = state.Entering ? state.RevealTranslate.Y : horizontal ? 0 : 8;
        // Start values are read first because clearing the animations here snaps opacity and
        // translation back to their base values.
        state.ResetEntrance();
        // Captured so the Completed handler of a superseded entrance cannot clear Entering for a
        // newer one.
        var revision = ++state.EntranceRevision;
        state.Entering = true;
        var opacity = EntranceFrames(startOpacity, finalOpacity, delay, 280, 2.4);
        var x = EntranceFrames(startX, 0, delay, 320, 3);
        var y = EntranceFrames(startY, 0, delay, 320, 3);
        // Only y is watched: x ends at the same time and opacity earlier, so y finishing means the
        // whole entrance is done.
        y.Completed += (_, _) => { if (revision == state.EntranceRevision) state.Entering = false; };
        element.BeginAnimation(UIElement.OpacityProperty, opacity, HandoffBehavior.SnapshotAndReplace);
        state.RevealTranslate.BeginAnimation(TranslateTransform.XProperty, x, HandoffBehavior.SnapshotAndReplace);
        state.RevealTranslate.BeginAnimation(TranslateTransform.YProperty, y, HandoffBehavior.SnapshotAndReplace);
    }

    private static PowerEase Ease(double power) => new() { EasingMode = EasingMode.EaseOut, Power = power };

    /// <summary>
    /// Holds from until the delay passes, then eases to to, so the total duration includes the
    /// delay: delay 100 and milliseconds 320 run 420 ms. FillBehavior.Stop returns to the base
    /// value, which already equals to for every caller.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames EntranceFrames(double from, double to, TimeSpan delay, int milliseconds, double power)
    {
        var duration = delay + TimeSpan.FromMilliseconds(milliseconds);
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = duration,
            FillBehavior = FillBehavior.Stop
        };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // With no delay the extra hold frame would duplicate the one at zero.
        if (delay > TimeSpan.Zero)
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(delay)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(duration), Ease(power)));
        return animation;
    }

    /// <summary>
    /// Creating the state also subscribes it to the element's Loaded, Unloaded and
    /// DataContextChanged events.
    /// </summary>
    private static MotionState State(FrameworkElement element)
    {
        if (element.GetValue(StateProperty) is MotionState existing) return existing;
        var state = new MotionState(element);
        element.SetValue(StateProperty, state);
        return state;
    }

    private static void InteractiveChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // Attached to non-FrameworkElement targets the property is stored but has no effect.
        if (target is not FrameworkElement element) return;
        var state = State(element);
        if ((bool)args.NewValue)
        {
            element.MouseEnter += InteractivePointerChanged;
            element.MouseLeave += InteractivePointerChanged;
            // The final true receives events already marked handled, so a button swallowing the
            // press still shows the pressed look.
            element.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PointerDown), true);
            element.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(PointerUp), true);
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
            element.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PointerDown));
            element.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(PointerUp));
            element.LostMouseCapture -= CaptureLost;
            element.PreviewKeyDown -= KeyDown;
            element.PreviewKeyUp -= KeyUp;
            element.IsKeyboardFocusedChanged -= KeyboardFocusChanged;
            element.IsEnabledChanged -= EnabledChanged;
            element.Unloaded -= InteractiveUnloaded;
            element.SizeChanged -= SizeChanged;
            // Pressed animations are cleared, but transforms already inserted stay in
            // RenderTransform.
            state.Reset();
        }
    }

    private static void EnterChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element) return;
        if ((bool)args.NewValue)
        {
            element.Loaded += EnterLoaded;
            element.IsVisibleChanged += EnterVisibleChanged;
            // Loaded has already fired for an element that is loaded and visible, so the entrance
            // starts now.
            if (element.IsLoaded && element.IsVisible) Reveal(element);
        }
        else
        {
            element.Loaded -= EnterLoaded;
            element.IsVisibleChanged -= EnterVisibleChanged;
        }
    }

    private static void EnterLoaded(object sender, RoutedEventArgs args) => Reveal((FrameworkElement)sender);

    private static void EnterVisibleChanged(object? sender, DependencyPropertyChangedEventArgs args)
    {
        // Covers becoming visible after load; an element not yet loaded is revealed by EnterLoaded
        // instead.
        if ((bool)args.NewValue && sender is FrameworkElement element && element.IsLoaded) Reveal(element);
    }

    private static void InteractivePointerChanged(object sender, MouseEventArgs args)
    {
        var element = (FrameworkElement)sender;
        var state = State(element);
        // Leaving while pressed cancels the pressed look; coming back with the button still down
        // does not restore it.
        if (!element.IsMouseOver) state.Pressed = false;
        state.Update();
    }

    private static void PointerDown(object sender, MouseButtonEventArgs args)
    {
        var element = (FrameworkElement)sender;
        // Disabled elements ignore presses; Update also rechecks IsEnabled.
        if (!element.IsEnabled) return;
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
    /// Keyboard presses count only for a focused ButtonBase and only for Space or Enter.
    /// </summary>
    private static bool IsActivationKey(FrameworkElement element, Key key) =>
        element is Controls.Primitives.ButtonBase && element.IsKeyboardFocused &&
        key is Key.Space or Key.Enter;

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        var element = (FrameworkElement)sender;
        // Auto-repeat key downs are ignored because the state is already pressed.
        if (args.IsRepeat || !IsActivationKey(element, args.Key)) return;
        var state = State(element);
        state.Pressed = true;
        state.Update();
    }

    private static void KeyUp(object sender, KeyEventArgs args)
    {
        var element = (FrameworkElement)sender;
        if (!IsActivationKey(element, args.Key)) return;
        var state = State(element);
        state.Pressed = false;
        state.Update();
    }

    private static void KeyboardFocusChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        var state = State((FrameworkElement)sender);
        // Losing focus releases a keyboard press whose key up would no longer arrive.
        if (!(bool)args.NewValue) state.Pressed = false;
        state.Update();
    }

    private static void EnabledChanged(object sender, DependencyPropertyChangedEventArgs args) =>
        State((FrameworkElement)sender).Update();

    /// <summary>
    /// Scale centre depends on actual size, so it is recomputed on every resize.
    /// </summary>
    private static void SizeChanged(object sender, SizeChangedEventArgs args) =>
        State((FrameworkElement)sender).UpdateCenter();

    private static void InteractiveUnloaded(object sender, RoutedEventArgs args) => State((FrameworkElement)sender).Reset();

    /// <summary>
    /// Per-element state for press, entrance and expansion animations, created by State and reused
    /// for the element's lifetime.
    /// </summary>
    private sealed class MotionState
    {
        private readonly FrameworkElement element;
        /// <summary>
        /// Scale and InteractiveTranslate carry the press effect; RevealTranslate carries the
        /// entrance slide.
        /// </summary>
        public readonly ScaleTransform Scale = new(1, 1);
        public readonly TranslateTransform InteractiveTranslate = new();
        public readonly TranslateTransform RevealTranslate = new();
        /// <summary>
        /// The group installed as RenderTransform; compared by reference to detect a transform
        /// replaced from outside.
        /// </summary>
        private TransformGroup? wrapper;
        public bool Pressed;
        public bool Entering;
        /// <summary>
        /// Bumped on every new or cancelled entrance so older Completed callbacks see a mismatch.
        /// </summary>
        public int EntranceRevision;
        private bool listening;
        private bool expanding;
        private bool expandedTarget;
        private int expansionRevision;
        /// <summary>
        /// Base opacity and ClipToBounds captured when an expansion starts, restored when it
        /// settles.
        /// </summary>
        private double expansionOpacity = 1;
        private bool expansionClip;

        public MotionState(FrameworkElement element)
        {
            this.element = element;
            element.Loaded += OnLoaded;
            element.Unloaded += OnUnloaded;
            element.DataContextChanged += OnDataContextChanged;
            // Loaded will not fire again for an element already loaded, so the static event is
            // joined now.
            if (element.IsLoaded) Subscribe();
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => Subscribe();

        private void Subscribe()
        {
            // Prevents a second subscription when Loaded fires more than once.
            if (listening) return;
            listening = true;
            Motion.PreferenceChanged += OnPreferenceChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            // Unloading leaves the static event and stops every running animation.
            if (listening) Motion.PreferenceChanged -= OnPreferenceChanged;
            listening = false;
            Reset();
            ResetEntrance();
            SettleExpansion();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // New data context: any running press, entrance or expansion is ended at its final
            // state.
            Reset();
            ResetEntrance();
            SettleExpansion();
        }

        private void OnPreferenceChanged()
        {
            // Only a switch to disabled needs action; enabling applies on the next interaction.
            if (Motion.IsEnabled) return;
            Reset();
            ResetEntrance();
            SettleExpansion();
        }

        /// <summary>
        /// Removing the animations returns opacity and translation to their base values, and the
        /// revision bump makes any pending Completed handler ignore itself.
        /// </summary>
        public void ResetEntrance()
        {
            Entering = false;
            EntranceRevision++;
            RevealTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            RevealTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            element.BeginAnimation(UIElement.OpacityProperty, null);
        }

        public void SetExpanded(bool expanded)
        {
            // Hidden or collapsed elements start from zero height and zero opacity.
            var visible = element.Visibility == Visibility.Visible;
            var from = visible
                ? double.IsNaN(element.Height) ? element.ActualHeight : element.Height
                : 0;
            var opacity = visible ? element.Opacity : 0;
            // Only the first of overlapping calls captures, since mid-expansion ClipToBounds is
            // forced true and opacity is animated.
            if (!expanding)
            {
                expansionOpacity = (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);
                expansionClip = element.ClipToBounds;
            }

            var revision = ++expansionRevision;
            expandedTarget = expanded;
            expanding = true;
            // Cancels an entrance so its opacity animation does not fight the expansion fade.
            ResetEntrance();
            element.BeginAnimation(FrameworkElement.HeightProperty, null);
            // Height goes back to automatic so the Measure below finds the content's natural
            // height.
            element.SetCurrentValue(FrameworkElement.HeightProperty, double.NaN);
            // Without motion or before loading, the final visibility and values apply immediately.
            if (!Motion.IsEnabled || !element.IsLoaded)
            {
                SettleExpansion();
                return;
            }

            // Visible so a collapsing element keeps showing while it shrinks and an expanding one
            // can be measured.
            element.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
            var target = 0d;
            if (expanded)
            {
                // DesiredSize includes margins, so the available width adds the horizontal
                // margins; an element not yet laid out is measured with unlimited width.
                var width = element.ActualWidth > 0
                    ? element.ActualWidth + element.Margin.Left + element.Margin.Right
                    : double.PositiveInfinity;
                element.Measure(new Size(width, double.PositiveInfinity));
                // Vertical margins are removed from the desired height, e.g. 120 desired with
                // margins 10 and 6 gives 104.
                target = Math.Max(0, element.DesiredSize.Height - element.Margin.Top - element.Margin.Bottom);
            }

            // Clipping hides content that does not fit while the height is smaller than the
            // content.
            element.SetCurrentValue(UIElement.ClipToBoundsProperty, true);
            // The base value matches the animation's end, so the hold-end value and the base
            // agree.
            element.SetCurrentValue(FrameworkElement.HeightProperty, target);
            var height = new DoubleAnimation(
                from, target, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            height.Completed += (_, _) =>
            {
                // A newer SetExpanded call has bumped the revision, so this older animation does
                // not settle it.
                if (revision == expansionRevision) SettleExpansion();
            };
            element.BeginAnimation(FrameworkElement.HeightProperty, height, HandoffBehavior.SnapshotAndReplace);
            // Fades toward the captured base opacity when expanding, over 220 ms, or to zero over
            // 170 ms when collapsing.
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(opacity, expanded ? expansionOpacity : 0,
                    TimeSpan.FromMilliseconds(expanded ? 220 : 170))
                {
                    EasingFunction = Ease(2),
                    FillBehavior = FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);
        }

        private void SettleExpansion()
        {
            // Runs only once per expansion; the revision bump stops a pending Completed handler
            // from settling again.
            if (!expanding) return;
            expanding = false;
            expansionRevision++;
            element.BeginAnimation(FrameworkElement.HeightProperty, null);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            // Collapsed after a collapse, so the element takes no layout space; height returns to
            // automatic, and opacity and clipping to their captured values.
            element.SetCurrentValue(UIElement.VisibilityProperty,
                expandedTarget ? Visibility.Visible : Visibility.Collapsed);
            element.SetCurrentValue(FrameworkElement.HeightProperty, double.NaN);
            element.SetCurrentValue(UIElement.OpacityProperty, expansionOpacity);
            element.SetCurrentValue(UIElement.ClipToBoundsProperty, expansionClip);
        }

        public void EnsureTransforms()
        {
            // Rebuilt when RenderTransform was replaced from outside, so the new transform gets
            // wrapped too.
            if (wrapper is not null && element.RenderTransform == wrapper) return;
            var original = element.RenderTransform;
            wrapper = new TransformGroup();
            // The existing transform runs first, then scale, press lift and entrance slide; an
            // identity transform is dropped.
            if (original is not null && original != Transform.Identity) wrapper.Children.Add(original);
            wrapper.Children.Add(Scale);
            wrapper.Children.Add(InteractiveTranslate);
            wrapper.Children.Add(RevealTranslate);
            element.SetCurrentValue(UIElement.RenderTransformProperty, wrapper);
            UpdateCenter();
        }

        /// <summary>
        /// Offsets the scale centre from RenderTransformOrigin to the element's middle: origin
        /// (0,0) and width 100 give CenterX 50, while origin 0.5 gives 0.
        /// </summary>
        public void UpdateCenter()
        {
            var origin = element.RenderTransformOrigin;
            Scale.CenterX = element.ActualWidth * (0.5 - origin.X);
            Scale.CenterY = element.ActualHeight * (0.5 - origin.Y);
        }

        public void Update()
        {
            // With motion off, the press effect is removed instead of animated.
            if (!Motion.IsEnabled)
            {
                Reset();
                return;
            }

            EnsureTransforms();
            // Rechecking IsEnabled releases the press when the element becomes disabled while
            // pressed.
            var pressed = element.IsEnabled && Pressed;
            var scale = pressed ? 0.98 : 1.0;
            // Pressing shrinks to 98% and moves 0.4 units down in 85 ms; releasing returns to rest
            // in 200 ms.
            var lift = pressed ? 0.4 : 0.0;
            var milliseconds = pressed ? 85 : 200;
            Animate(Scale, ScaleTransform.ScaleXProperty, scale, milliseconds);
            Animate(Scale, ScaleTransform.ScaleYProperty, scale, milliseconds);
            Animate(InteractiveTranslate, TranslateTransform.YProperty, lift, milliseconds);
        }

        public void Reset()
        {
            // Clearing the animations returns scale to 1 and lift to 0; the transforms stay in the
            // group.
            Pressed = false;
            Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            InteractiveTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        }

        /// <summary>
        /// A To-only animation starts from the current animated value, so a reversal mid-press
        /// continues smoothly.
        /// </summary>
        private static void Animate(Animatable target, DependencyProperty property, double value, int milliseconds) =>
            target.BeginAnimation(property,
                new DoubleAnimation(value, TimeSpan.FromMilliseconds(milliseconds))
                {
                    EasingFunction = Ease(3),
                    FillBehavior = FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);
    }
}
