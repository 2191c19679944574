using System.Windows;

namespace ControlCfdiFiscal.Services;

internal static class AdaptiveWindowLayout
{
    /// <summary>
    /// Gives a code-built window its preferred and minimum size, both cut down to the screen's work
    /// area, so a small or scaled screen still shows the whole window and it can be resized.
    /// </summary>
    internal static void Configure(Window window, double width, double height, double minWidth, double minHeight)
    {
        var area = SystemParameters.WorkArea;
        window.MinWidth = Math.Min(minWidth, area.Width);
        window.MinHeight = Math.Min(minHeight, area.Height);
        window.Width = Math.Max(window.MinWidth, Math.Min(width, area.Width));
        window.Height = Math.Max(window.MinHeight, Math.Min(height, area.Height));
        window.SizeToContent = SizeToContent.Manual;
        window.ResizeMode = ResizeMode.CanResize;
    }
}
