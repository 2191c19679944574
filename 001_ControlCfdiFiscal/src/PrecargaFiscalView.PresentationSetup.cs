/*
 * Builds the 601 layout of the view once. It adds income quick-action buttons, puts the concept
 * host into the root panel and swaps the month text box for a combo box of Spanish month names,
 * keeping the two in sync. The presentationReady flag is set only at the end and gates later
 * refreshes. The Open/Close methods set openedConcept and then redraw through
 * Refresh601Presentation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView
{
    private void Initialize601Presentation(DockPanel root)
    {
        root.Background = Brushes.White;
        // Disabling XML mode makes gross income editable.
        Button(incomeQuickActions, "Aumentar ingresos",
            () => AdjustIncome(false));
        Button(incomeQuickActions, "Disminuir ingresos",
            () => AdjustIncome(true));
        Button(incomeQuickActions, "Ver ajustes", ShowAdjustments);
        incomeQuickActions.ToolTip = WrappedTip(
            "Desmarca Usar ingresos de los XML para editar. Aumentar/" +
            "Disminuir aplica una cantidad; notas opcionales. El total XML " +
            "original se conserva.");
        PrepareQuick601();
        HideLegacyRows601();

        Detach601(views);
        root.Children.Add(conceptHost);
        returnSummary.Click += (_, _) => Close601Details();

        coefficientGroup = (FrameworkElement)fields["Coef"].Parent;
        // Single throws unless the first child panel of context holds exactly one Button.
        coefficientOrigin = ((Panel)context.Children[0]).Children
            .OfType<Button>().Single();
        Panel periodParent = (Panel)month.Parent!;
        // The text box stays as the value holder while hidden, and the combo box is added to the
        // same parent panel.
        month.Visibility = Visibility.Collapsed;
        monthChoice = new ComboBox { Width = 104, FontSize = 13, MinHeight = 25 };
        PreloadViewport.Name(monthChoice, "Mes", "Month");
        periodParent.Children.Add(monthChoice);
        // MonthNames has thirteen entries, the last empty for twelve-month calendars, so Take(12)
        // drops it.
        foreach (string month in CultureInfo.GetCultureInfo("es-MX")
            .DateTimeFormat.MonthNames.Take(12))
        {
            monthChoice.Items.Add(CultureInfo.GetCultureInfo("es-MX")
                .TextInfo.ToTitleCase(month));
        }
        monthChoice.SelectionChanged += (_, _) =>
        {
            // monthSync stops the write-back to the month text while SyncMonthChoice is
            // updating the selection, so the two controls don't keep re-triggering each other.
            if (!monthSync && monthChoice.SelectedIndex >= 0)
            {
                // The index is zero-based, so picking the third entry, index 2, writes "3".
                this.month.Text = (monthChoice.SelectedIndex + 1).ToString();
            }
        };
        this.month.TextChanged += (_, _) => SyncMonthChoice();
        // Runs once so the combo box shows whatever month text already exists.
        SyncMonthChoice();
        presentationReady = true;
    }

    private void Begin601PresentationRefresh()
    {
        // Calls made before Initialize601Presentation finishes return without doing anything.
        if (!presentationReady)
        {
            return;
        }
        Detach601(vatXmlMode);
    }

    private void Open601Details(string code)
    {
        openedConcept = code;
        Refresh601Presentation();
    }

    private void Close601Details()
    {
        openedConcept = null;
        Refresh601Presentation();
    }

    private void Open601Origin()
    {
        // Source rows are inside ISR.
        expandedConcepts.Add("ISR");
        isrDetails.Visibility = Visibility.Visible;
        Open601Details("ISR");
        if (advancedConcept is not null)
        {
            advancedConcept.IsExpanded = true;
        }
    }
}
