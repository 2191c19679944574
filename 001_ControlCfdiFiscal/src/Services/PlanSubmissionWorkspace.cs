/*
 * Builds a local workspace for one SAT download plan. It loads the encrypted plan and turns the
 * plan's RFC and period into a one-month mass-download request. It also places an attempt journal
 * inside a folder named after the plan's id under a root directory. CreateSession refuses plans
 * whose access mode is not "EfirmaWebService". Otherwise it checks the folder path, creates the
 * folder, checks the path again, and gives the request context, the sender delegate and the
 * journal to the new session.
 */
using System.IO;

namespace ControlCfdiFiscal.Services;

/// <summary>Espacio local asociado exactamente al plan y al servicio autorizado.</summary>
internal sealed class PlanSubmissionWorkspace
{
    private readonly string folder;
    private readonly bool servicePlan;

    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "ControlCfdiFiscal",
        "IntentosSAT");

    internal ControlCfdiFiscal.Core.SatMassDownloadRequest Context { get; }
    internal SubmissionAttemptJournal Journal { get; }

    private PlanSubmissionWorkspace(
        ControlCfdiFiscal.Core.SatDownloadPlan plan,
        ControlCfdiFiscal.Core.SatDownloadDirection direction,
        ControlCfdiFiscal.Core.SatRequestedDocumentState state,
        string root)
    {
        // Period is read as four year digits, one separator and then the month, so "2024-03" gives
        // 2024 and 3. A shorter or non-numeric period throws here.
        var year = int.Parse(plan.Period[..4],
            System.Globalization.CultureInfo.InvariantCulture);
        var month = int.Parse(plan.Period[5..],
            System.Globalization.CultureInfo.InvariantCulture);
        Context = ControlCfdiFiscal.Core.SatMassDownloadRequest.ForMonth(
            new ControlCfdiFiscal.Core.TaxpayerProfile(
                plan.Rfc,
                plan.Rfc.Length == 13
                    ? ControlCfdiFiscal.Core.TaxpayerKind.PersonaFisica
                    : ControlCfdiFiscal.Core.TaxpayerKind.PersonaMoral,
                year,
                month),
            direction,
            state);
        // The "N" format yields 32 hex digits without hyphens, so each plan gets its own subfolder
        // under the absolute root.
        folder = Path.Combine(Path.GetFullPath(root),
            plan.LocalPlanId.ToString("N"));
        // Each direction/state pair gets its own journal file in the plan folder. Building the
        // journal here does not create the folder; CreateSession does that.
        Journal = new SubmissionAttemptJournal(
            Path.Combine(folder, direction + "_" + state + ".cfi"));
        servicePlan = plan.AccessMode == "EfirmaWebService";
    }

    internal static PlanSubmissionWorkspace Open(
        string encryptedPlan,
        ControlCfdiFiscal.Core.SatDownloadDirection direction,
        ControlCfdiFiscal.Core.SatRequestedDocumentState
            state = ControlCfdiFiscal.Core.SatRequestedDocumentState.Todos,
        string? testRoot = null)
    {
        var plan = new EncryptedSatPlanStore().Load(encryptedPlan);
        // A non-null testRoot replaces the per-user LocalApplicationData root.
        return new(plan, direction, state, testRoot ?? DefaultRoot);
    }

    internal ExperimentalSubmissionSession CreateSession(
        Func<ControlCfdiFiscal.Core.SatMassDownloadRequest,
            CancellationToken,
            Task<
                ExperimentalExchangeResult<
                    ExperimentalSubmission>>> send)
    {
        ArgumentNullException.ThrowIfNull(send);
        if (!servicePlan)
        {
            throw new InvalidOperationException(
                "Un plan de portal asistido no autoriza el servicio web.");
        }

        // The path is checked as it stood before creation and again once the directory exists.
        SubmissionStoragePath.Check(folder);
        Directory.CreateDirectory(folder);
        SubmissionStoragePath.Check(folder);
        return new(Context, send, Journal);
    }

    public override string ToString() =>
        "Espacio de intento local por plan (ruta e identidad omitidas)";
}
