/*
 * Defines an attached bool IsActive, false by default, with plain accessors; unlike HoverFade's
 * property of the same name it has no change callback, so it only stores the value.
 */
using System.Windows;

namespace MajesticRules.UI;

public static class NavigationState
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(NavigationState),
            new FrameworkPropertyMetadata(false));

    public static bool GetIsActive(DependencyObject element)
    {
        return (bool)element.GetValue(IsActiveProperty);
    }

    public static void SetIsActive(DependencyObject element, bool value)
    {
        element.SetValue(IsActiveProperty, value);
    }
}
