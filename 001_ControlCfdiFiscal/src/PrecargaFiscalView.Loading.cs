/*
 * Loads, saves, recovers and exports the precarga state for one persona moral RFC, year and month
 * in this view. LoadFolder reads the XML folder off the UI thread and hands the built data to
 * ApplyData. ApplyData picks a year capture, works on a JSON copy of it, fills the field boxes and
 * recalculates. The fields data, yearCapture, inputs, result and manualChanged are shared by these
 * methods, and manualChanged decides whether recovering, changing context or closing asks for
 * confirmation. Saving and exporting first reserve history space and then log each field. The
 * closing helpers read names and payment forms from the stored documents and their original XML.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView
{
    /// <summary>
    /// Picks the capture in this order: an explicitly recovered one, then the in-memory capture
    /// when RFC and year both match (so a month change keeps it), then a store load when recover is
    /// true, else a new empty capture.
    /// </summary>
    private void ApplyData(Precarga601Data value, bool recover, Pre601YearCapture? recovered = null, bool markChanged = true, string? xmlLoadMode = null)
    {
        var profile = value.Dossier.Profile;
        var notice = "";
        Pre601YearCapture loaded;
        if (recovered != null) loaded = recovered;
        else if (yearCapture != null && yearCapture.Rfc == profile.Rfc && yearCapture.Year == profile.Year) loaded = yearCapture;
        else try { loaded = recover ? store.Load(profile) : new() { Rfc = profile.Rfc, Year = profile.Year }; }
        catch (Exception ex) when (ex is IOException or ArgumentException or JsonException or System.Security.Cryptography.CryptographicException)
        { loaded = new() { Rfc = profile.Rfc, Year = profile.Year }; notice = "No se recuperó el expediente: " + ex.Message + ". No se sobrescribe el archivo existente."; }
        // The serialized text serves two purposes: it is deserialized into a separate copy, so
        // initialization and reconciliation never touch the instance passed in, and it is compared
        // again at the end to detect changes.
        var before = JsonSerializer.Serialize(loaded);
        var original = loaded;
        loaded = JsonSerializer.Deserialize<Pre601YearCapture>(before)!;
        // LoadedFileSha256 is set again from the original instance after the JSON round trip.
        loaded.LoadedFileSha256 = original.LoadedFileSha256;
        Precarga601IsrMode.Initialize(loaded, profile.Month);
        Precarga601VatMode.Initialize(loaded, profile.Month);
        var sourceNotice = Precarga601Workflow.ReconcileSources(value, loaded);
        // Only a supplied mode that differs from the period's current mode is written, after
        // reserving room for exactly one history entry.
        if (xmlLoadMode != null && loaded.Period(profile.Month).XmlLoadMode != xmlLoadMode)
        {
            Precarga601Workflow.EnsureHistorySpace(loaded, 1);
            loaded.Period(profile.Month).XmlLoadMode = xmlLoadMode;
            Precarga601Workflow.Log(loaded, profile.Month, "Alcance XML", xmlLoadMode, "Selección de carga", "La fuente anterior se confirma por separado.");
        }
        // Sources are observed again only when the data object itself changes or nothing has been
        // observed yet.
        if (!ReferenceEquals(data, value) || observedSources601 is null) ObserveSources601(value);
        data = value; yearCapture = loaded; sourceReviewNotice601 = sourceNotice; setting = true;
        // The setting flag stays raised while the boxes are filled, and the finally block resets
        // it even if filling throws.
        try
        {
            rfc.Text = profile.Rfc; year.Text = profile.Year.ToString(); month.Text = profile.Month.ToString();
            // Annual keys read from the year's AnnualFields and other keys from the current
            // period; a key with no value shows an empty box.
            foreach (var (key, box) in fields) box.Text = (Precarga601Workflow.AnnualKeys.Contains(key) ? yearCapture.AnnualFields : PeriodCapture.Fields).GetValueOrDefault(key, "");
            SyncReviews();
        }
        finally { setting = false; }
        stateTaxes.Sync();
        SyncPayrollPresence601();
        ContextChanged();
        RecordGuidedIncome601();
        inputs = Capture(); result = Precarga601Rules.Calculate(data, inputs); Refresh();
        // The view is marked changed when the caller asks for it, or when initialization or
        // reconciliation altered the capture. For example, a recovery passes false and stays
        // unchanged unless the JSON differs from the snapshot taken before.
        manualChanged = markChanged || before != JsonSerializer.Serialize(yearCapture);
        status.Text = CompactStatus() + (notice.Length > 0 ? " " + notice : "");
    }
    /// <summary>
    /// Uses no store recovery and marks the view changed.
    /// </summary>
    internal void SetDataForVerification(Precarga601Data value) => ApplyData(value, false);

    private void SaveCaptures()
    {
        // Saving needs loaded data, a capture and boxes that still match the loaded context.
        if (data == null || yearCapture == null || !ContextMatches()) { status.Text = "Carga XML del RFC/periodo antes de guardar."; return; }
        var p = data.Dossier.Profile;
        if (!LicensingAccess.EnsureWork(Owner, p.Rfc)) return;
        var path = PreloadCaptureDialog.ChooseSave(Owner!, $"Precarga-601-{p.Rfc}-{p.Year}.cfprecarga601", ".cfprecarga601");
        if (path == null) return;
        try
        {
            // Room for all pending field logs is reserved before logging, and manualChanged is
            // cleared only after SaveTo returns without throwing.
            Precarga601Workflow.EnsureHistorySpace(yearCapture, PendingFieldLogs601());
            foreach (var key in fields.Keys) LogField(key);
            store.SaveTo(p, yearCapture, path); manualChanged = false;
            status.Text = "Expediente cifrado guardado en " + Path.GetFullPath(path) + ". Conserva los XML aparte.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException) { status.Text = ex.Message; }
    }

    private void RecoverCaptures()
    {
        if (data == null) return;
        var p = data.Dossier.Profile;
        var path = PreloadCaptureDialog.ChooseOpen(Owner!, $"Precarga-601-{p.Rfc}-{p.Year}.cfprecarga601", ".cfprecarga601");
        if (path == null) return;
        // Asks for confirmation only when unsaved captures would be replaced.
        if (manualChanged && MessageBox.Show(Owner, "Recuperar reemplaza las capturas no guardadas de esta vista. ¿Continuar?", "Recuperar expediente", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The file's capture is passed as recovered with markChanged false, so the view counts as
        // saved unless initializing it changes it.
        try { ApplyData(data, false, store.LoadFrom(p, path), false); }
        catch (Exception ex) when (ex is IOException or ArgumentException or JsonException or System.Security.Cryptography.CryptographicException) { status.Text = ex.Message; }
    }

    private async Task LoadFolder()
    {
        if (IsBusy) return;
        try
        {
            // Parse and validation failures are thrown as ArgumentException and caught below into
            // the status text.
            if (!int.TryParse(year.Text, out var y) || !int.TryParse(month.Text, out var m))
                throw new ArgumentException("Ejercicio y mes deben ser números enteros.");
            var next = new TaxpayerProfile(rfc.Text.Trim(), TaxpayerKind.PersonaMoral, y, m);
            var bad = next.Validate(); if (bad != null) throw new ArgumentException(bad);
            string folder;
            // An active QA session supplies the folder and skips the dialog.
            if (LocalQaSession.Current is { } qa)
                folder = qa.Folder();
            else
            {
                var picker = new OpenFolderDialog { Title = "XML de RFC y ejercicio: incluye documentos anteriores y subcarpetas" };
                if (picker.ShowDialog(Owner) != true) return;
                folder = picker.FolderName;
            }
            // Warns only when RFC or year changes, because ApplyData reuses the in-memory capture
            // for another month of the same RFC and year.
            if (data != null && manualChanged && (next.Rfc != data.Dossier.Profile.Rfc || next.Year != data.Dossier.Profile.Year) &&
                MessageBox.Show(Owner, "Cambiar RFC/ejercicio deja las capturas actuales. Guarda el expediente para recuperarlas. ¿Continuar?", "Cambiar contexto", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            if (!LicensingAccess.EnsureWork(Owner, next.Rfc)) return;
            // The cancel source and the disabled panels are restored in the finally block whatever
            // the outcome.
            cancel = new(); cancelPanel!.Visibility = Visibility.Visible;
            context.IsEnabled = actions.IsEnabled = views.IsEnabled = conceptHost.IsEnabled = false;
            status.Text = "Leyendo y deduplicando XML de la carpeta…";
            var token = cancel.Token;
            var selectedMode = SelectedLoadMode601();
            // A cancelled read throws before ApplyData runs, so the previous data and capture stay
            // in place.
            var value = await Task.Run(() => Precarga601Folder.Read(folder, next, token), token);
            // recover is true, so a stored capture for this RFC and year is loaded when none is in
            // memory.
            ApplyData(Precarga601Extraction.Build(value), true, null, true, selectedMode);
            SyncGuided601();
            Recalculate();
        }
        catch (OperationCanceledException) { status.Text = "Lectura cancelada. Se conserva la precarga anterior."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { status.Text = ex.Message; }
        finally
        {
            cancel?.Dispose(); cancel = null; cancelPanel!.Visibility = Visibility.Collapsed;
            context.IsEnabled = actions.IsEnabled = views.IsEnabled = conceptHost.IsEnabled = true;
            ContextChanged();
        }
    }

    private void Export()
    {
        if (data == null || IsBusy || !ContextMatches()) return;
        if (!LicensingAccess.EnsureWork(Owner, data.Dossier.Profile.Rfc)) return;
        try
        {
            // Logs fields and recalculates from the current boxes so the report matches what is
            // shown.
            Precarga601Workflow.EnsureHistorySpace(yearCapture, PendingFieldLogs601());
            foreach (var key in fields.Keys) LogField(key);
            inputs = Capture();
            result = Precarga601Rules.Calculate(data, inputs);
            Refresh();
            var session = LocalQaSession.Current;
            var path = session?.Export();
            if (session == null)
            {
                var d = new SaveFileDialog { Title = "Guardar precarga revisable (incluye XML identificados y capturas)", Filter = "Excel|*.xlsx", OverwritePrompt = false, FileName = $"Precarga-601-{data.Dossier.Profile.Period}.xlsx" };
                if (d.ShowDialog(Owner) != true) return;
                path = d.FileName;
            }
            var outputPath = path;
            var snapshot = Fiscal601ReportSnapshot.Build(data, inputs, result, yearCapture, new(reportSupplierVat.IsChecked == true, reportAssimilated.IsChecked == true));
            var supplemental = stateTaxes.IncludeInReport ? stateTaxes.Capture : null;
            // SaveNewCopy returns the path it actually wrote, which is then checked on disk.
            path = Fiscal601Report.SaveNewCopy(outputPath, snapshot, supplemental, "PM601");
            if (!File.Exists(path)) throw new IOException("No se confirmó el archivo en la ruta seleccionada.");
            // The status reports unsaved changes when manualChanged is set or the capture has no
            // LoadedFileSha256.
            status.Text = "Excel generado: " + Path.GetFullPath(path) + ". " + (manualChanged || string.IsNullOrEmpty(yearCapture?.LoadedFileSha256) ? "Capturas con cambios sin guardar." : "Expediente guardado.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Closing proceeds without a prompt when nothing changed; otherwise No is the default answer
    /// and only Yes closes.
    /// </summary>
    public bool CanClose()
    {
        if (!manualChanged) return true;
        var owner = Owner ?? Application.Current?.MainWindow;
        return (owner == null
            ? MessageBox.Show("Hay capturas de precarga sin guardar en el expediente. El Excel no las recupera. ¿Cerrar de todos modos?", "Precarga fiscal", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, "Hay capturas de precarga sin guardar en el expediente. El Excel no las recupera. ¿Cerrar de todos modos?", "Precarga fiscal", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Only received Traslado taxes with Impuesto "002", not Exento and dated inside the profile
    /// period qualify. Without a payment the document must be type "I", "PUE" and Forma "01"; with
    /// a payment, the row matching UUID, payment and line must have Forma "01".
    /// </summary>
    private bool CashReceived601(PreTax tax)
    {
        if (data == null || tax.Sentido != "Recibido" || tax.Tipo != "Traslado" || tax.Impuesto != "002" || tax.Factor == "Exento" || !data.Dossier.Profile.Contains(tax.Fecha)) return false;
        if (tax.Pago <= 0) return data.Documentos.Any(d => d.Uuid == tax.Uuid && d.Tipo == "I" && d.Metodo == "PUE" && d.Forma == "01");
        return data.Pagos.Any(p => p.Uuid == tax.Uuid && p.Pago == tax.Pago && p.Renglon == tax.Renglon && p.Forma == "01");
    }

    /// <summary>
    /// Without a payment the document's own form is used; otherwise the matching payment row's
    /// form, or empty if none matches.
    /// </summary>
    private string TaxForm601(PreTax tax, PreDocument doc)
    {
        if (tax.Pago <= 0) return doc.Forma;
        return data?.Pagos.FirstOrDefault(p => p.Uuid == tax.Uuid && p.Pago == tax.Pago && p.Renglon == tax.Renglon)?.Forma ?? "";
    }

    /// <summary>
    /// Emitted documents name the Receptor and received ones the Emisor. The node is matched by
    /// local name regardless of namespace, and any failure, including a missing dossier document,
    /// returns the fallback pair.
    /// </summary>
    private (string, string) Counterparty601(PreDocument doc)
    {
        try
        {
            using var stream = new MemoryStream(data!.Dossier.Documents.First(x => x.Document.Uuid == doc.Uuid).OriginalXml);
            // DTDs are prohibited, no resolver is used and the document size is capped.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes });
            var xml = XDocument.Load(reader);
            var local = doc.Sentido == "Emitido" ? "Receptor" : "Emisor";
            var node = xml.Descendants().FirstOrDefault(x => x.Name.LocalName == local);
            return ((string?)node?.Attribute("Nombre") ?? "Sin nombre", (string?)node?.Attribute("Rfc") ?? "Sin RFC");
        }
        catch { return ("Nombre no disponible", "RFC no disponible"); }
    }

    /// <summary>
    /// The company name comes from the first document: its Emisor when emitted, its Receptor when
    /// received, or the fixed text when data, the document, the node or parsing is missing.
    /// </summary>
    private string OwnName601()
    {
        const string missing = "Empresa sin nombre en XML";
        if (data == null) return missing;
        var doc = data.Documentos.FirstOrDefault();
        if (doc == null) return missing;
        try
        {
            using var stream = new MemoryStream(data.Dossier.Documents.First(x => x.Document.Uuid == doc.Uuid).OriginalXml);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes });
            var xml = XDocument.Load(reader);
            var local = doc.Sentido == "Emitido" ? "Emisor" : "Receptor";
            return (string?)xml.Descendants().FirstOrDefault(x => x.Name.LocalName == local)?.Attribute("Nombre") ?? missing;
        }
        catch { return missing; }
    }
}
