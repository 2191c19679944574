/*
 * Adds window-wide keyboard shortcuts for the view model's open and save commands, with Shift
 * choosing the portable variants.
 */
namespace ControlCfdiFiscal.ViewModels;

using System.Windows;
using System.Windows.Input;

internal static class MainWindowShortcuts
{
    /// <summary>
    /// Each call adds new bindings, so attaching twice to one window registers duplicate shortcuts.
    /// </summary>
    public static void Attach(Window window, MainViewModel model)
    {
        window.InputBindings.Add(new KeyBinding(model.OpenCommand, Key.O, ModifierKeys.Control));
        window.InputBindings.Add(new KeyBinding(model.SaveCommand, Key.S, ModifierKeys.Control));
        window.InputBindings.Add(new KeyBinding(model.OpenPortableCommand, Key.O, ModifierKeys.Control | ModifierKeys.Shift));
        window.InputBindings.Add(new KeyBinding(model.ExportPortableCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift));
    }
}
