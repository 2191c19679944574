/*
 * Builds a start screen in code that collects regime, RFC, year and month, and sends every action
 * through the host-supplied Navigate callback as (module, profile, reopen flag). Converting passes
 * -1 with no profile. Creating builds a TaxpayerProfile from the inputs, validates it and passes
 * it with false. Opening passes only the selected regime with true. Errors from validation or from
 * the callback are shown in a text block below the buttons. ShowContext refills the inputs from an
 * existing profile, and while Navigate is null every button does nothing.
 */
namespace ControlCfdiFiscal;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using Brush = System.Windows.Media.Brush;

public sealed class StartView : UserControl {
    /// <summary>
    /// Its text is trimmed and upper-cased before it goes into the profile, so " abc " becomes
    /// "ABC".
    /// </summary>
    private readonly TextBox rfc = new() { MinHeight = 30 };
    private readonly ComboBox regime = new() { MinHeight = 30 };
    /// <summary>
    /// Only 2025 and 2026 can be chosen. Reading the selection unboxes it to int, so an empty
    /// selection throws inside the try and ends up in the error text.
    /// </summary>
    private readonly ComboBox year = new() {
        ItemsSource = new[] { 2025, 2026 },
        SelectedItem = 2026,
        MinHeight = 30
    };
    private readonly ComboBox month = new() { MinHeight = 30 };
    /// <summary>
    /// Cleared only after a successful create. Filled through FiscalUi.Error whenever a create or
    /// open attempt throws.
    /// </summary>
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Arguments are the module index (a regime option value, or -1 for plain conversion), the
    /// profile or null, and true when reopening saved work instead of creating it.
    /// </summary>
    public Func<int, TaxpayerProfile?, bool, Task>? Navigate { get; set; }

    public StartView() {
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var buttons = new StackPanel();
        // The buttons panel is added before the scroll viewer because a DockPanel lets its last
        // child fill the remaining space, which keeps the buttons pinned below the scrolling
        // content.
        DockPanel.SetDock(buttons, Dock.Bottom);
        _ = root.Children.Add(buttons);
        var inner = new StackPanel();
        _ = root.Children.Add(new ScrollViewer {
            Content = inner,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        _ = inner.Children.Add(new TextBlock {
            Text = "Prepara un periodo con sus documentos",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold
        });
        _ = inner.Children.Add(new TextBlock {
            Text = "Elige la tarea. Importar documentos no confirma pago, vigencia ni tratamiento fiscal.",
            Margin = new Thickness(0, 8, 0, 15), TextWrapping = TextWrapping.Wrap
        });
        _ = inner.Children.Add(FiscalUi.Button(
            "Solo convertir XML / ZIP a Excel", async () => {
                if (Navigate != null) {
                    await Navigate(-1, null, false);
                }
            }, "Start.Convert"));
        _ = inner.Children.Add(new Separator { Margin = new Thickness(0, 15, 0, 15) });
        _ = inner.Children.Add(new TextBlock {
            Text = "Preparar trabajo fiscal o reabrir una versión",
            FontSize = 19, FontWeight = FontWeights.SemiBold
        });
        // Each option value is the module index passed to Navigate. Values 0 and 2 are mapped to
        // persona moral when the profile is built, and all others to persona física.
        regime.ItemsSource = new[] {
                new FiscalUi.Option(0, "P.M Regimen General 601"),
                new FiscalUi.Option(1,"Régimen Simplificado de Confianza Personas Físicas"),
                new FiscalUi.Option(2, "Régimen Simplificado de Confianza Personas Morales"),
                new FiscalUi.Option(3, "P.F. Actividad Empresarial y Profesional"),
                new FiscalUi.Option(4, "Plataformas Tecnológicas"),
                new FiscalUi.Option(5, "Arrendamiento")
            };
        regime.SelectedIndex = 0;
        // Each item's value is the 1-based month number, and its label joins that number with the
        // es-MX month name, for example 3 gives "3 · marzo".
        month.ItemsSource = Enumerable.Range(1, 12).Select(m
            => new FiscalUi.Option(
                m, m + " · " + System.Globalization.CultureInfo
                    .GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(m))).ToArray();
        // Puts the label above the input. The automation id goes on the input control itself, not
        // on the wrapping panel, so automation finds the editable control.
        var Field = (string label, Control input, string id) => {
            var panel = new StackPanel {
                Children = {
                    new TextBlock{Text=label,Margin=new Thickness(0,7,0,3)},input
                }
            };
            AutomationProperties.SetAutomationId(input, id);
            return panel;
        };
        // Defaults to the current calendar month; SelectedIndex is zero-based, so January is index
        // 0.
        month.SelectedIndex = DateTime.Today.Month - 1;
        _ = inner.Children.Add(Field("Régimen / tipo de persona", regime, "Start.Regime"));
        _ = inner.Children.Add(Field("RFC del contribuyente", rfc, "Start.Rfc"));
        // Two equal star columns hold year and month side by side. The right margin on the first
        // field makes the gap, and the second field is moved into column 1.
        var two = new Grid();
        two.ColumnDefinitions.Add(new());
        two.ColumnDefinitions.Add(new());
        var a = Field("Ejercicio", year, "Start.Year");
        var b = Field("Mes de referencia", month, "Start.Month");
        a.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(b, 1);
        _ = two.Children.Add(a);
        _ = two.Children.Add(b);
        _ = inner.Children.Add(two);
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 8) };
        _ = buttons.Children.Add(row);
        _ = row.Children.Add(FiscalUi.Button("Crear o continuar este contexto", async () => {
            try {
                // Choosing "Régimen Simplificado de Confianza Personas Morales" gives module 2,
                // which selects TaxpayerKind.PersonaMoral on the next line.
                var module = (int)((FiscalUi.Option)regime.SelectedItem).Value;
                var profile = new TaxpayerProfile(rfc.Text.Trim().ToUpperInvariant(),
                    module is 0 or 2 ? TaxpayerKind.PersonaMoral : TaxpayerKind.PersonaFisica,
                    (int)year.SelectedItem!, (int)((FiscalUi.Option)month.SelectedItem).Value);
                // The validation message is rethrown as an exception, so it reaches the user
                // through the same catch as navigation failures.
                var reason = profile.Validate(); if (reason != null) {
                    throw new ArgumentException(reason);
                }

                if (Navigate != null) {
                    await Navigate(module, profile, false);
                }

                // Reached only if Navigate completes without throwing, so an earlier error stays
                // visible until a create succeeds.
                error.Text = "";
            }
            catch (Exception x) {
                error.Text = FiscalUi.Error(x);
            }
        }, "Start.Create"));
        // Only the regime is read here; RFC, year and month play no part in reopening.
        _ = row.Children.Add(FiscalUi.Button("Abrir trabajo del régimen seleccionado", async () => {
            try {
                if (Navigate != null) {
                    await Navigate(
                        (int)((FiscalUi.Option)regime.SelectedItem).Value, null, true);
                }
            }
            catch (Exception x) {
                error.Text = FiscalUi.Error(x);
            }
        }, "Start.Open"));
        // Placed in the docked bottom panel so the message stays visible however the content above
        // is scrolled.
        _ = buttons.Children.Add(error);
        _ = inner.Children.Add(new TextBlock {
            Text = "Recorrido: importar → revisar perfil y pendientes → calcular → guardar versión y exportar. "
                 + "En arrendamiento, define mensual o trimestre elegible dentro del perfil. Salarios y retenciones "
                 + "a terceros se revisan separados del impuesto propio.",
            Margin = new Thickness(0, 12, 0, 8), TextWrapping = TextWrapping.Wrap
        });
        _ = inner.Children.Add(new Expander {
            Header = "Conservación y límites del trabajo",
            Content = new TextBlock {
                Text = "El expediente queda cifrado para esta cuenta de Windows. Copiarlo no garantiza abrirlo en otro "
                     + "equipo o después de perder el perfil. Conserva los XML originales y versiones anteriores. "
                     + "Excel y PDF son reportes sin cifrar, no un expediente recuperable.\n\n"
                     + "Trabajo local revisable para los supuestos cubiertos2025/2026. No equivale a declaración "
                     + "presentada, validaciónSAT ni certificación comercial. Casos especiales se muestran pendientes.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8)
            }
        });
    }

    /// <summary>
    /// A null profile leaves every input as it is. Month 12 maps to index 11. If no regime option
    /// matches the module, FirstOrDefault yields null and the regime is left with no selection.
    /// </summary>
    public void ShowContext(TaxpayerProfile? p, int module) {
        if (p == null) {
            return;
        }
        rfc.Text = p.Rfc;
        year.SelectedItem = p.Year;
        month.SelectedIndex = p.Month - 1;
        // Equals compares the option's value and the boxed module by value, so an option whose
        // value is 3 matches module 3.
        regime.SelectedItem = regime.Items.Cast<FiscalUi.Option>()
            .FirstOrDefault(o => Equals(o.Value, module));
    }

    /// <summary>
    /// Runs the same steps as the conversion button's handler.
    /// </summary>
    private async void StartConvert() {
        if (Navigate != null) {
            await Navigate(-1, null, false);
        }
    }

    /// <summary>
    /// Same label-above-input layout and automation id as the local Field in the constructor, but
    /// internal and static, so other types in the assembly can call it.
    /// </summary>
    internal static StackPanel Field(string label, Control input, string id) {
        var panel = new StackPanel {
            Children = {
                    new TextBlock {
                        Text = label,
                        Margin = new Thickness(0, 7, 0, 3)
                    },
                    input
                }
        };
        AutomationProperties.SetAutomationId(input, id);
        return panel;
    }

    /// <summary>
    /// Runs the same steps as the create button's handler: build, validate, navigate, then clear or
    /// show the error.
    /// </summary>
    private async void Continue() {
        try {
            var module = (int)((FiscalUi.Option)regime.SelectedItem).Value;
            var profile = new TaxpayerProfile(rfc.Text.Trim().ToUpperInvariant(),
                module is 0 or 2 ? TaxpayerKind.PersonaMoral : TaxpayerKind.PersonaFisica,
                (int)year.SelectedItem!, (int)((FiscalUi.Option)month.SelectedItem).Value);
            string? reason = profile.Validate();
            if (reason != null) {
                throw new ArgumentException(reason);
            }

            if (Navigate != null) {
                await Navigate(module, profile, false);
            }

            error.Text = "";
        }
        catch (Exception x) {
            error.Text = FiscalUi.Error(x);
        }
    }
    /// <summary>
    /// Runs the same steps as the open button's handler, with the error shown in the same text
    /// block.
    /// </summary>
    private async void Open() {
        try {
            if (Navigate != null) {
                await Navigate((int)((FiscalUi.Option)regime.SelectedItem).Value, null, true);
            }
        }
        catch (Exception x) {
            error.Text = FiscalUi.Error(x);
        }
    }
}
