/*
 * Fills one rental summary row from an amount. It decides whether the value comes from loaded XML
 * or from a manual capture, tags assumed or estimated values, and summarizes the cited CFDI rows
 * on the source button. It then syncs the row's editor, sibling buttons, badge and tooltip with
 * that decision, reading the shared rentalRows, context, capture, data and result state.
 */
using System.Windows.Controls;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView
{
    private void RentalValue(string key, decimal? amount, string[] ids = null, string sourceField = null)
    {
        var row = rentalRows[key];
        row.Value.Text = Money(amount);
        row.Ids = ids ?? [];
        // With no sourceField, the value counts as derived if context or capture is missing, or if
        // the month's period is XML for the tax group picked by key prefix ("Vat" gives IVA,
        // "Payroll" gives NOMINA, anything else ISR).
        var derives = sourceField is null ? context is null || capture is null || capture.Period(context.Taxpayer.Month).IsXml(key.StartsWith("Vat", StringComparison.Ordinal) ? "IVA" : key.StartsWith("Payroll", StringComparison.Ordinal) ? "NOMINA" : "ISR") : FieldIsXml(sourceField);
        var xmlKnownMetric = key switch { "IsrIncome" => "IsrIncomeXmlKnown", "IsrHeld" => "IsrHeldXmlKnown", "VatOutput" => "VatOutputXmlKnown", "VatInput" => "VatInputXmlKnown", "VatClientRetention" => "VatHeldXmlKnown", _ => "" };
        // A derived zero is "supuesto" when its XML-known metric has no result, or when the last
        // result metric with this code has an origin containing "SUPUESTO"; for example, IsrIncome
        // at 0 with no IsrIncomeXmlKnown gets the tag.
        var supuesto = derives && data is not null && amount == 0 && ((xmlKnownMetric.Length > 0 && ResultMetric(xmlKnownMetric) is null) || result?.Metrics.LastOrDefault(m => m.Code == key)?.Origin.Contains("SUPUESTO") == true);
        if (supuesto)
            row.Value.Text += " · supuesto";
        else if (derives && amount is not null && key is "IsrPay" or "VatPay" or "PayrollPay")
            row.Value.Text += " · estimado";
        if (row.Source is not null)
        {
            var citations = ProfileSourceRows(row.Ids, key, sourceField);
            // Blank UUIDs are dropped and case is ignored, so the UUID count can be lower than the
            // row count.
            var uuidCount = citations.Select(x => x.UUID).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            row.Source.Content = $"Ver CFDI ({uuidCount} UUID, {citations.Length} filas)";
            row.Source.ToolTip = $"{uuidCount} CFDI cargados, {citations.Length} filas; {citations.Count(x => x.Sentido == "Manual")} capturas manuales";
            row.Source.IsEnabled = citations.Length > 0;
        }
        if (row.Editor is not null)
        {
            var period = capture?.Period(context.Taxpayer.Month);
            var manual = sourceField is null ? "" : period?.Fields.GetValueOrDefault(sourceField, "") ?? "";
            var persistent = period is not null && !derives && manual.Length > 0;
            row.Editor.IsReadOnly = derives;
            if (row.Editor.Parent is Panel p)
                foreach (var b in p.Children.OfType<Button>())
                    b.IsEnabled = !derives && Matches() && !IsBusy;
            // Text the user is typing is kept, except that derived values always overwrite it.
            if (!row.Editor.IsKeyboardFocusWithin || derives)
                row.Editor.Text = derives ? amount?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "" : manual.Length > 0 ? manual : amount?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // Persisted captures win, then RentalPredial or supuesto, then an exempt VatInput room
            // type; otherwise the badge is XML.
            row.Badge.Text = persistent ? period!.DefaultFields.Contains(sourceField!) ? "Supuesto" : "Captura" : key == "RentalPredial" || supuesto ? "Supuesto" : key == "VatInput" && period?.Choices.GetValueOrDefault("RentalVatType") == "Habitación exenta" ? "Exento" : "XML";
            row.Editor.ToolTip = Tip(key is "PayrollSalaryIsr" or "PayrollAssimilatedIsr" ? PayrollComparison(key) : $"{row.Badge.Text}. {(derives && manual.Length > 0 ? $"Captura conservada sin aplicar: {manual}. " : "")}Al editar se guarda una captura manual con referencia opcional; los XML permanecen intactos.");
        }
    }
}
