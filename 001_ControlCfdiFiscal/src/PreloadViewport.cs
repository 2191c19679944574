using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ControlCfdiFiscal;

internal static class PreloadViewport
{
    private const double MinWidth = 720;

    /// <summary>
    /// Sets the name a screen reader announces and, when given, the automation id UI tests use.
    /// </summary>
    internal static void Name(FrameworkElement element, string name, string? id = null)
    {
        AutomationProperties.SetName(element, name);
        if (id is not null) AutomationProperties.SetAutomationId(element, id);
    }

    /// <summary>
    /// Below MinWidth the preload layout scrolls sideways instead of squeezing its columns; above
    /// it the layout follows the window width so wrapped text still wraps. Vertical scrolling stays
    /// with the layout's own panels.
    /// </summary>
    internal static object Wrap(DockPanel layout)
    {
        var viewer = new ScrollViewer
        {
            Content = layout,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        viewer.SizeChanged += (_, _) => layout.Width = Math.Max(MinWidth, viewer.ActualWidth);
        return viewer;
    }
}
