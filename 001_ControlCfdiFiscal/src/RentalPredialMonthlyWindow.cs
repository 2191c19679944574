/*
 * Drives a monthly rental-income estimate that uses a linked property-tax (predial) amount, with
 * each file operation delegated to RentalPredialMonthlyBridge or EncryptedRentalWorkingPaperStore.
 * The user first reads a saved plan, or restores a v3 capture and revalidates its plan. The user
 * then types the amounts, ticks both review boxes and calculates. Only a calculated result can be
 * saved encrypted or exported as plain text. The fields snapshot, result, expectedLink, planPath
 * and dirty carry state between these steps. Every asynchronous step goes through Run, which
 * allows one operation at a time and makes it cancellable, and any edit discards the current
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed class RentalPredialMonthlyWindow : Window
{
    /// <summary>
    /// Supplies the RFC and period shown in the header and passed to every plan read, and is the
    /// identity a restored capture must match.
    /// </summary>
    private readonly TaxpayerProfile profile;
    private readonly TextBox income = Input(32), withheld = Input(32), actor = Input(128), reason = Input(500);
    private readonly CheckBox scope = new(), reviewed = new();
    private readonly TextBox sources = Output(220), report = Output(340);
    private readonly TextBlock status = Label("Selecciona un plan guardado o abre una captura vinculada v3.", 14);
    private readonly StackPanel fields = new();
    private readonly List<Button> actions = [];
    private readonly Button save, export, cancel;
    /// <summary>
    /// Set only by a successful plan read or revalidation and cleared when either starts or a
    /// capture is restored; CalculateAsync refuses to run while it is null.
    /// </summary>
    private RentalPredialMonthlySnapshot? snapshot;
    /// <summary>
    /// Non-null only after a successful calculation; Invalidate clears it, and save and export stay
    /// disabled while it is null.
    /// </summary>
    private RentalPredialMonthlyResult? result;
    /// <summary>
    /// Null after choosing a plan directly; a restored capture sets it so that RevalidateAsync
    /// passes the stored link to ReadAsync.
    /// </summary>
    private RentalPredialLink? expectedLink;
    private string planPath = "";
    /// <summary>
    /// Non-null only while Run is executing an action; IsBusy and the cancel button depend on it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// True once inputs or a result differ from what was last saved or restored; CanDiscard and
    /// window closing consult it.
    /// </summary>
    private bool dirty;
    internal bool IsBusy => operation is not null;
    internal bool HasUnsavedCapture => dirty;
    internal RentalPredialMonthlyResult? CurrentResult => result;

    public RentalPredialMonthlyWindow(TaxpayerProfile context)
    {
        // The return value is not kept, so only an exception from this call can stop construction.
        RentalTaxpayerIdentity.FromProfile(context);
        profile = context;
        // RegisterName in NameControl needs a name scope on this window because it is built in
        // code rather than markup.
        NameScope.SetNameScope(this, new NameScope());
        Title = "Arrendamiento · papel mensual con predial vinculado";
        Width = 900; Height = 780; MinWidth = 660; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 246, 248));
        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = panel, Background = Background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(Label("Papel mensual · 35% + predial vinculado", 23));
        panel.Children.Add(Label($"RFC {profile.Rfc} · {profile.Period} · PF arrendamiento fuera de RESICO · MXN. Método fijo 35% más predial; NO deducciones comprobadas, IVA, anual ni casos especiales. No cambia el formulario manual abierto detrás."));
        panel.Children.Add(Label("Usa todas las asignaciones activas del mes de UN plan guardado elegido expresamente. Revisa pago, procedencia, ejercicio/periodo, inmuebles y ausencia de aplicación en otras copias. El plan y sus huellas NO aprueban la deducción. No se reparte predial, no se asume cero si faltan asignaciones ni se exige una declaración presentada."));
        var source = new WrapPanel(); panel.Children.Add(source);
        // Unlike opening a capture, choosing a plan does not ask before discarding, because
        // SelectPlanAsync invalidates and clears the actor and reason fields itself.
        source.Children.Add(Action("Seleccionar plan .cfpredial…", "LinkedSelectPlan", async (_,_) => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Plan local de predial|*.cfpredial" };
            if (dialog.ShowDialog(this) == true) await SelectPlanAsync(dialog.FileName);
        }));
        source.Children.Add(Action("Abrir captura vinculada v3…", "LinkedOpen", async (_,_) => {
            if (!CanDiscard()) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Papel vinculado de arrendamiento|*.cfrenta" };
            if (dialog.ShowDialog(this) == true) await LoadAsync(dialog.FileName);
        }));
        source.Children.Add(Action("Revalidar plan y PDF del mes", "LinkedRevalidate", async (_,_) => await RevalidateAsync()));
        // Built without Action, so it is not in the actions list; Run enables it only while an
        // operation is pending.
        cancel = new() { Content = "Cancelar operación", IsEnabled = false, Padding = new Thickness(8,6,8,6) };
        NameControl(cancel, "LinkedCancel"); cancel.Click += (_,_) => operation?.Cancel();
        panel.Children.Add(cancel);
        NameControl(status, "LinkedStatus"); panel.Children.Add(status);
        NameControl(sources, "LinkedSources"); panel.Children.Add(sources);
        panel.Children.Add(fields);
        Field("Ingresos cobrados del mes, SIN IVA (MXN; punto decimal)", income, "LinkedIncome");
        Field("ISR retenido del mes, revisado y acreditable (MXN)", withheld, "LinkedWithheld");
        Field("Responsable de la revisión declarada", actor, "LinkedActor");
        Field("Motivo y fundamento del predial atribuido a este mes", reason, "LinkedReason");
        scope.Content = Label("Revisé RFC, régimen y cifras, periodicidad mensual, elección oportuna del 35% para todos los inmuebles y continuidad del método. No aplican RESICO, subarrendamiento, copropiedad, fideicomisos, uso propio/gratuito, opción especial del último provisional, ajustes ni arrastres pendientes.");
        reviewed.Content = Label("Revisé cada recibo y asignación de este mes: pago, ejercicio, inmuebles, procedencia, periodo y ausencia de duplicación en otras copias/papeles. Consiento usar el total vinculado en esta estimación; no constituye aprobación fiscal independiente.");
        NameControl(scope, "LinkedScope"); NameControl(reviewed, "LinkedReviewed");
        fields.Children.Add(scope); fields.Children.Add(reviewed);
        fields.Children.Add(Action("Revalidar y calcular estimación mensual", "LinkedCalculate", async (_,_) => await CalculateAsync()));
        NameControl(report, "LinkedReport"); panel.Children.Add(report);
        save = Action("Revalidar y guardar captura vinculada v3…", "LinkedSave", async (_,_) => {
            // The default name combines the period and a local timestamp (yyyyMMdd_HHmmss), so
            // each suggestion is a fresh file name.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Papel vinculado cifrado|*.cfrenta", DefaultExt = ".cfrenta", OverwritePrompt=false, InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FileName = $"Renta_vinculada_{profile.Period}_{DateTime.Now:yyyyMMdd_HHmmss}.cfrenta" };
            if (dialog.ShowDialog(this) == true) await SaveAsync(dialog.FileName);
        });
        panel.Children.Add(save);
        export = Action("Revalidar y exportar memoria TXT SIN CIFRAR…", "LinkedExport", async (_,_) => {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Texto|*.txt", DefaultExt = ".txt", OverwritePrompt = false, Title = "Datos fiscales y rutas SIN CIFRAR; nombre nuevo", FileName = $"Renta_vinculada_{profile.Period}_{DateTime.Now:yyyyMMdd_HHmmss}.txt" };
            if (dialog.ShowDialog(this) == true) await ExportAsync(dialog.FileName);
        });
        panel.Children.Add(export);
        panel.Children.Add(Label(".cfrenta v3 guarda entradas, vínculo exacto y referencia histórica de revisión, NO aprobación restaurable ni archivos fuente. Conservar .cfpredial y PDF originales. Mismo perfil Windows, no portable; versiones antiguas rechazan v3. CFF/CFB no incluyen este papel. TXT contiene RFC, importes, responsables, motivos y rutas SIN CIFRAR y no se reimporta."));
        // Editing any input discards the result and both confirmations, so a review always refers
        // to the current figures.
        foreach (var editable in new[] { income, withheld, actor, reason })
            editable.TextChanged += (_,_) => Invalidate(clearReview:true);
        // Toggling a box discards the result but leaves the boxes as set; when Invalidate unchecks
        // them, these handlers run Invalidate(false), which does not recurse further.
        scope.Checked += (_,_) => Invalidate(false); scope.Unchecked += (_,_) => Invalidate(false);
        reviewed.Checked += (_,_) => Invalidate(false); reviewed.Unchecked += (_,_) => Invalidate(false);
        // Runs once save and export exist, so their enabled state is correct from the start.
        RefreshActions(); dirty = false;
        // While an operation runs, closing cancels it and is refused, so the user closes again
        // after Run finishes; a hidden window closes without asking about unsaved data.
        Closing += (_, e) => { if (IsBusy) { operation!.Cancel(); e.Cancel = true; status.Text = "Cancelando; espera y cierra nuevamente."; } else if (IsVisible && !CanDiscard()) e.Cancel = true; };
    }
    private static TextBox Input(int max) => new() { MaxLength=max, Padding=new Thickness(6) };
    private static TextBox Output(int height) => new() { IsReadOnly=true, Height=height, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Padding=new Thickness(10) };
    private static TextBlock Label(string text, double size = 14) => new() { Text = text, FontSize=size, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,5,0,10) };
    private void NameControl(FrameworkElement field, string name) { field.Name = name; RegisterName(name, field); AutomationProperties.SetAutomationId(field, name); }
    private void Field(string label, TextBox field, string name) { fields.Children.Add(Label(label)); NameControl(field,name); fields.Children.Add(field); }
    private Button Action(string text, string name, RoutedEventHandler handler) { var button = new Button { Content=text, Margin=new Thickness(0,6,8,6), Padding=new Thickness(8,6,8,6) }; NameControl(button,name); button.Click += handler; actions.Add(button); return button; }
    /// <summary>
    /// The dialog defaults to No, so unsaved work is discarded only when Yes is chosen explicitly.
    /// </summary>
    private bool CanDiscard() => !dirty || MessageBox.Show(this, "Hay entradas o cambios no guardados como captura vinculada. TXT no los guarda para recuperar. ¿Descartarlos?", "Datos sin guardar", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    private void Invalidate(bool clearReview) { result=null; dirty=true; report.Text="Sin resultado vigente. Revalida, revisa y calcula nuevamente."; if(clearReview) {scope.IsChecked=reviewed.IsChecked=false;} RefreshActions(); }
    /// <summary>
    /// The null checks cover calls made before save and export are assigned; both need a current
    /// result as well as an idle window.
    /// </summary>
    private void RefreshActions() { foreach(var button in actions) button.IsEnabled=!IsBusy; if(save is not null) save.IsEnabled=!IsBusy&&result is not null; if(export is not null) export.IsEnabled=!IsBusy&&result is not null; }
    /// <summary>
    /// Clears the previous snapshot and review first, so a failed read leaves nothing to calculate
    /// from. planPath comes from the returned plan rather than the dialog path, and no expected
    /// link is passed for a fresh choice.
    /// </summary>
    internal Task SelectPlanAsync(string path) => Run(async token => { Invalidate(true); snapshot=null; var read=await RentalPredialMonthlyBridge.ReadAsync(path,profile,null,token); token.ThrowIfCancellationRequested(); snapshot=read; planPath=read.Plan.Path; expectedLink=null; actor.Clear(); reason.Clear(); sources.Text=RentalPredialMonthlyBridge.Describe(read); status.Text="Plan y PDF del mes observados. Revisa las asignaciones y confirma antes de calcular."; });
    /// <summary>
    /// Rereads the remembered plan against the link from a restored capture, if any. A missing plan
    /// throws ArgumentException, which Run turns into a status message.
    /// </summary>
    internal Task RevalidateAsync() => Run(async token => { Invalidate(true); snapshot=null; if(string.IsNullOrEmpty(planPath)) throw new ArgumentException("Selecciona un plan guardado."); var read=await RentalPredialMonthlyBridge.ReadAsync(planPath,profile,expectedLink,token); token.ThrowIfCancellationRequested(); snapshot=read; sources.Text=RentalPredialMonthlyBridge.Describe(read); status.Text="Fuentes revalidadas. La revisión histórica no se reactiva: confirma de nuevo."; });
    /// <summary>
    /// Allows digits and one decimal point only, after trimming the ends. For example, "1234.50"
    /// gives 1234.50, while "1,234.50", "-5", "$10" and an empty box all throw, so blank never
    /// counts as zero.
    /// </summary>
    private static decimal Money(string text) => decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw new ArgumentException("Completa importes con punto decimal, sin símbolos ni comas; vacío no es cero.");
    /// <summary>
    /// The result is cleared first and parsing happens before the bridge call, so a bad amount
    /// leaves no result. A fresh result marks the window dirty because it is not yet saved.
    /// </summary>
    internal Task CalculateAsync() => Run(async token => { result=null; if(snapshot is null) throw new ArgumentException("Selecciona/revalida el plan y PDF antes de calcular."); var calculated=await RentalPredialMonthlyBridge.CalculateAsync(snapshot,Money(income.Text),Money(withheld.Text),scope.IsChecked==true,reviewed.IsChecked==true,actor.Text.Trim(),reason.Text.Trim(),token); token.ThrowIfCancellationRequested(); result=calculated; report.Text=calculated.Report; dirty=true; status.Text="Estimación con predial vinculado y revisión declarada. No aprobación fiscal/SAT ni garantía de cobertura."; });
    /// <summary>
    /// dirty is cleared only after SaveNewAsync completes, so a failed or cancelled save still
    /// prompts before discarding.
    /// </summary>
    internal Task SaveAsync(string path) => Run(async token => { if(result is null) throw new ArgumentException("Calcula nuevamente antes de guardar."); await RentalPredialMonthlyBridge.SaveNewAsync(result,path,token); dirty=false; status.Text="Captura v3 cifrada guardada: "+path+". Conserva plan/PDF; al abrir se exige nueva revisión."; });
    /// <summary>
    /// Exporting leaves dirty unchanged because the text file cannot be reopened as a capture.
    /// </summary>
    internal Task ExportAsync(string path) => Run(async token => { if(result is null) throw new ArgumentException("Calcula nuevamente antes de exportar."); await RentalPredialMonthlyBridge.ExportNewAsync(result,path,token); status.Text="Memoria SIN CIFRAR guardada: "+path+". TXT no sustituye guardar captura v3."; });
    /// <summary>
    /// The decrypting load runs on a worker thread. The token can stop it only before it starts, so
    /// cancellation is checked again before the controls are touched.
    /// </summary>
    internal Task LoadAsync(string path) => Run(async token => { SavedRentalWorkingPaper capture=await Task.Run(()=>new EncryptedRentalWorkingPaperStore().Load(path),token); token.ThrowIfCancellationRequested(); RestoreCapture(capture); status.Text="Abierta: "+path+". Sin aprobación ni fuentes revalidadas."; });
    internal void RestoreCapture(SavedRentalWorkingPaper capture) {
        EncryptedRentalWorkingPaperStore.Validate(capture);
        // Only a v3 capture with a link and an identity matching this profile's RFC, year and
        // month is accepted; older versions are refused.
        if (capture.FormatVersion != 3 || capture.PredialLink is null || capture.Identity is null || !capture.Identity.Matches(profile,capture.Year,capture.Month))
        { throw new ArgumentException("Selecciona captura vinculada v3 del mismo RFC/mes. No se reinterpretan archivos manuales v1/v2."); }
        // Copies the allocation IDs into a new read-only array, so the window's link does not
        // share the capture's collection.
        var link = capture.PredialLink with { AllocationIds = Array.AsReadOnly(capture.PredialLink.AllocationIds.ToArray()) };
        planPath=link.PlanPath; expectedLink=link; snapshot=null;
        // Setting the text fires TextChanged, which marks the window dirty, and the explicit
        // Invalidate covers values that did not change. The historical review is not restored, and
        // dirty is reset because nothing differs from the file.
        income.Text=capture.Income.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture); withheld.Text=capture.WithheldIsr.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture); actor.Clear(); reason.Clear(); Invalidate(clearReview:true); dirty=false;
        sources.Text=$"Vínculo histórico, NO REVALIDADO: {link.PlanPath}\nSHA-256: {link.PlanSha256}\nPredial capturado: {link.AssignedAmount:0.00} MXN\nRevisión histórica declarada: {link.Actor} · {link.Reason} · UTC {link.ReviewedUtc:O}\nRevalidar plan y PDF antes de calcular. No se sustituyen archivos cambiados por una copia más reciente.";
        // A stored version or tariff hash that differs from the current fixed values only adds a
        // warning; the capture is still loaded.
        if(capture.WorkingPaperVersion!="PF-ARRENDAMIENTO-PAPEL-2026-v1" || capture.TaxRuleVersion!="PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1" || !string.Equals(capture.TariffSourceSha256,"69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4",StringComparison.OrdinalIgnoreCase)) sources.Text+="\nReglas/tarifa históricas distintas: revisa antes de recalcular con las reglas actuales.";
    }
    private async Task Run(Func<CancellationToken,Task> action) {
        // A second call while busy returns at once without running its action. The input fields
        // are locked for the duration.
        if(IsBusy) return; using var pending=new CancellationTokenSource(); operation=pending; fields.IsEnabled=false; cancel.IsEnabled=true; RefreshActions();
        // Cancellation and the listed failure types discard the result but keep the inputs; any
        // other exception type is not caught here and reaches the caller.
        try { await action(pending.Token); } catch(OperationCanceledException) { Invalidate(true); status.Text="Cancelado; entradas conservadas, sin resultado utilizable."; }
        catch(Exception error) when(error is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException) { Invalidate(true); status.Text=error is CryptographicException ? "No se pudo descifrar: mismo perfil Windows y archivo íntegro requeridos. Sin resultado vigente." : "No se completó; se retiró el resultado. Revisa fuentes, RFC/mes, datos y nombre nuevo. "+(error is ArgumentException ? error.Message : "Los originales no se sobrescribieron."); }
        finally { operation=null; fields.IsEnabled=true; cancel.IsEnabled=false; RefreshActions(); }
    }
}
