/*
 * Links a checkbox, a configure button and a status panel to the state tax capture that
 * StateTaxCaptureStore holds for the current taxpayer profile. Sync loads the capture and sets the
 * checkbox from the current month's period. Toggle records the Included flag and owner, saves, and
 * rolls back if saving fails. Configure opens the editor dialog and then syncs again. Refresh
 * recalculates the taxes from the dossier and writes a summary line. The setting flag keeps
 * code-driven checkbox changes from running Toggle.
 */
namespace ControlCfdiFiscal;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.StateTaxes;
using ControlCfdiFiscal.Services;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

internal sealed class StateTaxWidget {
    private readonly FrameworkElement host; // takes the dialog's owner at open time
    private readonly Func<Dossier?> dossier;
    private readonly Func<TaxpayerProfile?> profile;
    /// <summary>
    /// Owner key of this widget; a period already owned by a different key cannot be enabled from
    /// here.
    /// </summary>
    private readonly string ownerKey;
    private readonly StateTaxCaptureStore store = new(null);
    private readonly CheckBox enabled = new() {
        Content = "Incluir impuestos estatales",
        FontSize = 13,
        Margin = new Thickness(8, 0, 5, 0)
    };
    private readonly Button configure = new() {
        Content = "Configurar",
        MinHeight = 26,
        Padding = new Thickness(6, 2, 6, 2),
        IsEnabled = false
    };
    private readonly TextBlock status = new() {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromRgb(36, 78, 112))
    };
    private readonly Border statusPanel = new() {
        Background = new SolidColorBrush(Color.FromRgb(232, 243, 251)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(172, 207, 244)),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(9),
        Margin = new Thickness(0, 5, 7, 5),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Null until Sync loads successfully, and null again after a failed load. While it is null,
    /// Toggle, Configure and Refresh return without doing anything.
    /// </summary>
    private StateTaxYearCapture? capture;
    /// <summary>
    /// True while code itself assigns IsChecked, so the resulting Checked and Unchecked events
    /// return early in Toggle instead of saving.
    /// </summary>
    private bool setting;

    public StateTaxYearCapture? Capture => capture;
    /// <summary>
    /// Requires the owner to equal ownerKey exactly. A period that is included but has an empty
    /// owner shows as checked in Sync, yet reports false here.
    /// </summary>
    public bool IncludeInReport {
        get {
            if (capture == null) {
                return false;
            }

            var current = profile();
            return current != null
                && capture.Period(current.Month).Included
                && capture.Period(current.Month).OwnerProfile == ownerKey;
        }
    }

    public StateTaxWidget(FrameworkElement host, Func<Dossier?> dossier,
        Func<TaxpayerProfile?> profile, string ownerKey) {
        this.host = host;
        this.dossier = dossier;
        this.profile = profile;
        this.ownerKey = ownerKey;
        Header = new WrapPanel { Children = { enabled, configure } };
        statusPanel.Child = status;
        enabled.Checked += (_, _) => Toggle(true);
        enabled.Unchecked += (_, _) => Toggle(false);
        configure.Click += (_, _) => Configure();
    }

    public UIElement Header { get; }
    public UIElement StatusPanel => statusPanel;

    /// <summary>
    /// Reloads the capture on every call. With no profile, both controls are disabled and the panel
    /// is hidden.
    /// </summary>
    public void Sync() {
        var current = profile();
        if (current == null) {
            enabled.IsEnabled = false;
            configure.IsEnabled = false;
            statusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try {
            capture = store.Load(current);
        }
        catch (Exception x) when (x is IOException or ArgumentException
            or System.Security.Cryptography.CryptographicException or JsonException) {
            capture = null;
            status.Text = "No se pudo abrir el expediente estatal: " + x.Message;
            statusPanel.Visibility = Visibility.Visible;
            return;
        }

        setting = true;
        enabled.IsEnabled = true;
        // Checked only when the month is included and its owner is either empty or this widget's
        // key.
        enabled.IsChecked = capture.Period(current.Month).Included
            && (capture.Period(current.Month).OwnerProfile.Length == 0
                || capture.Period(current.Month).OwnerProfile == ownerKey);
        setting = false;
        configure.IsEnabled = enabled.IsChecked == true;
        Refresh();
    }

    private void Toggle(bool on) {
        if (setting) {
            return;
        }

        var current = profile();
        if (current == null || capture == null) {
            return;
        }

        // The period's fields are set first and the whole capture is saved afterwards, so the
        // previous values are kept for rollback.
        var changed = capture.Period(current.Month);
        // Refuses to take over another owner's period and unchecks the box under the setting
        // guard, which prevents Toggle from running again.
        if (on && changed.OwnerProfile.Length > 0 && changed.OwnerProfile != ownerKey) {
            status.Text = "La configuración de este RFC y periodo pertenece al perfil "
                + changed.OwnerProfile + ". Revisa allí para evitar duplicar la nómina.";
            statusPanel.Visibility = Visibility.Visible;
            setting = true;
            enabled.IsChecked = false;
            setting = false;
            return;
        }

        var previous = changed.Included;
        var previousOwner = changed.OwnerProfile;
        changed.Included = on;
        // Unchecking keeps the previous owner, so a period unchecked under key "A" still blocks
        // other keys.
        changed.OwnerProfile = on ? ownerKey : previousOwner;
        try {
            store.Save(current, capture);
            configure.IsEnabled = on;
            Refresh();
            if (on) {
                Configure(); // first capture is part of enabling it, not a second step
            }
        }
        catch (Exception x) when (x is IOException or ArgumentException
            or System.Security.Cryptography.CryptographicException) {
            // Restores both fields and the checkbox, so what is shown matches the state before the
            // failed save.
            changed.Included = previous;
            changed.OwnerProfile = previousOwner;
            setting = true;
            enabled.IsChecked = previous;
            setting = false;
            status.Text = x.Message;
            statusPanel.Visibility = Visibility.Visible;
        }
    }

    private void Configure() {
        var current = profile();
        // The editor needs a loaded dossier as well as a profile and a capture.
        if (current == null || capture == null || dossier() == null) {
            return;
        }

        try {
            var editor = new StateTaxEditorWindow(
                Window.GetWindow(host), capture, current, dossier()!, store);
            // ShowDialog blocks until the editor closes. The Sync after it reloads the capture
            // from the store, so changes saved by the editor appear here.
            editor.ShowDialog();
            Sync();
        }
        catch (Exception x) when (x is IOException or ArgumentException
            or System.Security.Cryptography.CryptographicException) {
            status.Text = x.Message;
            statusPanel.Visibility = Visibility.Visible;
        }
    }

    public void Refresh() {
        var current = profile();
        if (current == null || capture == null) {
            return;
        }

        var changed = capture.Period(current.Month);
        // The panel is shown only for an included month; otherwise it is hidden and no calculation
        // is done.
        statusPanel.Visibility = changed.Included ? Visibility.Visible : Visibility.Collapsed;
        if (!changed.Included) {
            return;
        }

        var calculated = StateTaxCalculator.Calculate(capture, current.Month,
            StateTaxSources.Read(dossier()!, current.Month));
        // Adds up the pending items across all result rows; rows with 1 and 2 pending give "3
        // pendiente(s)". With no rows, the summary asks the user to choose an establishment and a
        // tax.
        var pending = calculated.Sum(r => r.Pending.Count);
        status.Text = "Impuestos estatales · " + current.Period + " · " + (calculated.Count == 0
                ? "Selecciona establecimiento e impuesto."
                : string.Join(" · ", calculated.Select(r => r.Kind + " " + r.State + ": "
                    + StateTaxAmount.Display(r.Calculated))))
            + " · " + pending + " pendiente(s). Separados del total federal. Configurar para editar.";
    }

    /// <summary>
    /// Does the same as the Checked handler attached in the constructor.
    /// </summary>
    private void OnEnabledChecked(object sender, RoutedEventArgs e) {
        Toggle(true);
    }

    private void OnEnabledUnchecked(object sender, RoutedEventArgs e) {
        Toggle(false);
    }

    /// <summary>
    /// Does the same as the Click handler attached in the constructor.
    /// </summary>
    private void OnConfigureClick(object sender, RoutedEventArgs e) {
        Configure();
    }
}
