/*
 * Sets up a shared visual theme for WPF views built in code: color brushes, two attached
 * properties, and implicit Button, TextBox and TextBlock styles that Apply stores in an owner's
 * resources. Money and Placeholder set the attached properties on a TextBox, and the TextBox
 * template built in Apply reads them back to draw a leading prefix and a gray hint. Apply must
 * therefore run on an ancestor of those text boxes, or the prefix and hint never appear. Label,
 * Button and TextButton create ready-styled controls, and FormatMoney produces the matching text
 * for amounts.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using static System.Windows.Controls.Control;
using static System.Windows.FrameworkElement;
using static System.Windows.UIElement;

namespace ControlCfdiFiscal;

static class CalculatorTheme
{
	/// <summary>
	/// Shared frozen-in-place brushes built once from hex strings by B; ConvertFromString throws on
	/// a malformed string, so a bad entry fails when the class is first used.
	/// </summary>
	public static readonly Brush Brand = B("#0F6B5C"), Dark = B("#0A4F44"), Ink = B("#183C33"), Quiet = B("#60716B"), Line = B("#DBE4E0"), InputLine = B("#B8C8C1"), Panel = B("#F2F7F4"), Tint = B("#E5F1ED"), Missing = B("#FFF3F1"), Error = B("#AC332D");
	static Brush B(string s) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
	/// <summary>
	/// Attached string read by the TextBox template in Apply; an empty value (the default) makes
	/// the template collapse the prefix block entirely.
	/// </summary>
	public static readonly DependencyProperty PrefixProperty = DependencyProperty.RegisterAttached("Prefix", typeof(string), typeof(CalculatorTheme), new PropertyMetadata(""));
	/// <summary>
	/// Attached hint text shown by the template only while the TextBox's Text is empty.
	/// </summary>
	public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(CalculatorTheme), new PropertyMetadata(""));
	/// <summary>
	/// Turns a TextBox into an amount field: optional "$" prefix, hint text, tabular digits so
	/// columns of numbers line up, and a paste filter that strips dollar signs. These local values
	/// take precedence over the style setters in Apply, so the padding here wins over the style's
	/// 8/8.
	/// </summary>
	public static void Money(TextBox e, bool prefix = false, string placeholder = "0.00") {
		e.SetValue(PrefixProperty, prefix ? "$" : "");
		e.SetValue(PlaceholderProperty, placeholder);
		e.Padding = prefix ? new Thickness(6, 0, 13, 0) : new Thickness(8, 0, 8, 0);
		Typography.SetNumeralAlignment(e, FontNumeralAlignment.Tabular);
		// Only Unicode text containing '$' is rewritten; for example a pasted " $1,250.00 "
		// becomes "1,250.00", while text without '$' or non-text data pastes unchanged.
		DataObject.AddPastingHandler(e, (_, args) => {
			if (!args.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;
			var text = args.DataObject.GetData(DataFormats.UnicodeText) as string;
			if (text != null && text.Contains('$')) {
				args.DataObject = new DataObject(DataFormats.UnicodeText, text.Replace("$", "").Trim());
				args.FormatToApply = DataFormats.UnicodeText;
			}
		});
	}
	/// <summary>
	/// Sets only the hint and digit alignment; unlike Money it changes no prefix or padding and
	/// adds no paste filter.
	/// </summary>
	public static void Placeholder(TextBox e, string value) {
		e.SetValue(PlaceholderProperty, value);
		Typography.SetNumeralAlignment(e, FontNumeralAlignment.Tabular);
	}
	/// <summary>
	/// Always shows at least two decimals and up to six, with es-MX grouping: 1234.5m gives
	/// "1,234.50", and 2.125m gives "2.125".
	/// </summary>
	public static string FormatMoney(decimal value) => value.ToString("#,##0.00####", CultureInfo.GetCultureInfo("es-MX"));
	/// <summary>
	/// Binds a template element to the templated control: a string path names a property of that
	/// control, while a DependencyProperty (used for the attached Prefix and Placeholder) becomes a
	/// property path object. The TemplatedParent source means this is only meaningful inside a
	/// ControlTemplate.
	/// </summary>
	static void Bind(FrameworkElementFactory f, DependencyProperty p, object path) => f.SetBinding(p, new Binding { Path = path is string s ? new PropertyPath(s) : new PropertyPath(path), RelativeSource = RelativeSource.TemplatedParent });
	/// <summary>
	/// Registers implicit styles keyed by type, so every Button, TextBox and TextBlock below owner
	/// picks them up unless it sets its own Style. Calling it again replaces the earlier entries.
	/// </summary>
	public static void Apply(FrameworkElement owner) {
		if (owner is Control root) root.FontFamily = new FontFamily("Segoe UI");
		var button = new Style(typeof(Button));
		button.Setters.Add(new Setter(FontSizeProperty, 12.0)); button.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold)); button.Setters.Add(new Setter(PaddingProperty, new Thickness(11,0,11,0))); button.Setters.Add(new Setter(MinHeightProperty,31.0));
		button.Setters.Add(new Setter(BackgroundProperty, Brushes.White)); button.Setters.Add(new Setter(ForegroundProperty, Brand)); button.Setters.Add(new Setter(BorderBrushProperty, Line)); button.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
		// The template replaces the default button chrome with a rounded Border whose colors and
		// thickness follow the button's own properties, so per-button values like those set in
		// Button(...) still show.
		var buttonTemplate = new ControlTemplate(typeof(Button));
		var buttonBorder = new FrameworkElementFactory(typeof(Border));
		buttonBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
		Bind(buttonBorder, Border.BackgroundProperty, "Background"); Bind(buttonBorder, Border.BorderBrushProperty, "BorderBrush"); Bind(buttonBorder, Border.BorderThicknessProperty, "BorderThickness");
		var buttonPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
		// Padding becomes the presenter's margin, because a custom template only honors Padding
		// where it binds it.
		Bind(buttonPresenter, MarginProperty, "Padding"); buttonPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); buttonPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
		buttonBorder.AppendChild(buttonPresenter); buttonTemplate.VisualTree = buttonBorder;
		button.Setters.Add(new Setter(TemplateProperty, buttonTemplate));
		owner.Resources[typeof(Button)] = button;
		var input = new Style(typeof(TextBox));
		input.Setters.Add(new Setter(FontSizeProperty, 14.0)); input.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold)); input.Setters.Add(new Setter(PaddingProperty, new Thickness(8,0,8,0))); input.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
		input.Setters.Add(new Setter(BackgroundProperty, Brushes.White)); input.Setters.Add(new Setter(ForegroundProperty, Ink)); input.Setters.Add(new Setter(BorderBrushProperty, InputLine)); input.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
		var textTemplate = new ControlTemplate(typeof(TextBox));
		var textBorder = new FrameworkElementFactory(typeof(Border));
		textBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
		Bind(textBorder, Border.BackgroundProperty, "Background"); Bind(textBorder, Border.BorderBrushProperty, "BorderBrush"); Bind(textBorder, Border.BorderThicknessProperty, "BorderThickness");
		var dock = new FrameworkElementFactory(typeof(DockPanel));
		dock.SetValue(DockPanel.LastChildFillProperty, true);
		// Named so the trigger below can target it; docked left so the text area fills the
		// remaining width.
		var prefix = new FrameworkElementFactory(typeof(TextBlock), "MoneyPrefix");
		Bind(prefix, TextBlock.TextProperty, PrefixProperty);
		prefix.SetValue(TextBlock.FontSizeProperty, 16.0); prefix.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal); prefix.SetValue(TextBlock.ForegroundProperty, B("#70847A")); prefix.SetValue(MarginProperty, new Thickness(14,0,0,0)); prefix.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); prefix.SetValue(DockPanel.DockProperty, Dock.Left);
		dock.AppendChild(prefix);
		var content = new FrameworkElementFactory(typeof(Grid));
		// The hint sits in the same Grid cell as the text host, overlapping it; it shares the
		// TextBox's Padding and FontSize so it lines up with typed text, and it ignores hit
		// testing so clicks reach the editor.
		var placeholder = new FrameworkElementFactory(typeof(TextBlock), "PlaceholderText");
		Bind(placeholder, TextBlock.TextProperty, PlaceholderProperty); Bind(placeholder, MarginProperty, "Padding"); Bind(placeholder, TextBlock.FontSizeProperty, "FontSize");
		placeholder.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal); placeholder.SetValue(TextBlock.ForegroundProperty, B("#8E9D97")); placeholder.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right); placeholder.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); placeholder.SetValue(IsHitTestVisibleProperty, false); placeholder.SetValue(VisibilityProperty, Visibility.Collapsed);
		content.AppendChild(placeholder);
		// TextBox requires an element named PART_ContentHost to host its editable text; renaming
		// it leaves the box with nowhere to show text.
		var scroller = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
		Bind(scroller, MarginProperty, "Padding"); scroller.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
		content.AppendChild(scroller);
		dock.AppendChild(content);
		textBorder.AppendChild(dock); textTemplate.VisualTree = textBorder;
		// Text is compared to the empty string, so the hint shows only while nothing is typed.
		var emptyTrigger = new Trigger { Property = TextBox.TextProperty, Value = "" };
		emptyTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "PlaceholderText"));
		// Plain text boxes keep the default empty Prefix, so this removes the prefix block and its
		// 14-unit left margin from them.
		var notPrefixed = new Trigger { Property = PrefixProperty, Value = "" }; notPrefixed.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "MoneyPrefix"));
		textTemplate.Triggers.Add(emptyTrigger); textTemplate.Triggers.Add(notPrefixed);
		input.Setters.Add(new Setter(TemplateProperty, textTemplate));
		owner.Resources[typeof(TextBox)] = input;
		var block = new Style(typeof(TextBlock));
		block.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
		owner.Resources[typeof(TextBlock)] = block;
	}
	public static TextBlock Label(string text,double size=15,bool bold=false)=>new(){Text=text,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Foreground=Ink,TextWrapping=TextWrapping.Wrap};
	/// <summary>
	/// Primary buttons are taller and filled with Brand; the rest keep the white outlined look.
	/// These are local values, so they override the implicit style's colors and height.
	/// </summary>
	public static Button Button(string text,Action action,bool primary=false){var b=new Button{Content=text,MinHeight=primary?43:31,FontSize=primary?14:12,Margin=new Thickness(0,0,8,8),HorizontalAlignment=HorizontalAlignment.Left,Background=primary?Brand:Brushes.White,Foreground=primary?Brushes.White:Brand,BorderBrush=primary?Brand:Line};b.Click+=(_,_)=>action();return b;}
		/// <summary>
		/// Reuses Button for the click wiring, then flattens it into an 18-high underlined link
		/// with no border, padding or background; the TextBlock content carries its own color and
		/// size.
		/// </summary>
		public static Button TextButton(string text,Action action){var b=Button(text,action,false);b.MinHeight=18;b.Height=18;b.FontSize=10;b.Padding=new Thickness(0);b.BorderThickness=new Thickness(0);b.Background=Brushes.Transparent;b.Margin=new Thickness(0);b.Content=new TextBlock{Text=text,Foreground=Brand,TextDecorations=TextDecorations.Underline,FontSize=10,FontWeight=FontWeights.SemiBold};return b;}
}
