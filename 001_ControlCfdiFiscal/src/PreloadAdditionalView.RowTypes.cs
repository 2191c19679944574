/*
 * Saves the rental answers from two checkboxes into the capture workflow under the taxpayer's
 * month, and defines the row holders, label converters and helpers that the rest of the view uses.
 * Each write runs inside Mutation and is skipped while guard flags are set or while the capture or
 * context is missing. The nested row classes build their WPF elements with fixed styling and keep
 * optional editor and source controls next to the ids they refer to.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using ListItem = System.Windows.Controls.ListViewItem;
namespace ControlCfdiFiscal;
public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// Maps the three-state checkbox to the stored text: checked gives "Sí", unchecked gives "No",
    /// and indeterminate (null) gives an empty string, which keeps "no answer" apart from a "No".
    /// The handler does nothing while setting or rentalSyncing is raised.
    /// </summary>
    void Tenant()
    {
        if (
            setting
            || rentalSyncing
            || capture == null
            || context == null
        )
            return;
        Mutation(() => PreloadCaptureWorkflow.Field(
            capture,
            context.Taxpayer.Month,
            "RentalTenantPm",
            rentalTenant.IsChecked == true
                ? "Sí"
                : rentalTenant.IsChecked == false
                    ? "No" : "",
            true));
    }
    /// <summary>
    /// Unlike Tenant, a null checkbox state is stored as "No". The guard checks rentalUiSetting
    /// rather than rentalSyncing.
    /// </summary>
    void Residence()
    {
        if (
            setting
            || rentalUiSetting
            || capture == null
            || context == null
        )
            return;
        Mutation(() =>
        {
            PreloadCaptureWorkflow.Field(
                capture,
                context.Taxpayer.Month,
                "RentalResidenceExempt",
                rentalResidence.IsChecked == true
                    ? "Sí"
                    : "No",
                true);
            // Runs in the same Mutation as the field write, so the property mapping sees the new
            // exemption value.
            MapRentalProperty();
        });
    }
    sealed class ProfileRow
    {
        public TextBlock Value = new()
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment =
                HorizontalAlignment.Right,
            VerticalAlignment =
                VerticalAlignment.Center,
            Margin = new Thickness(5, 4, 0, 4)
        };
        /// <summary>
        /// Null when the row has no inline editor. Source is likewise null when the row has no
        /// button.
        /// </summary>
        public TextBox? Editor;
        public Button? Source;
        /// <summary>
        /// Starts as an empty array, so code that loops over Ids never gets null.
        /// </summary>
        public string[] Ids = [];
        public string Field = "";
    }
    /// <summary>
    /// A payroll record with no date counts as in the month. Otherwise only its month number is
    /// compared, with no year, so a date in March of any year matches month 3. Context must be set
    /// before this is called.
    /// </summary>
    bool InMonth(PreloadPayroll r) =>
        r.Date is not { } v
        || v.Month == context!.Taxpayer.Month;
    // Convierte el código persistido en una etiqueta legible.
    sealed class ProfileActivityLabel :
        System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Anything other than the three known codes, null included, falls to the "Elegir
        /// actividad" prompt. For example, "02" shows the prompt.
        /// </summary>
        public object Convert(
            object? value,
            Type type,
            object? parameter,
            CultureInfo culture) => value?.ToString() switch
            {
                "01" => "Transporte / entregas",
                "04" => "Hospedaje",
                "05" => "Bienes / otros",
                _ => "Elegir actividad"
            };
        /// <summary>
        /// Returning Binding.DoNothing leaves the bound source unchanged, so the converter only
        /// works in one direction.
        /// </summary>
        public object ConvertBack(
            object? value,
            Type type,
            object? parameter,
            CultureInfo culture) =>
                System.Windows.Data.Binding.DoNothing;
    }
    sealed class RentalRow
    {
        public Grid Grid = new()
        {
            Margin = new Thickness(0, 1, 0, 0)
        };
        public TextBlock Label = new()
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment =
                VerticalAlignment.Center,
            Margin = new Thickness(0, 5, 8, 5)
        };
        public TextBlock Value = new()
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment =
                VerticalAlignment.Center,
            HorizontalAlignment =
                HorizontalAlignment.Right,
            Margin = new Thickness(5, 5, 0, 5)
        };
        public TextBlock Badge = new()
        {
            FontSize = 11,
            Foreground = Brushes.DimGray,
            VerticalAlignment =
                VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        public Button? Source;
        public TextBox? Editor;
        public string[] Ids = [];
    }
    sealed class RentalMethodLabel :
        System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Matching is exact, so "35" without the percent sign shows "Elegir deducción".
        /// </summary>
        public object Convert(
            object? value,
            Type type,
            object? parameter,
            CultureInfo culture) => value?.ToString() switch
            {
                "35%" =>
                    "Opcional del 35% + predial",
                "Reales" =>
                    "Gastos reales · total revisado",
                _ => "Elegir deducción"
            };
        public object ConvertBack(
            object? value,
            Type type,
            object? parameter,
            CultureInfo culture) =>
                System.Windows.Data.Binding.DoNothing;
    }
    private sealed record RentalSlot(
        FrameworkElement Item,
        DependencyObject Parent,
        int Index);
}
