/*
 * Picks a file path for saving or opening an encrypted file, trying three sources in order: an
 * injected delegate, then the current LocalQaSession's StoreRoot joined with the suggested name,
 * then a WPF file dialog owned by the given window. The dialog starts in the desktop folder, or in
 * My Documents if the desktop is missing. Both methods return null when the user cancels. The
 * delegate fields are static, so setting one affects every caller.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

internal static class PreloadCaptureDialog
{
    /// <summary>
    /// When set, ChooseSave skips the session and the dialog and returns whatever this delegate
    /// gives for the suggested name.
    /// </summary>
    internal static Func<string, string>? SaveChoiceForVerification;
    internal static Func<string, string>? OpenChoiceForVerification;

    internal static string DesktopDirectory
    {
        get
        {
            string desktop = Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory);
            // Falls back to My Documents when the desktop path doesn't exist on disk.
            return Directory.Exists(desktop)
                ? desktop
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    internal static string? ChooseSave(Window owner, string name, string extension)
    {
        if (SaveChoiceForVerification is not null)
        {
            return SaveChoiceForVerification(name);
        }
        var qaSession = Services.LocalQaSession.Current;
        if (qaSession is not null)
        {
            // Returns a path with no UI, no existence check and no overwrite prompt.
            return Path.Combine(qaSession.StoreRoot, name);
        }
        var dialog = new SaveFileDialog
        {
            Title = "Guardar expediente cifrado",
            InitialDirectory = DesktopDirectory,
            FileName = name,
            DefaultExt = extension,
            AddExtension = true,
            Filter = "Expediente cifrado (*" + extension + ")|*" + extension,
            OverwritePrompt = true,
            CheckPathExists = true,
            RestoreDirectory = true
        };
        // ShowDialog returns bool?, so only an explicit true counts; cancelling or closing yields
        // null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    internal static string? ChooseOpen(Window owner, string name, string extension)
    {
        if (OpenChoiceForVerification is not null)
        {
            return OpenChoiceForVerification(name);
        }
        var qaSession = Services.LocalQaSession.Current;
        if (qaSession is not null)
        {
            // Unlike the dialog's CheckFileExists, this path is returned without checking that the
            // file exists.
            return Path.Combine(qaSession.StoreRoot, name);
        }
        var dialog = new OpenFileDialog
        {
            Title = "Recuperar expediente cifrado",
            InitialDirectory = DesktopDirectory,
            FileName = name,
            DefaultExt = extension,
            Filter = "Expediente cifrado (*" + extension + ")|*" + extension,
            CheckFileExists = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }
}
