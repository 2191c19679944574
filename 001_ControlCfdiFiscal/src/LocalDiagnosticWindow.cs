/*
 * Runs the local diagnostic on a background thread from a small window, lists each check's result,
 * and lets the user save the last report as JSON. The cancellation field doubles as the "run in
 * progress" flag: RunAsync creates and clears it, Save refuses while it is set, and Closing uses
 * it to postpone closing. When the window is closed mid-run, the close is held back, the run is
 * cancelled, and RunAsync's finally block closes the window once the work has stopped.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

internal sealed class LocalDiagnosticWindow : Window
{
	private readonly Button run = new() { Content = "Comprobar ahora", Padding = new Thickness(16, 9, 16, 9) };
	private readonly Button save = new() { Content = "Guardar diagnóstico", IsEnabled = false, Padding = new Thickness(16, 9, 16, 9) };
	private readonly TextBlock status = new() { Text = "Pulsa Comprobar ahora para iniciar.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 12) };
	private readonly StackPanel results = new();
	/// <summary>
	/// Non-null only while RunAsync is running.
	/// </summary>
	private CancellationTokenSource cancellation;
	/// <summary>
	/// Last completed report; Save needs it, and it is cleared at the start of each run so a failed
	/// run leaves nothing to save.
	/// </summary>
	private LocalDiagnosticReport report;
	/// <summary>
	/// Set when the user tried to close during a run, so the window closes as soon as the run ends.
	/// </summary>
	private bool closeAfter;

	internal LocalDiagnosticWindow()
	{
		Title = "Comprobación local del importador";
		AdaptiveWindowLayout.Configure(this, 720, 560, 480, 360);
		// A window built in code has no name scope of its own, and RegisterName needs one to
		// register the buttons and status text under these names.
		NameScope.SetNameScope(this, new NameScope());
		var root = new StackPanel { Margin = new Thickness(24) };
		var scroller = new ScrollViewer
		{
			Content = root,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Background = System.Windows.Media.Brushes.White
		};
		RegisterName("RunLocalDiagnostic", run);
		RegisterName("SaveLocalDiagnostic", save);
		RegisterName("LocalDiagnosticStatus", status);
		Content = scroller;
		root.Children.Add(new TextBlock { Text = "Comprobar el programa en esta PC", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
		root.Children.Add(new TextBlock { Text = "Revisa archivos temporales, cifrado de Windows y generación del Excel con datos ficticios. No lee tus CFDI ni tu e.firma y no se conecta al SAT.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) });
		var actions = new WrapPanel();
		actions.Children.Add(run);
		actions.Children.Add(save);
		root.Children.Add(actions);
		root.Children.Add(status);
		root.Children.Add(results);
		root.Children.Add(new TextBlock { Text = "El diagnóstico incluye versión del programa, Windows, arquitectura, .NET y resultados de estas pruebas. Puedes guardarlo para revisarlo o compartirlo tú mismo. No incluye nombres de usuario, rutas de archivos, certificados, contraseñas ni datos fiscales.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 12), Foreground = System.Windows.Media.Brushes.DimGray });
		root.Children.Add(new TextBlock { Text = "Un resultado correcto no comprueba la conexión al SAT ni la apertura del reporte en tu versión de Excel. Esas pruebas se realizan por separado.", TextWrapping = TextWrapping.Wrap });
		run.Click += async (_, _) => await RunAsync();
		save.Click += (_, _) => Save();
		// Cancelling the close keeps the window alive while the background run winds down;
		// RunAsync's second Close call goes through because cancellation is null by then.
		Closing += (_, e) => { if (cancellation != null) { e.Cancel = true; closeAfter = true; cancellation.Cancel(); status.Text = "Terminando la comprobación local…"; } };
	}

	internal async Task RunAsync()
	{
		// Ignores clicks while a run is already in progress.
		if (cancellation != null) return;
		cancellation = new CancellationTokenSource();
		var token = cancellation.Token;
		// Save stays disabled until Display succeeds; run is re-enabled in finally whatever the
		// outcome.
		run.IsEnabled = save.IsEnabled = false;
		report = null;
		results.Children.Clear();
		status.Text = "Comprobando el programa con datos ficticios…";
		try
		{
			// The await resumes on the window's thread, so Display can update controls directly; a
			// token already cancelled before the task starts surfaces as
			// OperationCanceledException.
			report = await Task.Run(() => LocalImporterDiagnostic.Run(token), token);
			Display(report);
		}
		catch (OperationCanceledException)
		{
			status.Text = "Comprobación detenida.";
		}
		catch (Exception)
		{
			// Any other failure leaves report null and Save disabled.
			status.Text = "No se pudo terminar la comprobación. No se generó un diagnóstico completo.";
		}
		finally
		{
			// Clearing the field before Close matters: the Closing handler checks it, and a
			// non-null value would cancel the close again.
			cancellation.Dispose();
			cancellation = null;
			run.IsEnabled = true;
			if (closeAfter) Close();
		}
	}

	/// <summary>
	/// Can also be called directly with a prepared report; it replaces the list, sets the status
	/// from Passed, and enables saving.
	/// </summary>
	internal void Display(LocalDiagnosticReport value)
	{
		report = value;
		results.Children.Clear();
		status.Text = value.Passed
			? "Las tres comprobaciones locales terminaron correctamente."
			: "Hay comprobaciones que requieren atención. Guarda el diagnóstico para revisar los códigos.";
		foreach (var check in value.Checks)
		{
			results.Children.Add(new TextBlock
			{
				Text = (check.Passed ? "Correcto · " : "Revisar · ") + check.Check,
				TextWrapping = TextWrapping.Wrap,
				FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 14, 0, 5),
				Foreground = check.Passed ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed
			});
			// Each check adds two lines: a green or red heading with its name, then the detail
			// text and its code.
			results.Children.Add(new TextBlock { Text = check.Detail + "\nCódigo: " + check.Code, TextWrapping = TextWrapping.Wrap });
		}
		save.IsEnabled = true;
	}

	private void Save()
	{
		// Nothing to save without a completed report, or while a new run is underway.
		if (report == null || cancellation != null) return;
		var picker = new Microsoft.Win32.SaveFileDialog
		{
			Title = "Guardar diagnóstico con un nombre nuevo",
			Filter = "Diagnóstico del importador|*.json",
			DefaultExt = ".json",
			FileName = "Diagnostico-Importador-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json",
			OverwritePrompt = false
		};
		if (picker.ShowDialog(this) != true) return;
		// Only these four exception types are reported in the status line; any other exception
		// from SaveNew propagates to the caller.
		try
		{
			LocalImporterDiagnostic.SaveNew(report, picker.FileName);
			status.Text = "Diagnóstico guardado. No se ha enviado a ningún servicio.";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
		{
			status.Text = "No se pudo guardar. Elige otro nombre o una carpeta con permiso de escritura; el archivo anterior se conserva.";
		}
	}
}
