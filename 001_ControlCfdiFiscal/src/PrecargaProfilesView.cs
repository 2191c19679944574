/*
 * Shows one view per PreloadProfile behind a combo box, creating each view on first use and
 * caching it so its state survives switching. The view for Pm601 is a PrecargaFiscalView and every
 * other view is a PreloadAdditionalView, and each aggregate member casts on that split. Switching
 * or taking a transfer is refused while any cached view is busy.
 */
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed class PrecargaProfilesView : UserControl
{
    private readonly ComboBox selector = new() { MinWidth = 240, FontSize = 13, MinHeight = 26 };
    private readonly ContentControl body = new();
    private readonly Dictionary<PreloadProfile, UserControl> cache = new();
    private PreloadProfile current;
    /// <summary>
    /// Set while the selector is reverted, because assigning SelectedIndex raises SelectionChanged
    /// again.
    /// </summary>
    private bool setting;

    /// <summary>
    /// Asks all cached views, not only the visible one; views never created count as idle.
    /// </summary>
    public bool IsBusy => cache.Values.Any(v => v is PrecargaFiscalView f ? f.IsBusy : ((PreloadAdditionalView)v).IsBusy);
    /// <summary>
    /// Null until the current profile's view has been created.
    /// </summary>
    public TaxpayerProfile ActiveProfile => cache.TryGetValue(current, out var v) ? (v is PrecargaFiscalView f ? f.ActiveProfile : ((PreloadAdditionalView)v).ActiveProfile) : null;

    public PrecargaProfilesView()
    {
        var bar = new WrapPanel { Margin = new Thickness(7, 3, 7, 0) };
        bar.Children.Add(new TextBlock { Text = "Perfil fiscal", FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        PreloadViewport.Name(selector, "Perfil fiscal", "FiscalProfile"); bar.Children.Add(selector);
        var root = new DockPanel(); DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top); root.Children.Add(bar); root.Children.Add(body);
        Content = root;
        // Items follow Enum.GetValues order, so an item's index equals its profile's integer value
        // only when those values run from zero without gaps; every SelectedIndex cast here depends
        // on that.
        foreach (PreloadProfile profile in Enum.GetValues<PreloadProfile>()) selector.Items.Add(new ComboBoxItem { Content = PreloadContext.Label(profile), Tag = profile });
        selector.SelectionChanged += (_, _) => Select();
        // Raises SelectionChanged, which creates and shows the first profile's view.
        selector.SelectedIndex = 0;
    }

    private void Select()
    {
        if (setting || selector.SelectedItem is not ComboBoxItem item) return;
        if (IsBusy) { setting = true; selector.SelectedIndex = (int)current; setting = false; return; }
        current = (PreloadProfile)item.Tag;
        if (!cache.TryGetValue(current, out var view)) { view = Create(current); cache.Add(current, view); }
        // Runs on every selection, including a return to a view already cached.
        if (view is PreloadAdditionalView additional) { additional.ReviewVatOwner(); additional.RefreshStateTaxes(); }
        else ((PrecargaFiscalView)view).RefreshStateTaxes();
        body.Content = view;
    }

    private UserControl Create(PreloadProfile p)
    {
        UserControl view = p == PreloadProfile.Pm601 ? new PrecargaFiscalView() : new PreloadAdditionalView(p, null);
        if (view is PreloadAdditionalView additional)
        {
            additional.SelectSibling = c => selector.SelectedIndex = (int)c;
            // Gathers OpenCapture from every cached additional view, keeping only non-null
            // PreloadOpenCapture values.
            additional.OpenCaptures = () => cache.Values.OfType<PreloadAdditionalView>().Select(v => v.OpenCapture).OfType<PreloadOpenCapture>().ToArray();
            additional.VatOwnerChanged = () => { foreach (var v in cache.Values.OfType<PreloadAdditionalView>()) v.ReviewVatOwner(); };
        }
        return view;
    }

    /// <summary>
    /// Views never created are not asked and so never block closing.
    /// </summary>
    public bool CanClose() => cache.Values.All(v => v is PrecargaFiscalView f ? f.CanClose() : ((PreloadAdditionalView)v).CanClose());
    internal bool AcceptTransfer(PreloadFolderData data, PreloadProfile profile)
    {
        if (IsBusy) return false;
        // The target view may be created here without being shown.
        if (!cache.TryGetValue(profile, out var view)) { view = Create(profile); cache.Add(profile, view); }
        if (!(view is PrecargaFiscalView f ? f.AcceptTransfer(data) : ((PreloadAdditionalView)view).AcceptTransfer(data))) return false;
        // Switching shows the view through Select; if this profile is already selected, no
        // selection change is raised and no refresh runs.
        selector.SelectedIndex = (int)profile; return true;
    }
}
