using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>
/// Code-built pieces shared by the regime views (612, 625, 606, RESICO, PM 601) and the start page.
/// </summary>
internal static class FiscalUi
{
    /// <summary>A list entry: Value is what is stored, Text what the user sees.</summary>
    internal sealed record Option(object Value, string Text)
    {
        public override string ToString() => Text;
    }

    private const string IdentityTable = "Identidad del reporte";
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    private static readonly Dictionary<string, string> Choices = new()
    {
        ["Unknown"] = "Sin definir", ["Monthly"] = "Mensual", ["Quarterly"] = "Trimestral",
        ["ActualReviewed"] = "Deducciones reales revisadas", ["Optional35PlusPredial"] = "Deducción opcional 35 % más predial",
        ["Provisional"] = "Pagos provisionales", ["Definitive"] = "Pago definitivo", ["General"] = "Régimen general"
    };

    internal static Button Button(string text, Action action, string? id = null)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 4), MinHeight = 28 };
        button.Click += (_, _) => action();
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    internal static string Error(Exception error) => ImporterFailure.Describe(error);

    /// <summary>Counts of one import batch by result, e.g. "Importado: 3 · Duplicado: 1".</summary>
    internal static string Summary(IEnumerable<ImportOutcome> outcomes)
    {
        var counts = outcomes.GroupBy(o => o.Status).Select(g => g.Key + ": " + g.Count()).ToArray();
        return counts.Length == 0 ? "Sin archivos nuevos" : string.Join(" · ", counts);
    }

    /// <summary>Readable text for a property name: "CashEventKey" gives "Cash event key".</summary>
    internal static string Label(string name)
    {
        var words = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        return words.Length == 0 ? words : words[..1] + words[1..].ToLowerInvariant();
    }

    /// <summary>Spanish text for an option stored by its enum name; unknown names fall back to Label.</summary>
    internal static string Choice(string value) => Choices.GetValueOrDefault(value) ?? Label(value);

    /// <summary>Read-only, selectable text in its own window, so long details can be copied.</summary>
    internal static void Details(Window? owner, string title, string text)
    {
        var window = new Window { Title = title, Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        AdaptiveWindowLayout.Configure(window, 760, 560, 420, 300);
        var root = new DockPanel { Margin = new Thickness(10) };
        var close = Button("Cerrar", window.Close);
        close.HorizontalAlignment = HorizontalAlignment.Right; DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        root.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        window.ShowDialog();
    }

    /// <summary>Read-only grid with the given properties as columns, in that order; lists show comma-separated.</summary>
    internal static DataGrid Grid(IEnumerable items, string[] columns)
    {
        var grid = new DataGrid { ItemsSource = items, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 5, 0, 5) };
        foreach (var column in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = Label(column), Binding = new Binding(column) { Mode = BindingMode.OneWay, Converter = ListText.Instance } });
        return grid;
    }

    /// <summary>
    /// A tab control whose pages are chosen from the navigation combo instead of a row of tab
    /// headers; the combo follows the pages as the view adds, clears or selects them.
    /// </summary>
    internal static TabControl ContentTabs(ComboBox navigation)
    {
        var tabs = new TabControl { ItemContainerStyle = new Style(typeof(TabItem)) { Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) } } };
        AutomationProperties.SetName(navigation, "Sección");
        ((INotifyCollectionChanged)tabs.Items).CollectionChanged += (_, _) =>
        {
            navigation.ItemsSource = tabs.Items.Cast<TabItem>().Select(t => t.Header?.ToString()).ToArray();
            navigation.SelectedIndex = tabs.SelectedIndex;
        };
        navigation.SelectionChanged += (_, _) => { if (navigation.SelectedIndex >= 0) tabs.SelectedIndex = navigation.SelectedIndex; };
        tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == tabs) navigation.SelectedIndex = tabs.SelectedIndex; };
        return tabs;
    }

    /// <summary>
    /// Edits the simple public properties of value (or only fields, in that order). Properties in
    /// choices are picked from their options, lists of them with several picks; readOnly ones are
    /// shown disabled. Nothing is written unless every field parses; true when the user accepted.
    /// </summary>
    internal static bool Edit(Window? owner, string title, object value, IEnumerable<string>? fields,
        Dictionary<string, IEnumerable<Option>> choices, HashSet<string>? readOnly)
    {
        var type = value.GetType();
        var properties = (fields?.Select(f => type.GetProperty(f)).OfType<PropertyInfo>() ?? type.GetProperties()
                .Where(p => p.Name is not ("OriginalXml" or "Document" or "Taxpayer")))
            .Where(p => p.CanRead && p.CanWrite && Editable(p.PropertyType)).ToArray();
        var window = new Window { Title = title, Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        AdaptiveWindowLayout.Configure(window, 620, 640, 420, 320);
        var form = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var readers = new List<(PropertyInfo Property, Func<object?> Read)>();
        foreach (var property in properties)
        {
            var current = property.GetValue(value);
            var list = property.PropertyType == typeof(string[]) || property.PropertyType == typeof(List<string>);
            var core = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var options = choices.GetValueOrDefault(property.Name)?.ToArray()
                ?? (core.IsEnum ? Enum.GetValues(core).Cast<object>().Select(v => new Option(v, Choice(v.ToString()!))).ToArray() : null);
            FrameworkElement input; Func<object?> read;
            if (options is not null && list)
            {
                var box = new ListBox { ItemsSource = options, SelectionMode = SelectionMode.Multiple, MaxHeight = 160 };
                var chosen = ((IEnumerable<string>?)current ?? []).ToHashSet();
                foreach (var option in options.Where(o => chosen.Contains(o.Value?.ToString() ?? ""))) box.SelectedItems.Add(option);
                input = box; read = () => Parse(string.Join(",", box.SelectedItems.Cast<Option>().Select(o => o.Value)), property.PropertyType);
            }
            else if (options is not null)
            {
                var box = new ComboBox { ItemsSource = options, SelectedItem = options.FirstOrDefault(o => Equals(o.Value?.ToString(), current?.ToString())) };
                input = box; read = () => box.SelectedItem is Option o ? o.Value : current;
            }
            else if (core == typeof(bool))
            {
                var box = new CheckBox { Content = Label(property.Name), IsThreeState = core != property.PropertyType, IsChecked = (bool?)current };
                input = box; read = () => property.PropertyType == typeof(bool) ? box.IsChecked == true : box.IsChecked;
            }
            else
            {
                var box = new TextBox { Text = Text(current), TextWrapping = TextWrapping.Wrap, AcceptsReturn = property.PropertyType == typeof(string) };
                input = box; read = () => Parse(box.Text, property.PropertyType);
            }
            input.IsEnabled = readOnly?.Contains(property.Name) != true;
            input.Margin = new Thickness(0, 0, 0, 8);
            AutomationProperties.SetName(input, Label(property.Name));
            if (input is not CheckBox) form.Children.Add(new TextBlock { Text = Label(property.Name), Margin = new Thickness(0, 4, 0, 2) });
            form.Children.Add(input);
            if (input.IsEnabled) readers.Add((property, read));
        }
        var root = new DockPanel { Margin = new Thickness(12) };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkRed };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button("Aceptar", () =>
        {
            try
            {
                var values = readers.Select(r => (r.Property, Value: r.Read())).ToArray();
                foreach (var (property, parsed) in values) property.SetValue(value, parsed);
                window.DialogResult = true;
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or InvalidCastException)
            { error.Text = "Revisa los datos capturados: " + exception.Message; }
        }));
        buttons.Children.Add(Button("Cancelar", () => window.DialogResult = false));
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        DockPanel.SetDock(error, Dock.Bottom); root.Children.Add(error);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        return window.ShowDialog() == true;
    }

    private static bool Editable(Type type)
    {
        var core = Nullable.GetUnderlyingType(type) ?? type;
        return core.IsPrimitive || core.IsEnum || core == typeof(string) || core == typeof(decimal) || core == typeof(DateTime)
            || core == typeof(DateOnly) || core == typeof(string[]) || core == typeof(List<string>);
    }

    private static string Text(object? value) => value switch
    {
        null => "",
        DateTime date => date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        IEnumerable<string> list => string.Join(", ", list),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>Empty text is null for nullable values and "" for strings; lists are comma-separated.</summary>
    private static object? Parse(string text, Type type)
    {
        text = text.Trim();
        var core = Nullable.GetUnderlyingType(type);
        if (type == typeof(string)) return text;
        if (type == typeof(string[]) || type == typeof(List<string>))
        {
            var items = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return type == typeof(string[]) ? items : items.ToList();
        }
        if (text.Length == 0 && core is not null) return null;
        var target = core ?? type;
        if (target == typeof(DateTime)) return DateTime.Parse(text, Mx);
        if (target == typeof(DateOnly)) return DateOnly.Parse(text, Mx);
        return Convert.ChangeType(text, target, Mx);
    }

    /// <summary>
    /// Writes through a new temporary file beside the target, which replaces the target only once
    /// complete; a failed write leaves any earlier file as it was.
    /// </summary>
    internal static void ExportFile(string path, string extension, Action<Stream> write)
    {
        if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Extensión destino debe ser " + extension);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) write(stream);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Asks for a new capture file, suggested as stem_yyyyMMdd_HHmmss plus the extension, without
    /// an overwrite prompt (the capture stores write new files); "" when cancelled.
    /// </summary>
    internal static string NewCapturePath(Window owner, string title, string filter, string extension, string stem)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = filter, DefaultExt = extension, OverwritePrompt = false,
            FileName = stem + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : "";
    }

    internal static void OpenFolder(string? path)
    {
        var folder = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
        if (folder is null || !Directory.Exists(folder)) throw new InvalidOperationException("Todavía no hay un archivo guardado o exportado cuya carpeta abrir.");
        Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + folder + "\""));
    }

    /// <summary>Shown before the first save of a view; false when the user cancels the save.</summary>
    internal static bool RecoveryNotice(Window? owner)
    {
        const string text = "El trabajo se guarda cifrado para esta cuenta de Windows en este equipo. Copiar el archivo no garantiza abrirlo en otro equipo ni después de perder el perfil de Windows. Conserva los XML originales y las versiones anteriores; Excel y PDF son reportes sin cifrar, no un expediente recuperable.\n\n¿Guardar la nueva versión?";
        const string caption = "Guardado y recuperación local";
        var answer = owner is null
            ? MessageBox.Show(text, caption, MessageBoxButton.OKCancel, MessageBoxImage.Information)
            : MessageBox.Show(owner, text, caption, MessageBoxButton.OKCancel, MessageBoxImage.Information);
        return answer == MessageBoxResult.OK;
    }

    /// <summary>
    /// Puts the identity table (RFC, period, rules, time, fingerprint) first, replacing an earlier
    /// one, so every export carries what result it came from.
    /// </summary>
    internal static IReadOnlyList<Pm601ReportTable> IdentifyTables(IReadOnlyList<Pm601ReportTable> tables, string rfc, string period,
        string rules, DateTimeOffset generatedUtc, string fingerprint) =>
        [new Pm601ReportTable(IdentityTable, [
            ["Campo", "Información"], ["RFC", rfc], ["Periodo", period], ["Reglas", rules],
            ["Generado (UTC)", generatedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)], ["Huella", fingerprint]]),
         .. tables.Where(t => t.Name != IdentityTable)];

    /// <summary>
    /// SHA-256 of the table names and cells, leaving out the identity table so identifying a result
    /// does not change its fingerprint. Uppercase hex, as Convert.ToHexString gives.
    /// </summary>
    internal static string ReportFingerprint(IReadOnlyList<Pm601ReportTable> tables) => Convert.ToHexString(SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(tables.Where(t => t.Name != IdentityTable).Select(t => new { t.Name, Rows = t.CopyRows() }))));

    private sealed class ListText : IValueConverter
    {
        internal static readonly ListText Instance = new();
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is IEnumerable list and not string ? string.Join(", ", list.Cast<object>()) : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
