/*
 * Fades an element's opacity to 1 or 0 whenever its attached IsActive flag changes. The fade is
 * animated only when Motion reports motion enabled and the element is visible; otherwise the final
 * value is set at once. On the first change for a FrameworkElement, a private FadeState is
 * attached. It listens for load, unload, data-context and motion-preference events and cuts any
 * running fade short to the value IsActive implies.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace MajesticRules.UI;

/// <summary>Lets XAML data triggers fade an element's opacity in and out.</summary>
public static class HoverFade
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(HoverFade), new PropertyMetadata(false, Changed));

    /// <summary>
    /// Holds the per-element FadeState, created on the first IsActive change so that its event
    /// handlers are registered only once.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(FadeState), typeof(HoverFade), new PropertyMetadata(null));

    public static bool GetIsActive(DependencyObject element)
    {
        return (bool)element.GetValue(IsActiveProperty);
    }

    public static void SetIsActive(DependencyObject element, bool value)
    {
        element.SetValue(IsActiveProperty, value);
    }

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not UIElement element)
        {
            return;
        }

        if (target is FrameworkElement framework &&
            element.GetValue(StateProperty) is not FadeState)
        {
            element.SetValue(StateProperty, new FadeState(framework));
        }

        // Read before the animation is cleared, so a fade interrupted midway restarts from the
        // opacity currently shown rather than jumping.
        var current = element.Opacity;
        var destination = (bool)args.NewValue ? 1d : 0d;
        // Clearing the animation and setting the local value first means the end value holds when
        // no animation runs, and also after the FillBehavior.Stop animation finishes.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.SetValue(UIElement.OpacityProperty, destination);
        if (!Motion.IsEnabled || !element.IsVisible)
        {
            return;
        }

        // Fading in takes 180 ms and fading out 240 ms; e.g. switching IsActive off at opacity 0.6
        // animates 0.6 to 0 over 240 ms, then the animation ends and the local value 0 shows.
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
            current,
            destination,
            TimeSpan.FromMilliseconds((bool)args.NewValue ? 180 : 240))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.Stop
        }, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Keeps the element's opacity equal to what IsActive implies whenever it loads, unloads,
    /// changes data context or motion is turned off, dropping any running fade.
    /// </summary>
    private sealed class FadeState
    {
        private readonly FrameworkElement element;
        private bool listening;

        public FadeState(FrameworkElement element)
        {
            this.element = element;
            element.Loaded += Loaded;
            element.Unloaded += Unloaded;
            element.DataContextChanged += DataContextChanged;
            if (element.IsLoaded)
            {
                Subscribe();
            }
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            Settle();
            Subscribe();
        }

        /// <summary>
        /// The listening flag keeps repeated Loaded events from adding duplicate PreferenceChanged
        /// handlers.
        /// </summary>
        private void Subscribe()
        {
            if (listening)
            {
                return;
            }
            listening = true;
            Motion.PreferenceChanged += PreferenceChanged;
        }

        private void Unloaded(object sender, RoutedEventArgs args)
        {
            // Removes the handler only if Subscribe added it, and clears the flag so a later
            // Loaded subscribes again.
            if (listening)
            {
                Motion.PreferenceChanged -= PreferenceChanged;
            }

            listening = false;
            Settle();
        }

        private void DataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Settle();
        }

        private void PreferenceChanged()
        {
            // Only turning motion off matters here: a running fade jumps to its end value, while
            // turning motion on leaves opacity untouched.
            if (!Motion.IsEnabled)
            {
                Settle();
            }
        }

        private void Settle()
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.SetValue(UIElement.OpacityProperty, GetIsActive(element) ? 1d : 0d);
        }
    }
}
