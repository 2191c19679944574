/*
 * Manages the batch window's list of RFC rows. It keeps change subscriptions in step with the
 * collection and recomputes every button's enabled state, label and tooltip through Update after
 * each change. It also adds, edits, removes, imports and picks credentials from the saved catalog.
 * Each list edit rechecks busy and locked once its dialog closes, disposes any credential that no
 * row ends up owning, and calls InvalidateConsent so authorization must be given again.
 * ReleasePreviousExecution drops a prepared job and its per-row progress when the scope changes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;
sealed partial class SatBatchWindow : Window {
    /// <summary>
    /// Projects each row's state flags into selection items; the resulting selection supplies the
    /// Ready, Missing and PublicationPending groups and the summary text that Update uses.
    /// </summary>
    SatBatchSelection Selection()=>SatBatchSelection.Read(rows.Select(r=>new SatBatchSelectionItem(r.Rfc,r.ReadyToRun,r.Finished,r.LocalComplete,r.PublicationPending,r.NetworkEligible,r.RequiresStartDecision)));
    /// <summary>
    /// Clears passwords on every row, then revokes consent so a later start needs fresh
    /// authorization.
    /// </summary>
    internal void ClearSessionCredentials(){foreach(var row in rows)row.ClearPassword();InvalidateConsent();}

    /// <summary>
    /// Diffs subscribedRows against rows. Departed rows are unsubscribed first, and ToArray is
    /// needed because subscribedRows is modified inside that loop. New rows are then subscribed, so
    /// no row is ever subscribed twice.
    /// </summary>
    void SyncRows(){
        foreach(var removed in subscribedRows.Where(r=>!rows.Contains(r)).ToArray()){removed.PropertyChanged-=RowChanged;removed.CredentialEdited-=RowCredentialEdited;subscribedRows.Remove(removed);}
        foreach(var added in rows.Where(r=>!subscribedRows.Contains(r))){subscribedRows.Add(added);added.PropertyChanged+=RowChanged;added.CredentialEdited+=RowCredentialEdited;}
        Update();
    }

    void RowCredentialEdited(object? sender,EventArgs e)=>InvalidateConsent();
    /// <summary>
    /// Changes to Next do not trigger a refresh; any other property change does.
    /// </summary>
    void RowChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName!=nameof(SatBatchRow.Next))Update();}

    void Update(){
        // Local proof is cancelled before the reentrancy check, so it happens even when a refresh
        // is already running.
        if(busy||locked||closing)CancelLocalProof();
        // A nested call during a refresh returns at once; the finally resets the flag even if a
        // step throws.
        if(updating)return;
        updating=true;
        try{
        foreach(var row in rows)row.SetEditingAllowed(!busy&&!locked);
        var valid=!busy&&!locked&&!rows.Any(r=>r.Validating);
        // The list is capped at ten rows, and adding is only possible before a job is prepared.
        count.Text=$"{rows.Count} de 10 RFC agregados";add.IsEnabled=valid&&prepared==null&&rows.Count<10;
        var selected=table.SelectedItem as SatBatchRow;edit.IsEnabled=valid&&selected!=null&&!selected.Credential.SavedSource;
        // Recovery needs a prepared job and a selected row that either requires recovery with a
        // re-entered credential that has a password, or whose progress reports a manual or
        // confirmed-response retry.
        recover305.IsEnabled=valid&&prepared!=null&&selected!=null&&((selected.RecoveryRequired&&selected.CredentialReentered&&selected.Credential.HasPassword)||selected.Progress?.ManualRetryPossible==true||selected.Progress?.ConfirmedResponseRetryPossible==true);
        remove.IsEnabled=valid&&prepared==null&&table.SelectedItem is SatBatchRow;
        load.IsEnabled=reset.IsEnabled=importExcel.IsEnabled=valid;
        period.IsEnabled=dates.IsEnabled=choose.IsEnabled=valid&&prepared==null;
        savedRfcs.IsEnabled=valid;
        saveSelected.IsEnabled=valid&&selected!=null&&!selected.Finished&&!selected.Credential.SavedSource;
        var selection=Selection();selectionInfo.Text=selection.Summary;
        reviewedMissing.Visibility=selection.Missing.Length>0?Visibility.Visible:Visibility.Collapsed;
        reviewedMissing.IsEnabled=valid;
        consent.IsEnabled=valid;
        var localCompletion=prepared!=null&&(selection.PublicationPending.Length>0||publicationUnknown);
        generatePdf.IsEnabled=valid;
        // Start is allowed when the selection can start given the two checkboxes, or when nothing
        // is ready but local completion is pending. For example, with Ready empty, prepared set
        // and publicationUnknown true, start is enabled and its label becomes the save-only text.
        start.IsEnabled=valid&&(selection.CanStart(consent.IsChecked==true,reviewedMissing.IsChecked==true)||(selection.Ready.Length==0&localCompletion));
        start.Content=selection.Ready.Length==0&localCompletion?"Guardar XML y Excel ya descargados":prepared==null?"Descargar y generar Excel":"Continuar descarga y generar Excel";
        publishedResultsKnown=rows.Any(r=>r.Progress?.PublicationVerified==true);
        // Results count as known from row progress or from files already on disk.
        bool resultsKnown=SatBatchResults.Known(rows.Select(r=>r.Progress))||FilesOnDisk();
        bool missingFolder=resultsKnown&&!Directory.Exists(destination.Text);
        stop.IsEnabled=busy&&cancellation?.IsCancellationRequested!=true;open.IsEnabled=resultsKnown;
        // Tooltip precedence is: a missing folder message first, then the published-results text,
        // then the generic results text, and otherwise an explanation of when the button enables.
        open.ToolTip=missingFolder?SatBatchResults.MissingFolder(destination.Text!):publishedResultsKnown?"Abre los archivos publicados; revisa el estado final para distinguir entrega parcial o completa.":resultsKnown?"Abre la carpeta de resultados. Revisa en cada fila si quedó algo pendiente de guardar o comprobar.":"Se habilita cuando exista una entrega publicada; preparar la carpeta no genera archivos.";
        // The separate local-completion button appears only while rows are still ready; with none
        // ready, the start button takes over that role.
        publishLocal.Content=publicationUnknown?"Revisar/completar archivos locales":"Completar archivos pendientes";publishLocal.IsEnabled=valid&&localCompletion;publishLocal.Visibility=localCompletion&&selection.Ready.Length>0?Visibility.Visible:Visibility.Collapsed;
        }
        finally{updating=false;}
    }

    void Add(){
        // Busy and locked are checked again once the dialog closes. Both rejection paths dispose
        // the new credential, because no row has taken it.
        if(!add.IsEnabled)return;
        var dialog=new SatBatchCredentialWindow{Owner=this};
        if(dialog.ShowDialog()!=true||dialog.Result==null)return;
        if(busy||locked){dialog.Result.Dispose();return;}
        // Duplicates are detected by exact string equality on the RFC.
        if(rows.Any(r=>r.Rfc==dialog.Result.Rfc)){dialog.Result.Dispose();status.Text="Este RFC ya está en la lista. Selecciónalo y usa e.firma / contraseña.";return;}
        var row=new SatBatchRow(dialog.Result);rows.Add(row);table.SelectedItem=row;InvalidateConsent();
    }
    void Edit(){if(!edit.IsEnabled||table.SelectedItem is not SatBatchRow row)return;
        var dialog=new SatBatchCredentialWindow(row.Credential){Owner=this};if(dialog.ShowDialog()!=true||dialog.Result==null)return;
        if(busy||locked){dialog.Result.Dispose();return;}
        // If the row needs recovery and the prepared job still has execution memory, the previous
        // execution is kept and only this row is refreshed. Otherwise the whole prepared job is
        // released, which resets every row.
        bool recoveryCredential=row.RecoveryRequired&&prepared!=null&&SatExecutionMemory.Find(prepared.JobFolder)!=null;
        if(!recoveryCredential)ReleasePreviousExecution();
        row.Replace(dialog.Result,requireValidation:false,locallyValidated:dialog.Result.HasPassword);
        if(recoveryCredential)RefreshLocal(row);
        InvalidateConsent();
    }
    /// <summary>
    /// The row is taken out of the list before being disposed, so SyncRows unsubscribes it.
    /// </summary>
    void Remove(){if(!remove.IsEnabled)return;if(table.SelectedItem is SatBatchRow row){rows.Remove(row);row.Dispose();InvalidateConsent();}}

    async Task OpenSavedRfcsAsync(){
        if(!savedRfcs.IsEnabled)return;
        // Passes the RFCs whose rows currently come from the catalog, together with the catalog
        // itself.
        var selector=new SavedFielCatalogWindow(true,rows.Where(r=>r.Credential.SavedSource).Select(r=>r.Rfc),savedCatalog){Owner=this};
        if(selector.ShowDialog()==true)await SelectSavedRfcsAsync(selector.SelectedRfcs);
    }

    internal async Task SelectSavedRfcsAsync(string[] selected){
        if(busy||locked||closing)return;
        // Any pending local proof finishes before the previous execution is released.
        await (localProofTask??Task.CompletedTask);ReleasePreviousExecution();
        GeneralSatBatchCredential[] candidates=[];bool stopped=false;
        try{
            // The revision captured here is compared after the background resolution, to detect
            // list changes that happened meanwhile.
            var revision=scopeRevision;
            // Setting busy disables editing and most buttons through Update for the duration of
            // the operation.
            busy=true;networkSession=false;cancellation=new CancellationTokenSource();Update();
            await (localProofTask??Task.CompletedTask);
            var token=cancellation.Token;token.ThrowIfCancellationRequested();
            if(prepared!=null){
                foreach(var row in rows.Where(r=>selected.Contains(r.Rfc,StringComparer.Ordinal)))RefreshLocal(row);
                // Keeps only RFCs whose rows still need network access, a start decision or
                // recovery.
                selected=selected.Where(rfc=>rows.Any(r=>r.Rfc==rfc&&(r.NetworkEligible||r.RequiresStartDecision||r.RecoveryRequired))).ToArray();
                if(selected.Length==0){status.Text="No hay consultas que necesiten habilitar acceso. Revisa Emitidos/Recibidos y sus detalles; elegir catálogo no cambia rechazos ni recupera envíos sin acuse.";return;}
            }
            // Selections are limited to ten RFCs that are distinct under ordinal comparison.
            if(selected.Length>10||selected.Distinct(StringComparer.Ordinal).Count()!=selected.Length)throw new InvalidOperationException("Elige hasta diez RFC distintos.");
            if(prepared!=null&&selected.Any(rfc=>rows.All(row=>row.Rfc!=rfc)))throw new InvalidOperationException("Para agregar otro RFC inicia Nuevo lote. El trabajo guardado conserva su selección.");
            if(prepared==null&&selected.Any(rfc=>rows.Any(row=>row.Rfc==rfc&&!row.Credential.SavedSource)))throw new InvalidOperationException("Un RFC elegido ya está en la lista con otra e.firma. Revisa esa fila antes de sustituirla.");
            // Before preparation, catalog rows left out of the new selection are dropped, while
            // manually entered rows stay.
            var removed=prepared==null?rows.Where(r=>r.Credential.SavedSource&&!selected.Contains(r.Rfc,StringComparer.Ordinal)).ToArray():[];
            // Example: 8 rows, 2 catalog rows dropped and 5 selected of which 3 are new gives
            // 8-2+3=9, which is accepted.
            if(rows.Count-removed.Length+selected.Count(rfc=>rows.All(row=>row.Rfc!=rfc))>10)throw new InvalidOperationException("La lista y la selección exceden diez RFC.");
            status.Text="Leyendo y comprobando las copias protegidas en segundo plano. No se consulta al SAT; puedes detener la comprobación.";
            // Cancellation is checked again after the await, so a stop during resolution skips
            // applying the results.
            candidates=await runtime.ResolveSavedAsync(savedCatalog,selected,cancellation.Token);token=cancellation.Token;token.ThrowIfCancellationRequested();
            if(locked||closing||scopeRevision!=revision)throw new SatBatchScopeChangedException("La lista cambió durante la comprobación; vuelve a elegir sus RFC.");
            foreach(var row in removed){rows.Remove(row);row.Dispose();}
            // Unfinished rows take the new credential. Finished rows keep theirs, and the
            // candidate is disposed instead.
            foreach(var candidate in candidates){var existing=rows.SingleOrDefault(r=>r.Rfc==candidate.Rfc);if(existing==null){rows.Add(new SatBatchRow(candidate));continue;}if(!existing.Finished)existing.Replace(candidate,false,false);else candidate.Dispose();}
            // Emptying the array hands ownership to the rows, so the finally block does not
            // dispose adopted credentials.
            candidates=[];InvalidateConsent();
            status.Text=$"{selected.Length} RFC comprobados del catálogo. Revisa periodo y carpeta, autoriza e inicia una sola vez.";
        }
        catch(OperationCanceledException){stopped=true;status.Text="Comprobación detenida; la lista anterior se conserva y el acceso de esta sesión se retira.";}
        catch(Exception ex)when(ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or CryptographicException){status.Text=ImporterFailure.Describe(ex);}
        finally{
            // Disposes credentials that were not adopted after a failure or cancellation.
            foreach(var credential in candidates)credential.Dispose();
            cancellation?.Dispose();cancellation=null;busy=false;networkSession=false;
            // After a stop, lock or close, all session passwords are cleared. Otherwise each row's
            // access is expired against the current UTC time.
            if(stopped||locked||closing){ClearSessionCredentials();}
            else{foreach(var row in rows)row.ExpireAccess(DateTimeOffset.UtcNow);Update();}
            Tick();
            // Closing is deferred until this operation has finished cleaning up.
            if(closing)Close();
        }
    }

    void SaveSelectedRfc(){
        if(!saveSelected.IsEnabled||table.SelectedItem is not SatBatchRow row)return;
        // Opens the catalog editor with the selected row's certificate and key paths; the list
        // itself is not changed.
        new SavedFielEditorWindow(null,row.Credential.CertificatePath,row.Credential.KeyPath,row.Rfc){Owner=this}.ShowDialog();
        status.Text="El catálogo se actualiza únicamente si autorizaste y se comprobó la FIEL. La lista actual no se reemplazó.";
    }

    void ImportExcel(){
        if(!importExcel.IsEnabled)return;var dialog=new OpenFileDialog{Title="Precargar RFC desde un Excel local",Filter="Libro sin macros|*.xlsx"};
        // Consent is invalidated as soon as a file has been chosen.
        if(dialog.ShowDialog(this)!=true||busy||locked)return;InvalidateConsent();
        var selector=new SatBatchExcelImportWindow(dialog.FileName,rows.Select(r=>r.Rfc).ToArray(),prepared!=null){Owner=this};
        if(selector.ShowDialog()!=true)return;
        var accepted=selector.Accepted;
        // The import is revalidated after its window closes. Before preparation, the total must
        // stay at ten or fewer and no RFC may already be listed. After preparation, every RFC must
        // match an existing row. Any failure disposes all accepted credentials.
        if(busy||locked||(prepared==null&&rows.Count+accepted.Length>10)||accepted.Select(c=>c.Rfc).Distinct(StringComparer.Ordinal).Count()!=accepted.Length||accepted.Any(c=>prepared==null?rows.Any(r=>r.Rfc==c.Rfc):rows.All(r=>r.Rfc!=c.Rfc))){
            foreach(var rejected in accepted)rejected.Dispose();status.Text="La lista cambió; vuelve a revisar la importación.";return;
        }
        foreach(var credential in accepted)
            if(prepared==null)rows.Add(new SatBatchRow(credential));
            else rows.Single(r=>r.Rfc==credential.Rfc).Replace(credential,false,credential.HasPassword);
        InvalidateConsent();
        status.Text=$"{accepted.Length} filas aceptadas. No se consultó al SAT. Captura las contraseñas faltantes y autoriza antes de descargar.";
    }

    void ReleasePreviousExecution(){
        // The recovery root is always cleared; the remaining state is cleared only when a job is
        // prepared.
        recoveryContinuationRoot=null;
        // Disposes the job's execution memory, clears preloaded outputs and resets the publication
        // flags.
        if(prepared==null)return;SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();PreloadOutputs.Clear();prepared=null;savedPath=null;publicationUnknown=false;publishedResultsKnown=false;
        foreach(var row in rows)row.ResetExecution();
    }
    /// <summary>
    /// Disposes every row before clearing the list, along with the prepared job's execution memory.
    /// </summary>
    void Reset(){if(!reset.IsEnabled)return;if(prepared!=null)SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();foreach(var row in rows)row.Dispose();rows.Clear();prepared=null;savedPath=null;publicationUnknown=false;publishedResultsKnown=false;periodInfo.Text="";InvalidateConsent();status.Text="Nuevo lote. Los trabajos anteriores siguen guardados.";}
    void Load(){
        if(!load.IsEnabled)return;var dialog=new OpenFileDialog{Title="Abrir lote guardado",Filter="Lote SAT|*.cgb",InitialDirectory=runtime.BatchFolder};
        if(dialog.ShowDialog(this)!=true)return;
        // Any failure while opening or restoring shows one generic message.
        try{var saved=GeneralSatBatchStore.Open(dialog.FileName);Restore(saved,dialog.FileName);}
        catch(Exception){status.Text="No se pudo abrir el lote. Revisa que sea de esta cuenta Windows y que conserve su carpeta de trabajos.";}
    }
}
