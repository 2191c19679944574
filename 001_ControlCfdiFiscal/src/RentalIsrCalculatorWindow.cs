/*
 * Hosts a WPF window where a person enters one month's rental income, deductions, withheld ISR, an
 * optional predial amount and a deduction method, then produces a read-only report and can save it
 * as plain text or as an encrypted .cfrenta capture that can be reopened. Any edit calls
 * Invalidate, which drops the computed result and disables both save buttons, so only a report
 * from a successful Calculate can be exported or saved. When a TaxpayerProfile is passed in, RFC
 * and month are locked to it, and opened captures must match it. Captures of format version 3 are
 * handed to RentalPredialMonthlyWindow instead of being loaded here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

public sealed class RentalIsrCalculatorWindow : Window {
    private readonly TaxpayerProfile profileContext;
    private readonly TextBox taxpayerRfc = new() { Padding = new Thickness(7), MaxLength = 13 };
    private readonly ComboBox month = new(), method = new();
    private readonly TextBox predial = new() { Padding = new Thickness(7), MaxLength = 32 };
    private readonly CheckBox exerciseChoice = new(), predialReviewed = new();
    private readonly TextBox[] amounts = new TextBox[3];
    private readonly CheckBox confirmed = new();
    private readonly TextBox report = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10) };
    private readonly Button export = new() { Content = "Guardar memoria SIN CIFRADO (.txt)", IsEnabled = false }, saveCapture = new() { Content = "Guardar captura cifrada (.cfrenta)", IsEnabled = false };
    private readonly TextBlock captureStatus = new() { Text = "Sin captura recuperable abierta o guardada.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,8) };
    private string? currentReport;
    private RentalIsrWorkingPaperInput? currentInput;
    private RentalTaxpayerIdentity? currentIdentity;
    private bool dirty;

    /// <summary>
    /// True only when edits happened since the last build, save or restore and something was
    /// actually entered. A dirty window with empty RFC, amounts and predial and no method (index
    /// -1) returns false, so closing a blank form asks nothing. The month is deliberately not part
    /// of the test.
    /// </summary>
    internal bool HasUnsavedCapture => dirty && (taxpayerRfc.Text.Length != 0 || amounts.Any(x => x.Text.Length != 0) || predial.Text.Length != 0 || method.SelectedIndex >= 0);

    public RentalIsrCalculatorWindow() : this(null) {
    }

    public RentalIsrCalculatorWindow(TaxpayerProfile? expectedProfile) {
        // The result is discarded; the call runs before any field or control is set, so anything
        // it throws stops construction with no half-built window.
        if (expectedProfile != null) { RentalTaxpayerIdentity.FromProfile(expectedProfile); }
        profileContext = expectedProfile;
        // A fresh name scope lets NameControl register each control by name on this window.
        NameScope.SetNameScope(this, new NameScope());
        Title = "Arrendamiento 2026 · ISR mensual asistido";
        Width = 860; Height = 780; MinWidth = 660; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(242, 246, 248));
        var root = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Background };
        root.Children.Add(Label("Arrendamiento · ISR mensual 2026", 24));
        root.Children.Add(Label("Prueba asistida para persona física: arrendamiento de inmuebles fuera de RESICO. Sólo ISR del mes; NO IVA, cálculo trimestral/anual ni acumulado de actividad empresarial."));
        root.Children.Add(Label("Captura ingresos cobrados y retenciones revisados, sin IVA, en MXN y con punto decimal. No se toman importes del expediente ni se requiere una declaración del mismo periodo. El papel determina la deducción según el método que elijas; no determina por ti su procedencia."));
        // The initial RFC is set before the TextChanged handler is attached below, so filling it
        // from the profile does not mark the window dirty. Read-only applies only to the user;
        // RestoreCapture can still set the text from code.
        root.Children.Add(Label("RFC propio de la persona física titular (no genérico)")); NameControl(taxpayerRfc, "RentalRfc", "RFC del titular del papel de arrendamiento"); taxpayerRfc.Text = profileContext?.Rfc ?? ""; taxpayerRfc.IsReadOnly = profileContext != null; root.Children.Add(taxpayerRfc);
        root.Children.Add(Label(profileContext == null ? "Captura independiente: escribe y revisa el RFC de estas cifras. La estructura válida NO confirma inscripción, titularidad ni régimen ante SAT. El RFC aparecerá en el TXT SIN CIFRADO." : "RFC y periodo fijados desde el perfil del expediente abierto. No acredita régimen, identidad del archivo ni vigencia de documentos; no importa cifras. Otra persona o periodo requiere captura independiente. El RFC aparecerá en el TXT SIN CIFRADO.", 14));
        // Changing the RFC also clears the exercise-method confirmation, beyond what DataChanged
        // clears, because that confirmation is tied to the taxpayer.
        taxpayerRfc.TextChanged += (_, _) => { exerciseChoice.IsChecked = false; DataChanged(); };
        // Profile month 3 gives index 2 ("Marzo"); with no profile the default is index 0. The
        // SelectionChanged handler is attached later, so this initial selection does not raise it.
        root.Children.Add(Label("Mes de 2026")); NameControl(month, "RentalMonth", "Mes del ISR de arrendamiento 2026"); month.ItemsSource = new[] { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" }; month.SelectedIndex = (profileContext?.Month ?? 1) - 1; month.IsEnabled = profileContext == null; month.Margin = new Thickness(0,0,0,12); root.Children.Add(month);
        var annual = new Button { Content = "Revisar método y predial entre capturas guardadas…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,8) };
        NameControl(annual, "RentalAnnualReview", "Comparar capturas del mismo RFC hasta el mes seleccionado");
        // GetReviewProfile throws ArgumentException for an RFC or month that does not match a
        // fixed profile; only that exception type is turned into the message box here.
        annual.Click += (_,_) => { try { new RentalAnnualReviewWindow(GetReviewProfile()) { Owner = this }.ShowDialog(); } catch (ArgumentException) { MessageBox.Show(this, "Revisa el RFC propio y el mes de corte. Deben coincidir con el perfil fijado si abriste desde un expediente.", "Contexto de revisión", MessageBoxButton.OK, MessageBoxImage.Information); } };
        root.Children.Add(annual);
        var predialBtn = new Button { Content = "Predial: recibos y asignaciones por mes…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,8) };
        NameControl(predialBtn, "RentalPredialPlan", "Registro local de recibos de predial y asignaciones planeadas");
        predialBtn.Click += (_,_) => { try { new RentalPredialWindow(GetReviewProfile()) { Owner = this }.ShowDialog(); } catch (ArgumentException) { MessageBox.Show(this, "Revisa RFC y periodo del contexto. El plan no cambia este cálculo.", "Contexto de predial", MessageBoxButton.OK, MessageBoxImage.Information); } };
        root.Children.Add(predialBtn);
        var linkedPaper = new Button { Content = "Papel 35% con predial vinculado (captura v3)…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,8) };
        NameControl(linkedPaper, "RentalLinkedPaper", "Papel mensual con vínculo revisado a plan de predial");
        linkedPaper.Click += (_,_) => { try { new RentalPredialMonthlyWindow(GetReviewProfile()) { Owner = this }.ShowDialog(); } catch (ArgumentException) { MessageBox.Show(this, "Revisa RFC y periodo del contexto antes de abrir el papel vinculado.", "Contexto del papel", MessageBoxButton.OK, MessageBoxImage.Information); } };
        root.Children.Add(linkedPaper);
        root.Children.Add(Label("Revisión opcional, sólo de archivos .cfrenta elegidos: señala diferencias de método y posibles repeticiones de predial, sin aprobarlas ni alterar este cálculo. No requiere declaración presentada ni sustituye el control anual."));

        // Index 0 is itemized deductions and index 1 is the 35% option; Calculate casts this index
        // directly to RentalDeductionMethod, so this order must stay in step with that enum. No
        // method is preselected, which forces an explicit choice.
        root.Children.Add(Label("Método de deducciones del ejercicio (elige expresamente)")); NameControl(method, "RentalMethod", "Método de deducciones de arrendamiento"); method.ItemsSource = new[] { "Deducciones procedentes revisadas (incluye predial)", "Opción del 35% más predial revisado" }; method.SelectedIndex = -1; root.Children.Add(method);
        root.Children.Add(Label("No se elige el menor impuesto automáticamente. RLISR 196: revisa la elección oportuna para todos los inmuebles y su continuidad en los provisionales del ejercicio. La captura conserva el método de este papel, pero no verifica elecciones de otros meses ni controla el predial aplicado entre periodos. Los importes requeridos vacíos no son cero."));
        var labels = new[] { "Ingresos efectivamente cobrados del mes, sin IVA", "Deducciones revisadas: total con predial; con opción 35%, dejar vacío o cero", "ISR retenido del mismo mes, revisado y acreditable" };
        var names = new[] { "RentalIncome", "RentalDeductions", "RentalWithheld" };
        // The three boxes are, in order, income, deductions and withheld ISR; Calculate and
        // RestoreCapture rely on this order, and index 1 (deductions) is the only one allowed to
        // stay blank.
        for (var i = 0; i < amounts.Length; i++) { root.Children.Add(Label(labels[i])); amounts[i] = new TextBox { Padding = new Thickness(7), Margin = new Thickness(0,0,0,10), MaxLength = 32 }; NameControl(amounts[i], names[i], labels[i]); root.Children.Add(amounts[i]); amounts[i].TextChanged += (_,_) => DataChanged(); }
        root.Children.Add(Label("Sólo opción 35%: predial pagado atribuible al periodo; captura 0 si no procede. En el otro método, dejar vacío."));
        NameControl(predial, "RentalPredial", "Predial adicional revisado sólo para opción 35%");
        root.Children.Add(predial); predial.TextChanged += (_,_) => DataChanged();
        predialReviewed.Content = Label("Sólo opción 35%: revisé pago, inmuebles, periodo y ausencia de duplicación del predial, incluido el cero. No repetiré el importe anual en cada mes ni aplicaré un reparto no revisado.");
        NameControl(predialReviewed, "RentalPredialReviewed", "Predial revisado para el periodo"); root.Children.Add(predialReviewed); predialReviewed.Checked += (_,_) => Invalidate(); predialReviewed.Unchecked += (_,_) => Invalidate();
        exerciseChoice.Content = Label("Revisé que este método corresponde al ejercicio y a todos los inmuebles aplicables, considerando la elección oportuna y los provisionales anteriores. No supone presentar ni cambiar una opción ante el SAT.");
        // A method change clears the exercise-method confirmation and then goes through
        // DataChanged like any other input change.
        NameControl(exerciseChoice, "RentalExerciseChoice", "Método del ejercicio revisado"); root.Children.Add(exerciseChoice); exerciseChoice.Checked += (_,_) => Invalidate(); exerciseChoice.Unchecked += (_,_) => Invalidate(); method.SelectionChanged += (_,_) => { exerciseChoice.IsChecked = false; DataChanged(); };
        confirmed.Content = Label("Revisé que el RFC corresponde al titular de estas cifras, su régimen, periodicidad mensual y cada importe. No aplican RESICO, subarrendamiento, copropiedad, fideicomisos, uso propio/gratuito ni ajustes o arrastres pendientes. No uso la opción especial del último provisional. No se infiere mi régimen del RFC; esta confirmación no sustituye la revisión fiscal independiente.");
        NameControl(confirmed, "RentalConfirmed", "Alcance mensual e importes revisados"); root.Children.Add(confirmed); confirmed.Checked += (_,_) => Invalidate(); confirmed.Unchecked += (_,_) => Invalidate(); month.SelectionChanged += (_,_) => DataChanged();
        var calculate = new Button { Content = "Calcular estimación mensual", Padding = new Thickness(12, 7, 12, 7), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,8,0,12) }; NameControl(calculate, "RentalCalculate", "Calcular ISR mensual de arrendamiento"); calculate.Click += (_, _) => Calculate(); root.Children.Add(calculate);
        NameControl(report, "RentalReport", "Memoria preliminar de ISR mensual"); root.Children.Add(report);
        NameControl(export, "RentalExport", "Guardar memoria de arrendamiento sin cifrado"); export.HorizontalAlignment = HorizontalAlignment.Left; export.Margin = new Thickness(0,12,0,8); export.Click += (_, _) => Export(); root.Children.Add(export);
        NameControl(saveCapture, "RentalSaveCapture", "Guardar captura cifrada de arrendamiento"); saveCapture.HorizontalAlignment = HorizontalAlignment.Left; saveCapture.Margin = new Thickness(0,8,0,8); saveCapture.Click += (_, _) => SaveCapture(); root.Children.Add(saveCapture);
        var open = new Button { Content = "Abrir captura cifrada (.cfrenta)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,8) }; NameControl(open, "RentalOpenCapture", "Abrir captura cifrada de arrendamiento"); open.Click += (_, _) => OpenCapture(); root.Children.Add(open);
        NameControl(captureStatus, "RentalCaptureStatus", "Ubicación de la última captura recuperable"); root.Children.Add(captureStatus);
        root.Children.Add(Label(".cfrenta v2 cifra RFC, tipo, alcance, importes, mes, método y referencias de reglas, NO resultados ni revisiones. No se integra a .cff/.cfb ni identifica una copia concreta del expediente. Archivos v1 no tienen RFC: ábrelos en captura independiente y asígnalo tras revisión, nunca automáticamente. Versiones antiguas de la aplicación rechazan v2. Requiere el mismo perfil Windows; no es portable y podría no recuperarse tras reinstalar o cambiar equipo/cuenta Windows."));
        root.Children.Add(Label("La memoria .txt contiene datos fiscales SIN CIFRAR y no se reimporta ni sustituye la captura .cfrenta. Elige una carpeta protegida. Si el nombre existe, la operación falla y debes elegir otro: nunca se sobrescribe ni se agrega sufijo silencioso. No hay envío al SAT."));
        root.Children.Add(Label("LISR 115-116, RLISR 196-197 y tarifa Anexo 8 RMF 2026, B.VI. Papel: PF-ARRENDAMIENTO-PAPEL-2026-v1", 12));
        // The prompt appears only while the window is visible and HasUnsavedCapture is true; its
        // default button is No, and anything other than Yes cancels the close.
        Closing += (_, e) => { if (IsVisible && HasUnsavedCapture && MessageBox.Show(this, "Hay datos o cambios no guardados como captura recuperable .cfrenta. Exportar el TXT no los guarda para reabrir. ¿Cerrar y descartarlos?", "Datos sin guardar", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) { e.Cancel = true; } };
        // Invalidate marks the window dirty, so the flag is reset to start clean after
        // construction.
        Invalidate(); dirty = false;
    }

    private static TextBlock Label(string text, double size = 14) { return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,8) }; }
    /// <summary>
    /// Each control gets the same name for lookup and for UI Automation, plus a readable automation
    /// name. Calculate reuses that automation name in its error messages.
    /// </summary>
    private void NameControl(FrameworkElement control, string name, string label) { control.Name = name; RegisterName(name, control); AutomationProperties.SetAutomationId(control, name); AutomationProperties.SetName(control, label); }
    /// <summary>
    /// Clears every cached result together, so currentReport, currentInput and currentIdentity are
    /// always either all set by a successful Calculate or all null.
    /// </summary>
    private void Invalidate() { dirty = true; currentReport = null; currentInput = null; currentIdentity = null; export.IsEnabled = false; saveCapture.IsEnabled = false; report.Text = "Sin resultado vigente. Revisa los datos y calcula de nuevo."; }
    /// <summary>
    /// Any data edit withdraws both review checkboxes. Unchecking them raises their Unchecked
    /// handlers, which call Invalidate again.
    /// </summary>
    private void DataChanged() { confirmed.IsChecked = false; predialReviewed.IsChecked = false; Invalidate(); }
    /// <summary>
    /// RFC is trimmed and upper-cased, so " abcd010101xx1" becomes "ABCD010101XX1", and the combo
    /// index is turned into a 1-based month. With a fixed profile, a mismatch throws
    /// ArgumentException before any profile is returned.
    /// </summary>
    internal TaxpayerProfile GetReviewProfile() { var identity = new RentalTaxpayerIdentity(taxpayerRfc.Text.Trim().ToUpperInvariant(), TaxpayerKind.PersonaFisica, "PF_RENTAL_MONTHLY_2026"); identity.Validate(2026, month.SelectedIndex + 1); if (profileContext != null && !identity.Matches(profileContext, 2026, month.SelectedIndex + 1)) { throw new ArgumentException("El contexto no coincide con el perfil fijado."); } return new TaxpayerProfile(identity.Rfc, identity.Kind, 2026, month.SelectedIndex + 1); }

    private void Calculate() {
        // Invalidating first means a failed calculation leaves no earlier result enabled for
        // export or save.
        Invalidate();
        try {
            var identity = new RentalTaxpayerIdentity(taxpayerRfc.Text.Trim().ToUpperInvariant(), TaxpayerKind.PersonaFisica, "PF_RENTAL_MONTHLY_2026");
            identity.Validate(2026, month.SelectedIndex + 1);
            if (profileContext != null && !identity.Matches(profileContext, 2026, month.SelectedIndex + 1)) { throw new ArgumentException("RFC o periodo distintos del perfil fijado. Abre una captura independiente para otro contribuyente o periodo."); }
            // Rejects the unselected state (-1) before any amount is read.
            if (method.SelectedIndex is < 0 or > 1) { throw new ArgumentException("Elige el método de deducciones del ejercicio."); }
            var values = new decimal[3];
            // Under the 35% option a blank deduction box is skipped and stays 0 from the array
            // default; every other blank box fails TryParse, so a required empty field is never
            // read as zero. The style allows only digits and a decimal point: "1200.50" parses,
            // but "1,200.50", "$1200" and "-5" are rejected.
            for (var i = 0; i < values.Length; i++) { if (i == 1 && method.SelectedIndex == 1 && string.IsNullOrWhiteSpace(amounts[i].Text)) { continue; } if (!decimal.TryParse(amounts[i].Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out values[i])) { throw new ArgumentException("Completa " + AutomationProperties.GetName(amounts[i]) + "; usa punto decimal sin comas ni símbolos."); } }
            decimal? predialValue = null;
            // Blank predial stays null, which is kept apart from an entered "0". Text that is
            // present must parse under the same strict style as the amounts.
            if (!string.IsNullOrWhiteSpace(predial.Text)) { if (!decimal.TryParse(predial.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) { throw new ArgumentException("Predial inválido: usa punto decimal sin comas ni símbolos."); } predialValue = value; }
            // The checkbox states are passed through as they are; whether they permit a result is
            // decided by RentalIsrWorkingPaper.Describe and the input types, not here.
            var paper = new RentalIsrWorkingPaperInput(new AssistedRentalIsrInput(2026, month.SelectedIndex + 1, "MXN", values[0], values[1], values[2], confirmed.IsChecked == true, false), (RentalDeductionMethod)method.SelectedIndex, predialValue, exerciseChoice.IsChecked == true, predialReviewed.IsChecked == true);
            // The identity header is placed ahead of the text from RentalIsrWorkingPaper.Describe,
            // so the report shows both the RFC and whether it came from a fixed profile.
            currentReport = "IDENTIDAD DECLARADA DEL PAPEL — requiere revisión, no validación SAT\n" + $"RFC: {identity.Rfc} · Persona física · Alcance: {identity.Regime}\n" + (profileContext == null ? "Captura independiente; no asociada al perfil de un expediente.\n" : "RFC y periodo coinciden con el perfil abierto; NO identifica copia/huella del expediente ni importa sus cifras.\n") + "El RFC y los importes quedarán SIN CIFRAR al exportar TXT.\n\n" + RentalIsrWorkingPaper.Describe(paper);
            // Reached only when nothing above threw; this is the one place that enables export and
            // capture saving.
            currentInput = paper; currentIdentity = identity; report.Text = currentReport; export.IsEnabled = true; saveCapture.IsEnabled = true;
        } catch (ArgumentException exception) { report.Text = "No se calculó: " + exception.Message; }
    }

    private void SaveCapture() {
        if (currentInput == null) { return; }
        // The suggested name holds the two-digit month and the local save time as yyyyMMdd_HHmmss,
        // so for March it begins "Arrendamiento_2026_03_". The overwrite prompt is turned off, so
        // choosing an existing name gives no warning here.
        var dialog = new SaveFileDialog { Title = "Captura cifrada: mismo perfil Windows, nombre nuevo", Filter = "Captura de arrendamiento|*.cfrenta", DefaultExt = ".cfrenta", FileName = "Arrendamiento_2026_" + (month.SelectedIndex + 1).ToString("00", CultureInfo.InvariantCulture) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".cfrenta", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OverwritePrompt = false }; if (dialog.ShowDialog(this) != true) { return; }
        // Only the listed exception types become the failure message; any other exception
        // propagates from the click handler.
        try { SaveCaptureNew(dialog.FileName); MessageBox.Show(this, "Captura v2 cifrada guardada como archivo nuevo, con RFC y alcance declarados. Requiere este perfil Windows y una versión compatible; no es portable. Al abrir revisa y recalcula: no conserva aprobaciones ni resultados.", "Captura guardada"); } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException) { MessageBox.Show(this, "No se guardó la captura. Elige un nombre nuevo y una carpeta local protegida; revisa permisos y espacio. No se sobrescriben archivos.", "Captura no guardada"); }
    }
    internal void SaveCaptureNew(string path) {
        // SaveCapture already checked currentInput, and currentIdentity is always set and cleared
        // together with it, so this throw only matters when the method is called directly.
        if (currentInput == null || currentIdentity == null) { throw new InvalidOperationException("Revisa y calcula antes de guardar la captura."); }
        new EncryptedRentalWorkingPaperStore().SaveNew(path, EncryptedRentalWorkingPaperStore.Capture(currentInput, currentIdentity));
        // The window is marked clean only after SaveNew returns; a failed save leaves it dirty.
        dirty = false;
        captureStatus.Text = "Última captura guardada: " + AccountingSourceInspector.LocalPath(path) + "\nCambios posteriores no se guardan automáticamente.";
    }

    private void OpenCapture() {
        var dialog = new OpenFileDialog { Title = "Abrir captura de arrendamiento: mismo perfil Windows", Filter = "Captura de arrendamiento|*.cfrenta", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        if (dialog.ShowDialog(this) != true) { return; }
        // Checks run in this order: load and decrypt, compare with the fixed profile, send version
        // 3 to the linked window, and only then ask before replacing unsaved data. A file from
        // another context, or of version 3, therefore leaves this window's inputs untouched. For
        // version 3 the profile is built from the saved identity, which this branch assumes is
        // present.
        try { var saved = new EncryptedRentalWorkingPaperStore().Load(dialog.FileName); var issue = CaptureContextIssue(saved); if (issue != null) { MessageBox.Show(this, issue + " Los datos actuales se conservan.", "Captura de otro alcance"); return; } if (saved.FormatVersion == 3) { var window = new RentalPredialMonthlyWindow(new TaxpayerProfile(saved.Identity!.Rfc, saved.Identity.Kind, saved.Year, saved.Month)) { Owner = this }; window.RestoreCapture(saved); window.ShowDialog(); return; } if (HasUnsavedCapture && MessageBox.Show(this, "Hay datos no guardados como captura recuperable. ¿Descartarlos y abrir el archivo elegido?", "Reemplazar captura", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) { return; } RestoreCapture(saved); captureStatus.Text = "Última captura abierta: " + dialog.FileName + "\nEl archivo original no se modifica; los cambios requieren un guardado nuevo."; }
        catch (CryptographicException) { MessageBox.Show(this, "No se pudo descifrar. Esta captura sólo se puede abrir con el mismo perfil de Windows donde se guardó. Cambiar cuenta Windows, equipo o reinstalar puede impedirlo; también puede estar dañada. Los datos actuales se conservan.", "Captura no abierta"); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { MessageBox.Show(this, "No se abrió la captura: formato, datos, ruta o permisos incompatibles. Los datos actuales se conservan.", "Captura no abierta"); }
    }

    /// <summary>
    /// Used by OpenCapture and callable on its own, so it repeats validation, the version-3
    /// rejection and the context check before changing any control.
    /// </summary>
    internal void RestoreCapture(SavedRentalWorkingPaper capture) {
        EncryptedRentalWorkingPaperStore.Validate(capture);
        if (capture.FormatVersion == 3) { throw new ArgumentException("Usa el papel vinculado v3; no convertirlo silenciosamente en una captura manual sin fuentes."); }
        var contextIssue = CaptureContextIssue(capture); if (contextIssue != null) { throw new ArgumentException(contextIssue); }
        // Setting each control raises its change handlers, which clear checks and invalidate; the
        // explicit resets that follow make sure no confirmation or result survives the restore.
        // Amounts are written as "0.00", for example 1234.5 as "1234.50", which Calculate can
        // parse again. A null predial restores as blank, keeping it apart from zero.
        taxpayerRfc.Text = capture.Identity?.Rfc ?? ""; month.SelectedIndex = capture.Month - 1; method.SelectedIndex = (int)capture.Method; var values = new[] { capture.Income, capture.ActualDeductions, capture.WithheldIsr }; for (var i = 0; i < values.Length; i++) { amounts[i].Text = values[i].ToString("0.00", CultureInfo.InvariantCulture); } predial.Text = capture.Predial?.ToString("0.00", CultureInfo.InvariantCulture) ?? ""; confirmed.IsChecked = false; exerciseChoice.IsChecked = false; predialReviewed.IsChecked = false; Invalidate(); dirty = false; captureStatus.Text = "Entradas recuperadas; no se restaura ninguna aprobación fiscal."; report.Text = $"Captura recuperada (guardada UTC {capture.SavedUtc:O}). Sin aprobación. Revisa RFC, importes, método del ejercicio, alcance y predial; confirma y calcula otra vez."; if (capture.Identity == null) { report.Text += " Archivo antiguo v1 SIN IDENTIDAD: no se asignó ningún RFC. Debes comprobar el titular y capturarlo antes de calcular o guardar una copia nueva v2."; } if (capture.WorkingPaperVersion != "PF-ARRENDAMIENTO-PAPEL-2026-v1" || capture.TaxRuleVersion != "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1" || !string.Equals(capture.TariffSourceSha256, "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4", StringComparison.OrdinalIgnoreCase)) { report.Text += " La referencia de reglas/tarifa guardada difiere de esta versión: requiere nueva revisión."; }
    }

    /// <summary>
    /// With no fixed profile any capture is accepted, including version 1 files without identity.
    /// With a profile, a capture without identity is refused, and the rest are checked against the
    /// profile using the capture's own year and month.
    /// </summary>
    private string? CaptureContextIssue(SavedRentalWorkingPaper capture) { if (profileContext == null) { return null; } if (capture.Identity == null) { return "El archivo antiguo no identifica contribuyente. Ábrelo en captura independiente; no se asociará automáticamente al expediente."; } return capture.Identity.Matches(profileContext, capture.Year, capture.Month) ? null : "El RFC, tipo o periodo guardados no coinciden con el perfil del expediente abierto. Usa captura independiente si deseas revisar ese otro contexto."; }

    private void Export() {
        // The export button is only enabled while currentReport is set; this guard covers any
        // other path.
        if (currentReport == null) { return; }
        var dialog = new SaveFileDialog { Title = "Memoria SIN CIFRADO: contiene RFC e importes fiscales; nombre nuevo", Filter = "Texto|*.txt", DefaultExt = ".txt", FileName = "ISR_arrendamiento_2026_" + (month.SelectedIndex + 1).ToString("00", CultureInfo.InvariantCulture) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt", OverwritePrompt = false };
        if (dialog.ShowDialog(this) != true) { return; }
        try { SaveReportNew(dialog.FileName, currentReport); MessageBox.Show(this, "Memoria guardada sin cifrado. No contiene aprobación fiscal ni una captura reimportable.", "Memoria guardada"); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { MessageBox.Show(this, "No se guardó la memoria. Elige una ruta local y un nombre nuevo; comprueba permisos y espacio. No se reemplazan archivos existentes.", "Memoria no guardada"); }
    }
    /// <summary>
    /// Writes the report as a new file only. It refuses a path not ending in .txt, blank text, or a
    /// path already used by a file or folder, throwing ArgumentException or IOException that Export
    /// turns into a message.
    /// </summary>
    internal static void SaveReportNew(string path, string text) {
        var local = AccountingSourceInspector.LocalPath(path); if (!local.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(text)) { throw new ArgumentException(); }
        // The existence check here gives an early error; the final guard against an existing file
        // is the non-overwriting move below.
        AccountingSourceInspector.RequirePlainAncestors(local, false); if (File.Exists(local) || Directory.Exists(local)) { throw new IOException(); }
        // The temporary name adds 32 hex digits from a new GUID beside the target, for example
        // "memoria.txt.<32 hex>.tmp", so parallel saves never share a temp file.
        var temp = local + "." + Guid.NewGuid().ToString("N") + ".tmp"; var created = false;
        try {
            // CreateNew fails if the temp name exists, and created is set only after the file is
            // opened, so the cleanup never deletes a file this call did not create. Text is
            // written as UTF-8 without a byte-order mark, and Flush(true) forces the bytes to disk
            // before the move.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; var data = new System.Text.UTF8Encoding(false).GetBytes(text); stream.Write(data); stream.Flush(true); }
            // The ancestor check runs again right before the move, so it holds at the moment the
            // file appears. A Move with overwrite false throws if the target was created in the
            // meantime.
            AccountingSourceInspector.RequirePlainAncestors(local, false); File.Move(temp, local, false);
        } finally { if (created && File.Exists(temp)) { File.Delete(temp); } }
    }
}
