/*
 * Switches the rental (606) view between its summary layout and a details layout by recording
 * where shared controls sit, moving them and later putting them back. It also fills the payroll
 * rows, asks once per change set whether to recalculate text contracts, and accepts transferred
 * folder data. A Spanish month picker mirrors the numeric month box, and required-field markers
 * are routed to the editor that can fix them. The open flag and the two slot lists are shared
 * state, so opening and closing must alternate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace ControlCfdiFiscal;
public sealed partial class PreloadAdditionalView : UserControl
   {
      /// <summary>
      /// Keeps payroll rows that have no date or whose month equals the taxpayer month. With month
      /// 3, a row dated in March and an undated row stay, and an April row is dropped; each metric
      /// row then gets its value and source ids from these rows.
      /// </summary>
      private void RefreshRentalPayroll()
         {
         var payroll = paper?.Payroll.Where(r => !r.Date.HasValue ||
            r.Date.Value.Month == context.Taxpayer.Month).ToArray()
            ?? Array.Empty<PreloadPayroll>();
         foreach(var key in new[]
            {
            "PayrollWorkers", "PayrollCfdiCount", "PayrollGross",
            "PayrollExemptConsidered"
            })
            RentalValue(key, ResultMetric(key),
               PreloadPayrollSources.Ids(payroll, key));
         RentalValue("PayrollSalaryIsr", ResultMetric("PayrollSalaryIsr"),
            PreloadPayrollSources.Ids(payroll, "PayrollSalaryIsr"),
            "PayrollSalaryIsr");
         RentalValue("PayrollAssimilatedIsr",
            ResultMetric("PayrollAssimilatedIsr"),
            PreloadPayrollSources.Ids(payroll, "PayrollAssimilatedIsr"),
            "PayrollAssimilatedIsr");
         // Overwrites the text RentalValue just wrote for the two count rows with a whole number
         // in invariant culture, so 12.0 shows as "12"; a missing metric shows "Sin datos".
         foreach(var key in new[] { "PayrollWorkers", "PayrollCfdiCount" })
            rentalRows[key].Value.Text =
               ResultMetric(key)?.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
               ?? "Sin datos";
         // Single needs exactly one NOMINA concept whenever result is set; with no result, pay is
         // null and the pay row gets no value.
         var pay = result?.Concepts.Single(c => c.Code == "NOMINA");
         RentalValue("PayrollPay", pay == null || result == null ? null :
            PreloadBookPresentation.ConceptValue(result, pay),
            PreloadPayrollSources.Ids(payroll, "PayrollPay"));
         // The CURP conflict sentence is appended only when the metric is above zero, and the
         // pattern binds that count for the message.
         rentalPayrollFoot.Text = RentalFoot(pay) +
            "\nISR de empleados separado del propio. Trabajadores son RFC observados; sin XML no se afirma que no existan trabajadores." +
            (ResultMetric("PayrollCurpConflicts") is > 0m and var conflicts ?
               "\n" + conflicts + " RFC presentan CURP distintas entre sus CFDI; revisar originales." : "");
         }
      /// <summary>
      /// Controls both layouts show; each is moved between roots rather than duplicated, so every
      /// one must be tracked by a slot in both layouts.
      /// </summary>
      private IEnumerable<FrameworkElement> RentalSharedControls()
         {
         foreach(FrameworkElement item in new FrameworkElement[]
            {contextRow,actionRow,reportOptions,cancelPanel,status,tabs,xmlMode,ivaXmlMode,payrollXmlMode,essentialExpander,manualExpander})
            yield return item;
         yield return choices["RentalMethod"];
         yield return choices["RentalPropertyType"];
         yield return rentalResidence;
         }
      /// <summary>
      /// A panel child records its index, and content or decorator children record 0; any other
      /// parent, including none, gives null, so that control is not tracked.
      /// </summary>
      private static RentalSlot RentalPosition(FrameworkElement item) =>
         item.Parent switch
            {
            Panel p => new(item, p, p.Children.IndexOf(item)),
            ContentControl c => new(item, c, 0),
            Decorator d => new(item, d, 0),
            _ => null
            };
      /// <summary>
      /// Materialized because the slots are walked twice. All items are detached first, then
      /// reinserted by ascending index, clamped to the panel's child count. Slots at 3 and 1 into a
      /// two-child panel insert 1 first, then 3 lands at the end.
      /// </summary>
      private static void RentalRestore(IEnumerable<RentalSlot> slots)
         {
         var restored = slots.ToArray();
         foreach(var slot in restored)
            RentalDetach(slot.Item);
         foreach(var slot in restored.OrderBy(s => s.Index))
            if(slot.Parent is Panel panel)panel.Children.Insert(Math.Min(slot.Index,panel.Children.Count),slot.Item);
            else if(slot.Parent is ContentControl content)content.Content=slot.Item;
            else if(slot.Parent is Decorator decorator)decorator.Child=slot.Item;
         }
      /// <summary>
      /// Ignored while already open. The summary positions, first-tab header and content, tab
      /// height, selected tab and expander state are saved first so CloseRentalDetails can rebuild
      /// the summary exactly.
      /// </summary>
      private void OpenRentalDetails(string concept = "ISR")
         {
         if(rentalDetailsOpen)return;
         rentalConcept=concept;
         rentalSummaryRoot=(FrameworkElement)Content;
         rentalSummarySlots.Clear();
         foreach(var control in RentalSharedControls())
            {
            var slot=RentalPosition(control);
            if(slot!=null)rentalSummarySlots.Add(slot);
            }
         rentalSummaryTab=((TabItem)tabs.Items[0]).Content;
         rentalSummaryHeader=((TabItem)tabs.Items[0]).Header;
         rentalSummaryTabsHeight=tabs.MinHeight;rentalSummarySelectedTab=tabs.SelectedIndex;
         rentalSummaryEssentialHeader=essentialExpander.Header;rentalSummaryEssentialExpanded=essentialExpander.IsExpanded;
         rentalDetailsOpen=true;
         // On the first open, BuildRentalApproved builds the details content and the shared
         // controls' new places are recorded as the details slots. Later opens reuse that root and
         // move the controls back into the recorded slots.
         if(rentalDetailsRoot==null)
            {
            BuildRentalApproved();
            rentalDetailsRoot=(FrameworkElement)Content;
            rentalDetailsTab=((TabItem)tabs.Items[0]).Content;
            foreach(var control in RentalSharedControls())
               {
               var slot=RentalPosition(control);
               if(slot!=null)rentalDetailsSlots.Add(slot);
               }
            }
         else
            {
            // Each shared control is released from its summary parent before being inserted into
            // the details layout.
            foreach(var slot in rentalSummarySlots)RentalDetach(slot.Item);
            RentalRestore(rentalDetailsSlots);
            ((TabItem)tabs.Items[0]).Header="Capturas y opciones";((TabItem)tabs.Items[0]).Content=rentalDetailsTab;
            tabs.MinHeight=390;
            essentialExpander.Header="Uso IVA y nómina";
            Content=rentalDetailsRoot;
            }
         // Both branches end on the first tab, then sync, refresh the automatic values, lay out
         // and refresh the approved view.
         tabs.SelectedIndex=0;Sync();RefreshRentalAuto();RentalLayout();RefreshRentalApproved();
         }
      /// <summary>
      /// Reverses OpenRentalDetails: summary slots, tab header and content, height, selection and
      /// expander state are restored before the summary root becomes Content again.
      /// </summary>
      private void CloseRentalDetails()
         {
         if(!rentalDetailsOpen)return;
         RentalRestore(rentalSummarySlots);
         ((TabItem)tabs.Items[0]).Header=rentalSummaryHeader;((TabItem)tabs.Items[0]).Content=rentalSummaryTab;
         tabs.MinHeight=rentalSummaryTabsHeight;tabs.SelectedIndex=rentalSummarySelectedTab;
         essentialExpander.Header=rentalSummaryEssentialHeader;essentialExpander.IsExpanded=rentalSummaryEssentialExpanded;
         rentalDetailsOpen=false;Content=rentalSummaryRoot;
         Refresh();
         }
      /// <summary>
      /// When set, these hooks replace the message boxes. If verification is on and the confirm
      /// hook is null, the contract review is skipped.
      /// </summary>
      internal Func<PreloadYearCapture,bool> ConfirmTextContractsForVerification{get;set;}
      internal Func<MessageBoxResult> CloseChoiceForVerification{get;set;}
      /// <summary>
      /// Stores the new snapshot so the next call compares against it.
      /// </summary>
      private void ObserveSources(PreloadFolderData value)
         {
         var observed=PreloadSourceSnapshot.Capture(value.Dossier,value.Retentions);
         sourceChanges=PreloadSourceChanges.Compare(observedSources,observed);
         observedSources=observed;
         }
      /// <summary>
      /// Leaves without asking when anything needed is missing or there are no text-contract
      /// changes.
      /// </summary>
      private void ReviewTextContracts(bool force=false)
         {
         if(capture==null||context==null||paper==null||result==null||result.TextContractChanges.Count==0)return;
         // The prompt key joins RFC, period and the change list, so the same set is asked about
         // once unless force is true.
         string key=context.Taxpayer.Rfc+context.Taxpayer.Period+string.Join(",",result.TextContractChanges);
         if((!force&&promptedContracts==key)||(verification&&ConfirmTextContractsForVerification==null))return;
         // Stored before asking, so answering No also stops a repeat prompt for this set. The
         // message box defaults to No.
         promptedContracts=key;
         bool accepted=(ConfirmTextContractsForVerification?.Invoke(capture)??MessageBox.Show(Owner,
            PreloadTextContracts.Notice(result)+"\n\nSí: recalcular estos conceptos con las opciones corregidas y retirar solo sus revisiones de este mes.\nNo: mantenerlos pendientes. Puedes volver a confirmar desde Ver detalles.\nLos demás conceptos y meses conservan sus revisiones. No se guarda hasta elegir Guardar expediente.",
            "Revisar cálculo anterior · "+context.Taxpayer.Rfc+" · "+context.Taxpayer.Period,MessageBoxButton.YesNo,MessageBoxImage.Information,MessageBoxResult.No)==MessageBoxResult.Yes);
         // Only on Yes: the changes are acknowledged for this month, the capture is marked dirty
         // and the result is recalculated.
         if(!accepted)return;
         PreloadTextContracts.Acknowledge(capture,context.Taxpayer.Month,result.TextContractChanges,true);
         dirty=true;
         result=PreloadProfileRules.Calculate(paper,capture);
         }
      private string SourceChangesDetails()=>"\n\n"+(sourceChanges?.Describe()??"Sin comparación de fuentes en esta sesión.")+"\n"+sourceReviewNotice+PreloadTransfer.Describe(data?.Dossier)+(result==null?"":"\n"+PreloadTextContracts.Notice(result));
      /// <summary>
      /// The same taxpayer means the same RFC and year, and then the current capture is kept.
      /// Otherwise the open capture must pass CanClose, or false is returned and nothing changes.
      /// Validate runs before any state is touched.
      /// </summary>
      internal bool AcceptTransfer(PreloadFolderData value)
         {
         var nextContext=new PreloadContext(value.Dossier.Profile,profile);
         nextContext.Validate();
         bool same=context!=null&&context.Taxpayer.Rfc==nextContext.Taxpayer.Rfc
            &&context.Taxpayer.Year==nextContext.Taxpayer.Year;
         if(!same&&capture!=null&&!CanClose())return false;
         var nextCapture=same&&capture!=null?capture:store.Load(nextContext);
         ObserveSources(value);
         // Clearing the prompt key lets the text-contract question appear again for the new data.
         context=nextContext;data=value;capture=nextCapture;promptedContracts="";
         Sync();
         stateTaxes.Sync();
         Calculate(true);dirty=true;
         status.Text=context.Taxpayer.Rfc+" · "+context.Taxpayer.Period+" · XML seleccionados cargados. "+status.Text+" Para añadir facturas de pagos o antecedentes faltantes usa Elegir carpeta XML.";
         return true;
         }
      /// <summary>
      /// Runs once. The numeric month box is hidden but stays the source of truth, and the combo
      /// writes index plus one into it, so the third month writes "3". Take(12) keeps only the
      /// first twelve month names. The rentalSyncing flag keeps SyncRentalMonth from writing back
      /// into the box.
      /// </summary>
      private void InitializeRentalMonth()
         {
         if(rentalMonth!=null)return;
         var parent=(Panel)month.Parent;
         month.Visibility=Visibility.Collapsed;
         rentalMonth=new ComboBox{MinWidth=105,FontSize=13,MinHeight=25,Margin=new Thickness(5,0,0,0)};
         foreach(string name in System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12))
            rentalMonth.Items.Add(System.Globalization.CultureInfo.GetCultureInfo("es-MX").TextInfo.ToTitleCase(name));
         PreloadViewport.Name(rentalMonth,"Mes","Month");
         parent.Children.Add(rentalMonth);
         rentalMonth.SelectionChanged+=(_,_)=>
            {
            if(!rentalSyncing&&rentalMonth.SelectedIndex>=0)
               month.Text=(rentalMonth.SelectedIndex+1).ToString();
            };
         month.TextChanged+=(_,_)=>SyncRentalMonth();
         SyncRentalMonth();
         }
      private void DeclareNoApply(string key)
         {
         // Nothing happens for fields supplied by XML, while busy, or before a capture and context
         // exist.
         if(!Matches()||IsBusy||FieldIsXml(key)||capture==null||context==null)return;
         Mutation(()=>PreloadCaptureWorkflow.NoApply(capture,context.Taxpayer.Month,key));
         }
      private void ResetField(string key)
         {
         if(!Matches()||IsBusy||FieldIsXml(key)||capture==null||context==null)return;
         Mutation(()=>PreloadCaptureWorkflow.ResetField(capture,context.Taxpayer.Month,key));
         }
      /// <summary>
      /// Looks for an editor in this order: the profile details editor, the mapped rental row, the
      /// field box, then the choice. "AnnualIncome" in rental details maps to the IsrIncome row,
      /// and unknown keys fall through to fields and choices or return null.
      /// </summary>
      private Control RequiredControl(string key)
         {
         var row=profileRows.Values.FirstOrDefault(r=>r.Field==key);
         if(profileDetailsOpen&&row?.Editor!=null)return row.Editor;
         if(rentalDetailsOpen)
            {
            string rentalKey=key switch{"IncomeOverride" or "AnnualIncome"=>"IsrIncome","Predial"=>"RentalPredial",
               "RentalRealDeduction"=>"RentalReal","VatInputOverride"=>"VatInput",_=>""};
            if(rentalRows.TryGetValue(rentalKey,out var rentalRow)&&rentalRow.Editor!=null)return rentalRow.Editor;
            }
         if(fields.TryGetValue(key,out var box))return box;
         return choices.GetValueOrDefault(key);
         }
      /// <summary>
      /// A details panel open on another concept is closed first, so the reopen shows the requested
      /// concept.
      /// </summary>
      private void CompleteRequired(string key,string concept)
         {
         if(profile==PreloadProfile.Rental606)
            {
            if(rentalDetailsOpen&&rentalConcept!=concept)CloseRentalDetails();
            OpenRentalDetails(concept);
            }
         else
            {
            if(profileDetailsOpen&&profileConcept!=concept)CloseProfileDetails();
            OpenProfileDetails(concept);
            }
         // These keys can only be edited manually, so while XML mode is active the concept is
         // switched to manual and recalculated before focusing.
         if((fields.ContainsKey(key)||key=="PayrollExemptFactor"||key=="RentalRealReviewed"
            ||key=="AnnualCoverage"||key=="PlatformEligibility"||key=="VatConsolidated")&&ActiveXml)
            {MakeManual(concept);Sync();Calculate(false);}
         var target=RequiredControl(key);
         if(target==null)return;
         // A hidden target has its tab and expanders opened, including any expander wrapping the
         // tabs, so focus can reach it.
         if(!target.IsVisible)
            {
            tabs.SelectedIndex=0;manualExpander.IsExpanded=true;essentialExpander.IsExpanded=true;
            if(rentalAdvanced!=null)rentalAdvanced.IsExpanded=true;
            foreach(var expander in ControlsForValidation<Expander>(this).Where(e=>ReferenceEquals(e.Content,tabs)))expander.IsExpanded=true;
            }
         RefreshRequiredInputs();
         RequiredInputFeedback.Focus(target);
         }
      /// <summary>
      /// A depth-first walk of the logical tree that yields every descendant of type T, not just
      /// direct children.
      /// </summary>
      private static IEnumerable<T> ControlsForValidation<T>(DependencyObject root) where T:DependencyObject
         {
         foreach(var child in LogicalTreeHelper.GetChildren(root))
            {
            if(child is T match)yield return match;
            if(child is DependencyObject value)foreach(var nested in ControlsForValidation<T>(value))yield return nested;
            }
         }
      private void RefreshRequiredInputs()
         {
         requiredFeedback.Clear();
         // The RFC is checked by building a profile with a fixed year and month, so only the RFC
         // decides the outcome.
         requiredFeedback.Mark(rfc,new TaxpayerProfile(rfc.Text.Trim(),PreloadContext.Kind(profile),2026,1).Validate()!=null,
            ()=>RequiredInputFeedback.Focus(rfc),!string.IsNullOrWhiteSpace(rfc.Text));
         // Years outside 2025 to 2026 are marked; a year of "2024" or non-numeric text is flagged.
         bool validYear=int.TryParse(year.Text,out int capturedYear)&&capturedYear is >=2025 and <=2026;
         requiredFeedback.Mark(year,!validYear,()=>RequiredInputFeedback.Focus(year),!string.IsNullOrWhiteSpace(year.Text));
         // Missing fields are marked only for a matching, calculated result, and clicking one runs
         // CompleteRequired for its key and concept.
         if(!Matches()||result==null)return;
         foreach(var missing in result.MissingFields)
            {
            var target=RequiredControl(missing.Key);
            if(target!=null)
               requiredFeedback.Mark(target,true,()=>CompleteRequired(missing.Key,missing.Concept),target is TextBox box&&!string.IsNullOrWhiteSpace(box.Text));
            }
         }

   }
