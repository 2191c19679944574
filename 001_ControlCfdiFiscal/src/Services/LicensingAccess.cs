/*
 * Decides whether the user may start single-RFC work, batch work or PDF/print output, checking the
 * paid annual license first and falling back to a local trial ledger only when no clock problem
 * was reported. Each gate reads the time once and passes that same instant to Paid and to the
 * trial store, so both decisions see one moment. The Ensure methods show message boxes and return
 * false on refusal, the Can methods answer silently, and the Require methods throw
 * InvalidOperationException instead. Inside a QA session the trial and paid-clock stores are
 * rooted under the session's store folder. ShowStatus summarizes the state in a small dialog that
 * can also activate the trial, show the device code and import a license file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Licensing;
using Microsoft.Win32;

namespace ControlCfdiFiscal.Services;

internal static partial class LicensingAccess
{
    /// <summary>
    /// Returned through PublicKeyPem; the license-file button refuses to open its picker while this
    /// text is empty.
    /// </summary>
    private const string IssuerPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhM3d2cuWOJcpUdgBbu8AYP0D1Gjr\ndxY83q3tYedIs89NaMbMUiRk0E0LiX5wQG5rMkvrmJJ5OCdb3SOPrtWHrA==\n-----END PUBLIC KEY-----\n";

    private const string TrialLabel = "Demo";
    /// <summary>
    /// Placed under the local application data folder, so the license path is resolved per Windows
    /// user.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlCfdiFiscal", "Licensing", "annual.cfilicense");
    private static DateTimeOffset UtcNow() => DateTimeOffset.UtcNow;
    private static string PublicKeyPem() => IssuerPublicKeyPem;
    private static string CurrentLicensePath() => LicensePath;
    private static string CurrentDeviceCode() => DeviceCode();
    /// <summary>
    /// No is the default button, so pressing Enter declines the trial.
    /// </summary>
    private static bool AskTrial(System.Windows.Window owner) =>
        System.Windows.MessageBox.Show(owner, "¿Activar la prueba de 7 días en esta computadora?",
            "Control CFDI Integral", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
    private static void Tell(System.Windows.Window owner, string message,
        System.Windows.MessageBoxImage icon = System.Windows.MessageBoxImage.Information) =>
        System.Windows.MessageBox.Show(owner, message, "Control CFDI Integral",
            System.Windows.MessageBoxButton.OK, icon);
    /// <summary>
    /// Outside a QA session the constructor receives null instead of a path.
    /// </summary>
    private static TrialLedgerStore TrialStore() => new(LocalQaSession.Current is { } session ? Path.Combine(session.StoreRoot, "trial.cft") : null);
    private static PaidClockStore PaidStore() => new(LocalQaSession.Current is { } session ? Path.Combine(session.StoreRoot, "PaidClock") : null);
    /// <summary>
    /// Only these two results count as clock problems, and every gate stops on them before the
    /// trial ledger is consulted.
    /// </summary>
    private static bool PaidClockIssue(LicenseResult result) => result is LicenseResult.ClockRollback or LicenseResult.LocalClockStateInvalid;
    private static string PaidClockMessage(LicenseResult result) => result == LicenseResult.ClockRollback
        ? "El reloj de Windows retrocedió más de cinco minutos. Revisa la fecha y hora antes de continuar; tus archivos anteriores siguen disponibles."
        : "No se pudo leer el reloj protegido de la licencia. Conserva el archivo para soporte; tus archivos anteriores siguen disponibles.";

    /// <summary>
    /// The optional RFC is normalized first, so a malformed RFC is reported before any license or
    /// trial state is read or written. Any of the listed I/O, crypto or argument exceptions from
    /// the trial store become a warning and false, so an unreadable ledger never admits work.
    /// </summary>
    internal static bool EnsureWork(System.Windows.Window owner, string? confirmedRfc = null)
    {
        try { if (confirmedRfc is not null) confirmedRfc = TrialPolicy.NormalizeRfc(confirmedRfc); }
        catch (ArgumentException ex) { Tell(owner, ex.Message, System.Windows.MessageBoxImage.Warning); return false; }
        var now = UtcNow();
        var paid = Paid(now);
        if (paid.Result == LicenseResult.Valid) return true;
        if (PaidClockIssue(paid.Result)) { Tell(owner, PaidClockMessage(paid.Result), System.Windows.MessageBoxImage.Warning); return false; }
        try
        {
            var store = TrialStore();
            // A missing ledger is the only case that prompts; if the user declines, nothing is
            // activated and false is returned.
            if (store.Read() is null)
            {
                if (!AskTrial(owner)) return false;
                store.Activate(now);
            }
            // Without an RFC the store only observes the time; with one, BeginTaxpayerWork records
            // it against the trial's RFC limit.
            var decision = confirmedRfc is null ? store.Observe(now) : store.BeginTaxpayerWork(confirmedRfc, now);
            return Admit(owner, decision.Result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
        {
            Tell(owner, "No se pudo comprobar la demo local. No se inició el trabajo. " + ex.Message, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// RFCs are normalized and then de-duplicated with ordinal comparison, so entries that
    /// normalize to the same text count once; for example 12 entries containing 3 repeats become 9
    /// distinct RFCs and pass the 1-to-10 range, while an empty list is rejected with the same
    /// message.
    /// </summary>
    internal static bool EnsureBatch(System.Windows.Window owner, IEnumerable<string> confirmedRfcs)
    {
        string[] rfcs;
        try
        {
            rfcs = confirmedRfcs.Select(TrialPolicy.NormalizeRfc).Distinct(StringComparer.Ordinal).ToArray();
            if (rfcs.Length is < 1 or > 10) throw new ArgumentException("Elige entre uno y diez RFC válidos.");
        }
        catch (ArgumentException ex) { Tell(owner, ex.Message, System.Windows.MessageBoxImage.Warning); return false; }
        var now = UtcNow();
        var paid = Paid(now);
        if (paid.Result == LicenseResult.Valid) return true;
        if (PaidClockIssue(paid.Result)) { Tell(owner, PaidClockMessage(paid.Result), System.Windows.MessageBoxImage.Warning); return false; }
        try
        {
            var store = TrialStore();
            if (store.Read() is null)
            {
                if (!AskTrial(owner)) return false;
                store.Activate(now);
            }
            // The whole batch goes to the store in one call rather than one RFC at a time.
            return Admit(owner, store.BeginTaxpayerBatch(rfcs, now).Result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
        {
            Tell(owner, "No se pudo comprobar la demo local. No se inició el lote. " + ex.Message, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// PDF and printing never fall back to the trial: without a Valid paid result the answer is
    /// always false.
    /// </summary>
    internal static bool EnsurePdfOrPrint(System.Windows.Window owner)
    {
        var paid = Paid(UtcNow());
        if (paid.Result == LicenseResult.Valid) return true;
        if (PaidClockIssue(paid.Result)) { Tell(owner, PaidClockMessage(paid.Result), System.Windows.MessageBoxImage.Warning); return false; }
        Tell(owner, "PDF e impresión disponibles con licencia anual.");
        return false;
    }

    /// <summary>
    /// Evaluates Paid on every read; nothing is cached here.
    /// </summary>
    internal static bool HasPaidLicense => Paid(UtcNow()).Result == LicenseResult.Valid;

    /// <summary>
    /// True only for a paid license, or for an RFC already recorded in the ledger while the trial
    /// still checks as Allowed. It never activates the trial or adds an RFC, and listed exceptions
    /// yield false.
    /// </summary>
    internal static bool CanContinueWithoutPrompt(string confirmedRfc)
    {
        try
        {
            var rfc = TrialPolicy.NormalizeRfc(confirmedRfc);
            var now = UtcNow();
            var paid = Paid(now);
            if (paid.Result == LicenseResult.Valid) return true;
            if (PaidClockIssue(paid.Result)) return false;
            var trial = TrialStore().Read();
            return trial is not null && trial.UsedTaxpayerRfcs.Contains(rfc, StringComparer.Ordinal)
                && TrialPolicy.Check(trial, now).Result == TrialResult.Allowed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same as the RFC variant but accepts any existing ledger that TrialPolicy.Check allows.
    /// </summary>
    internal static bool CanContinueGenericWithoutPrompt()
    {
        try
        {
            var now = UtcNow();
            var paid = Paid(now);
            if (paid.Result == LicenseResult.Valid) return true;
            if (PaidClockIssue(paid.Result)) return false;
            var trial = TrialStore().Read();
            return trial is not null && TrialPolicy.Check(trial, now).Result == TrialResult.Allowed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throwing counterpart of EnsurePdfOrPrint for callers without a window; the message
    /// distinguishes a clock problem from a missing license.
    /// </summary>
    internal static void RequirePdfOrPrint()
    {
        var paid = Paid(UtcNow());
        if (paid.Result != LicenseResult.Valid)
            throw new InvalidOperationException(PaidClockIssue(paid.Result)
                ? PaidClockMessage(paid.Result)
                : "PDF e impresión disponibles con licencia anual.");
    }

    /// <summary>
    /// Never prompts or activates the trial, so without a ledger the outcome depends entirely on
    /// BeginTaxpayerWork. Normalization and store exceptions are not caught here.
    /// </summary>
    internal static void RequireWork(string confirmedRfc)
    {
        var rfc = TrialPolicy.NormalizeRfc(confirmedRfc);
        var now = UtcNow();
        var paid = Paid(now);
        if (paid.Result == LicenseResult.Valid) return;
        if (PaidClockIssue(paid.Result)) throw new InvalidOperationException(PaidClockMessage(paid.Result));
        var decision = TrialStore().BeginTaxpayerWork(rfc, now);
        if (decision.Result == TrialResult.Allowed) return;
        // Any result other than Expired or TaxpayerLimitReached falls to the clock-rollback
        // message.
        var message = decision.Result switch
        {
            TrialResult.Expired => "La prueba terminó. Tus archivos exportados siguen disponibles.",
            TrialResult.TaxpayerLimitReached => "La prueba permite 5 RFC distintos en total.",
            _ => "El reloj de esta computadora retrocedió. Revisa la fecha antes de continuar.",
        };
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Maps a trial refusal to an informational message; like RequireWork, any unlisted result is
    /// reported as a clock rollback.
    /// </summary>
    private static bool Admit(System.Windows.Window owner, TrialResult result)
    {
        if (result == TrialResult.Allowed) return true;
        var message = result switch
        {
            TrialResult.Expired => "La prueba terminó. Tus archivos exportados siguen disponibles.",
            TrialResult.TaxpayerLimitReached => "La prueba permite trabajar con 5 RFC distintos en total. Quitar uno de una lista no libera cupo.",
            _ => "El reloj de esta computadora retrocedió. Revisa la fecha antes de continuar.",
        };
        Tell(owner, message);
        return false;
    }

    internal static void ShowStatus(System.Windows.Window owner)
    {
        string status;
        try
        {
            var now = UtcNow();
            var paid = Paid(now);
            // Payload is dereferenced only after a Valid result.
            if (paid.Result == LicenseResult.Valid)
                status = "Licencia vigente hasta " + paid.Payload!.ExpiresUtc.ToLocalTime().ToString("dd/MM/yyyy") + ".";
            else if (PaidClockIssue(paid.Result)) status = PaidClockMessage(paid.Result);
            else
            {
                var trial = TrialStore().Read();
                // The shown expiry is ActivatedUtc plus TrialPolicy.Duration, converted to local
                // time; the RFC count is the length of the ledger's used list.
                status = trial is null ? "Prueba sin activar."
                    : TrialPolicy.Check(trial, now).Result != TrialResult.Allowed
                    ? $"La prueba terminó. Tus archivos exportados siguen disponibles. {trial.UsedTaxpayerRfcs.Length} de 5 RFC usados."
                    : $"Demo: vence {trial.ActivatedUtc.Add(TrialPolicy.Duration).ToLocalTime():dd/MM/yyyy HH:mm} · {trial.UsedTaxpayerRfcs.Length} de 5 RFC usados.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // On a read failure the dialog still opens, showing this text instead of a status.
            status = "No se pudo leer el estado local de la demo. Conserva sus archivos para revisión.";
        }
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = status, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 12) });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Control CFDI Integral\nTu asistente fiscal para descargar, calcular y generar reportes.",
            TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 12)
        });
        var buttons = new System.Windows.Controls.WrapPanel(); panel.Children.Add(buttons);
        var dialog = new System.Windows.Window { Title = "Demo y licencia", Owner = owner, Width = 430, Height = 240, MinWidth = 380, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Content = panel };
        // Local helper that appends a button to the wrap panel and wires its click to the given
        // action.
        void add(string caption, Action action)
        {
            var button = new System.Windows.Controls.Button { Content = caption, Padding = new System.Windows.Thickness(8, 4, 8, 4), Margin = new System.Windows.Thickness(0, 0, 8, 6) };
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }
        // The status dialog is closed before EnsureWork so that its prompts are owned by the main
        // window; called without an RFC, it only observes the time.
        add("Activar prueba", () => { dialog.Close(); EnsureWork(owner); });
        // DeviceCode throws InvalidOperationException when the machine identifier can't be read;
        // registry access can also raise SecurityException, and both are shown as a warning.
        add("Ver código de equipo", () => { try { System.Windows.MessageBox.Show(dialog, DeviceCode(), "Código de equipo"); } catch (Exception ex) when (ex is System.Security.SecurityException or InvalidOperationException) { System.Windows.MessageBox.Show(dialog, ex.Message, "Código de equipo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); } });
        add("Abrir archivo de licencia", () =>
        {
            if (PublicKeyPem().Length == 0) { Tell(dialog, "La emisión comercial aún no está configurada.", System.Windows.MessageBoxImage.Warning); return; }
            var open = new OpenFileDialog { Title = "Abrir archivo de licencia", Filter = "Licencia Control CFDI (*.cfilicense)|*.cfilicense|Todos los archivos (*.*)|*.*", CheckFileExists = true, Multiselect = false };
            if (open.ShowDialog(dialog) != true) return;
            try
            {
                // The dialog closes only on Valid, so after any other result the user can pick
                // another file.
                var result = ImportLicenseFile(open.FileName);
                var message = result switch
                {
                    LicenseResult.Valid => "Licencia activada para esta computadora.",
                    LicenseResult.WrongComputer => "La licencia pertenece a otra computadora.",
                    LicenseResult.NotStarted => "La licencia todavía no inicia.",
                    LicenseResult.Expired => "La licencia ya venció.",
                    LicenseResult.ClockRollback => PaidClockMessage(result),
                    LicenseResult.LocalClockStateInvalid => PaidClockMessage(result),
                    _ => "Archivo de licencia inválido o firma no reconocida.",
                };
                Tell(dialog, message, result == LicenseResult.Valid ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                if (result == LicenseResult.Valid) dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException or System.Security.SecurityException)
            {
                Tell(dialog, "No se pudo instalar la licencia. Revisa el archivo y el permiso de escritura.", System.Windows.MessageBoxImage.Warning);
            }
        });
        dialog.ShowDialog();
    }

    /// <summary>
    /// Reads MachineGuid from the local machine registry, reformats it in canonical hyphenated
    /// lowercase form so brace or case variations give the same code, prefixes a fixed label,
    /// hashes with SHA-256 and returns 64 uppercase hex characters. A missing key or value makes
    /// TryParse fail and throws.
    /// </summary>
    internal static string DeviceCode()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
        if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var machineGuid))
            throw new InvalidOperationException("No se pudo obtener el código de esta instalación Windows.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal.Device.v1|" + machineGuid.ToString("D"))));
    }
}
