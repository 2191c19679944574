/*
 * Decides how the WPF application starts and ends. A "--verify-launch" argument writes a small
 * JSON record of the running process to a file under the Temp folder and exits without opening a
 * window. Otherwise, when LocalQaSession.Start accepts the arguments, a lease scoped to that
 * session is taken and the QA session drives the importer window. In every other case a named app
 * mutex is created, a running setup is detected by its own named mutex, and a per-user lease is
 * required before the window opens. OnExit releases the lease and mutex that OnStartup stored in
 * fields and, in a QA session, writes an exit record.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public partial class App : Application
{
    /// <summary>
    /// Holds the lease for the life of the process. OnExit disposes it, or OnStartup's catch does
    /// if the window fails to open; null means no lease is held.
    /// </summary>
    private ApplicationInstanceLease? instanceLease;
    /// <summary>
    /// Created without taking ownership. The named object exists for as long as this handle stays
    /// open.
    /// </summary>
    private Mutex? installerMarker;
    protected override void OnStartup(StartupEventArgs e)
    {
        // Verification mode runs before any other startup step, so it takes no lease, creates no
        // mutex and does no font or branding setup.
        if (e.Args.FirstOrDefault() == "--verify-launch")
        {
            try
            {
                // Requires exactly two arguments, the flag and the destination path. Any other
                // count throws, and the catch below turns that into exit code 4.
                if (e.Args.Length != 2)
                    throw new ArgumentException("Launch verification requires a Temp JSON destination.");
                string path = Path.GetFullPath(e.Args[1]);
                // Ends the root with a single separator so the prefix check cannot match a sibling
                // folder such as "TempX" when the root is "Temp".
                string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!path.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(path) != ".json")
                    throw new ArgumentException("Launch verification stays in Temp.");
                // Walks up from the destination's folder while the parents stay under Temp. The
                // comparison drops the trailing separator so Temp itself is checked. Any junction
                // or symbolic link (a reparse point) rejects the path.
                for (var parent = Directory.GetParent(path); parent is not null
                     && parent.FullName.StartsWith(tempRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
                     parent = parent.Parent)
                {
                    if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new ArgumentException("Redirected launch destination.");
                }
                using FileStream stream = new(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.Read);
                // The stream above uses FileMode.CreateNew, so an existing file is never
                // overwritten; the IOException goes to the catch. "exited" is true because no
                // MainWindow is created in this mode.
                System.Text.Json.JsonSerializer.Serialize(stream, new
                {
                    version = SatIndividualSessionTrace.AppVersion,
                    pid = Environment.ProcessId,
                    process = Environment.ProcessPath,
                    assembly = typeof(App).Assembly.Location,
                    initializedWpf = true,
                    exited = MainWindow is null,
                    at = DateTimeOffset.UtcNow
                });
                Shutdown(0);
            }
            catch (Exception)
            {
                // Any failure, including a rejected path or an existing file, gives exit code 4
                // instead of 0.
                Shutdown(4);
            }
            return;
        }

        try
        {
            CarlitoPdfFontResolver.Ensure();
            OfficeBranding.Register();
            // The QA path uses a lease scoped to the session instead of the per-user lease, and it
            // never creates the app mutex.
            if (LocalQaSession.Start(e.Args))
            {
                instanceLease = ApplicationInstanceLease.TryAcquireScope(
                    LocalQaSession.Current!.Scope);
                if (instanceLease is null)
                {
                    Shutdown(3);
                    return;
                }
                base.OnStartup(e);
                MainWindow = new ImporterWindow();
                LocalQaSession.Position(MainWindow);
                MainWindow.Show();
                // Queues Run on the dispatcher so it starts after OnStartup returns. The returned
                // operation is discarded.
                _ = MainWindow.Dispatcher.BeginInvoke(new Action(async () =>
                    await LocalQaSession.Current!.Run(MainWindow)));
                return;
            }
            // The app mutex is created before setup is checked. If setup is found, the mutex is
            // disposed again and startup stops with exit code 3.
            installerMarker = new Mutex(false, @"Local\ImportadorCFDI.App.v1");
            if (Mutex.TryOpenExisting(@"Local\ImportadorCFDI.Setup.v1",
                    out Mutex? setupMarker))
            {
                setupMarker.Dispose();
                System.Windows.MessageBox.Show(
                    "Espera a que termine la instalación y vuelve a abrir el importador.",
                    "Instalación en curso");
                installerMarker.Dispose();
                installerMarker = null;
                Shutdown(3);
                return;
            }
            // Returns null when the lease is unavailable; that case is handled after the catch.
            instanceLease = ApplicationInstanceLease.TryAcquireCurrentUser();
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or SecurityException
            or WaitHandleCannotBeOpenedException or IOException
            or InvalidOperationException)
        {
            // Only these exception types become exit code 2 with a warning; any other type
            // propagates out of OnStartup.
            System.Windows.MessageBox.Show(
                "No se pudo comprobar si otra instancia está abierta. Por seguridad no se abrirán expedientes. Cierra otras instancias y vuelve a intentar.",
                "No se pudo iniciar", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(2);
            return;
        }
        if (instanceLease is null)
        {
            System.Windows.MessageBox.Show(
                "Hay otra versión del importador o de Control CFDI Fiscal abierta, o un cambio de versión en curso. Cierra la ventana anterior cuando termine su trabajo y vuelve a abrir el importador. Los trabajos guardados se conservan.",
                "Inicio temporalmente bloqueado", MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(3);
            return;
        }
        try
        {
            base.OnStartup(e);
            // An abandoned previous owner only produces a warning; startup continues normally.
            if (instanceLease.PreviousOwnerAbandoned)
                System.Windows.MessageBox.Show(
                    "Se detectó un bloqueo de una operación anterior que terminó sin liberarlo. No se recuperaron ni modificaron expedientes automáticamente. Revisa tu último guardado antes de continuar.",
                    "Revisar cierre anterior", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            MainWindow = new ImporterWindow();
            MainWindow.Show();
        }
        catch
        {
            // If base startup, the window constructor or Show throws, the lease is released before
            // rethrowing, so a failed start does not keep it held.
            instanceLease.Dispose();
            instanceLease = null;
            throw;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The finally block releases the lease and the mutex even when base.OnExit throws.
        try { base.OnExit(e); }
        finally
        {
            instanceLease?.Dispose();
            instanceLease = null;
            installerMarker?.Dispose();
            installerMarker = null;
            // In a QA session the exit code is written to native-exit.json in the session root,
            // after the lease and mutex have already been released.
            if (LocalQaSession.Current is { } qa)
            {
                File.WriteAllText(
                    Path.Combine(qa.Root, "native-exit.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        exitCode = e.ApplicationExitCode,
                        at = DateTimeOffset.UtcNow,
                        gracefulEvent = true
                    }));
            }
        }
    }
}
