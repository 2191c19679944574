/*
 * Wraps an importer window's grid in a vertical scroll viewer and gives each input without an
 * automation name one taken from its visible label. Attach changes the window's content tree.
 * Naming runs when the window is loaded and walks the visual tree recursively.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlCfdiFiscal.Services;

/// <summary>Gives every Importer input a programmatic name from its visible WPF label.</summary>
internal static class ImporterWindowAccessibility
{
    internal static void Attach(Window window, Grid layout)
    {
        // The grid can have only one parent, so it is taken off the window before the scroll
        // viewer takes it as content.
        window.Content = null;
        foreach (var row in layout.RowDefinitions)
        {
            // Auto heights let rows take their content's height inside the scroll viewer instead
            // of sharing the window's height.
            row.Height = GridLength.Auto;
        }

        var root = new ScrollViewer
        {
            Content = layout,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        window.Content = root;

        // The heights are set again and naming runs on Loaded, once the visual tree the walk below
        // depends on is built.
        window.Loaded += (_, _) =>
        {
            foreach (var row in layout.RowDefinitions)
            {
                row.Height = GridLength.Auto;
            }
            NameInputs(layout);
        };
    }

    /// <summary>
    /// Only TextBox, PasswordBox, DatePicker and ComboBox controls with an empty automation name
    /// are changed, so names that are already set are kept. The walk then visits every visual
    /// child.
    /// </summary>
    internal static void NameInputs(DependencyObject root)
    {
        if (root is Control { } control && control is TextBox or PasswordBox or DatePicker or ComboBox && string.IsNullOrEmpty(AutomationProperties.GetName(control)))
        {
            string? name = null;
            if (VisualTreeHelper.GetParent(control) is Panel parent)
            {
                var index = parent.Children.IndexOf(control);
                // A TextBlock right before the control in the same panel supplies the name; for
                // example, a TextBlock "RFC del contribuyente" followed by the Rfc box yields that
                // text.
                if (index > 0 && parent.Children[index - 1] is TextBlock { Text: { } label })
                {
                    name = label;
                }
            }
            // Without such a label, known control names map to fixed Spanish labels, so "Rfc"
            // becomes "RFC", and any other control keeps its own Name.
            AutomationProperties.SetName(control, name ?? control.Name switch
            {
                "Rfc" => "RFC",
                "From" => "Emisión desde",
                "To" => "Emisión hasta",
                "Direction" => "Documentos a descargar",
                "Destination" => "Carpeta base",
                "CaptchaAnswer" => "Respuesta del CAPTCHA",
                "BatchPeriod" or "GeneralSatPeriod" => "Periodo de emisión",
                "BatchDestination" or "SatLiveDestination" => "Carpeta base de resultados",
                _ => control.Name,
            });
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            NameInputs(VisualTreeHelper.GetChild(root, index));
        }
    }
}
