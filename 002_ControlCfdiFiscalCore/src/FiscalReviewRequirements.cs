/*
 * Builds a fixed review checklist for a proposed treatment and month, with no evaluation or
 * approval. For always returns five base requirements and adds review windows depending on the
 * treatment: the cumulative ISR window for ISR treatments and NoIncluir, or the monthly VAT window
 * for VAT treatments. It then adds at most one treatment-specific requirement. Describe rebuilds
 * the plan from the proposal's profile year and month and formats it as text, putting a
 * history-only warning first when the proposal is no longer pending.
 */
using System.Globalization;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>Representa FiscalReviewPlan.</summary>
public sealed record FiscalReviewPlan(
	string Version,
	IReadOnlyList<FiscalReviewWindow> Windows,
	IReadOnlyList<FiscalReviewRequirement> Requirements)
{
	/// <summary>Representa ReadyForTaxCalculation value.</summary>
	public bool ReadyForTaxCalculation => false;
}

/// <summary>Provee valores de FiscalReviewRequirements.</summary>
public static class FiscalReviewRequirements
{
	/// <summary>Identifica Version.</summary>
	public const string Version = "PF_GENERAL_2026_REVISION_20260922_1";

	/// <summary>Identifica IsrSource.</summary>
	public const string IsrSource = "https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf";

	/// <summary>Identifica VatSource.</summary>
	public const string VatSource = "https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf";

	/// <summary>Devuelve For.</summary>
	/// <param name="year">Valor año.</param>
	/// <param name="month">Valor mes.</param>
	/// <param name="treatment">Valor treatment.</param>
	public static FiscalReviewPlan For(int year, int month, ProposedFiscalTreatment treatment)
	{
		// The year check here is the only one on the Describe path, since Describe checks the kind
		// and regime but not the year.
		if (year != 2026 || month is <1 or >12 ||
				!Enum.IsDefined(treatment))
			throw new ArgumentException(
				"Requisitos limitados a propuestas PF general 2026 y mes válido; " +
					"no validan pertenencia al régimen.");
		DateOnly first = new(year, month, 1);
		// This is the last calendar day of the month: for month 2, first is 2026-02-01 and last is
		// 2026-03-01 less a day, which is 2026-02-28.
		DateOnly last = first.AddMonths(1).AddDays(-1);
		// Windows start empty; a treatment outside both coverage groups would get none.
		var windows = new List<FiscalReviewWindow>();
		var requirements = new List<FiscalReviewRequirement>
		{
			new("ALC-01", "Acreditar régimen, obligaciones y actividad aplicables; no " +
					"basta RFC, XML o consentimiento. Revisar vigencia normativa y " +
					"supuestos especiales.", "Alcance del producto; matriz normativa " +
					"incompleta"),
			new("EVI-01", "Revisar evidencia, relación factura/REP, parcialidad, " +
					"duplicados, cambios y estatus SAT. Un vínculo confirmado no es " +
					"aprobación fiscal.", "Control documental del producto"),
			new("BAS-01", "Documentar desglose por concepto, base e impuesto y ajustes. " +
					"El importe bruto observado no se transfiere ni se divide por una " +
					"tasa supuesta.", "Control del motor: bases pendientes"),
			new("MON-01", "Conservar MXN/USD/EUR separados. Para moneda extranjera, " +
					"fundamentar fecha, fuente y regla de conversión antes de calcular.",
					"Control del motor: conversión fiscal no implementada"),
			new("APR-01", "Obtener revisión fiscal independiente y una decisión " +
					"versionada sobre fuentes completas. Esta lista no certifica " +
					"cumplimiento ni permite aprobar.",
					"Puerta de aceptación del producto")
		};
		// NoIncluir is grouped with the ISR treatments so that an exclusion is also reviewed
		// against the cumulative ISR period.
		bool isrCoverage = treatment is ProposedFiscalTreatment.IngresoIsr or
				ProposedFiscalTreatment.DeduccionIsr or
				ProposedFiscalTreatment.NoIncluir;
		if (isrCoverage)
		{
			// The cumulative window always starts on the first of January and ends on the last day
			// of the selected month, so month 4 spans four calendar months.
			windows.Add(new("ISR provisional acumulado", new DateOnly(year, 1, 1),
					last, "LISR 106"));
			requirements.Add(new("ISR-ACUM", "Revisar ingresos y deducciones desde " +
					"enero hasta el mes seleccionado; un expediente mensual no acredita " +
					"el acumulado. Conciliar pagos previos, retenciones, PTU y pérdidas " +
					"aplicables.", "LISR 106; cobertura del producto pendiente"));
		}
		if (treatment is ProposedFiscalTreatment.IvaTrasladado or
				ProposedFiscalTreatment.IvaAcreditable or
				ProposedFiscalTreatment.IvaRetenido)
		{
			// VAT covers only the selected month, from its first to its last day.
			windows.Add(new("IVA mensual ordinario", first, last,
					"LIVA 5-D; revisar excepciones"));
			requirements.Add(new("IVA-MES", "Revisar el mes calendario de IVA y separar " +
					"ajustes/saldos de otros periodos. No tratarlo como acumulado ISR ni " +
					"asumir cobertura completa del mes.",
					"LIVA 5-D; alcance ordinario"));
		}
		// IvaRetenido has no case, so it ends with the five base requirements plus IVA-MES.
		switch (treatment)
		{
			case ProposedFiscalTreatment.IngresoIsr:
				requirements.Add(new("ISR-COBRO", "Fundamentar percepción efectiva y " +
						"naturaleza del ingreso; no usar automáticamente fecha de emisión " +
						"o PUE.", "LISR 102"));
				break;
			case ProposedFiscalTreatment.DeduccionIsr:
				requirements.Add(new("ISR-DEDUCCION", "Revisar concepto autorizado, " +
						"requisitos, indispensabilidad y pago; distinguir inversiones de " +
						"gasto y evitar doble deducción.", "LISR 103, 104 y 105"));
				break;
			case ProposedFiscalTreatment.IvaTrasladado:
				requirements.Add(new("IVA-COBRO", "Revisar cobro efectivo, acto, base y " +
						"tasa aplicables, además de ajustes; no inferirlos del importe " +
						"bruto.", "LIVA 1-B y revisión particular del acto"));
				break;
			case ProposedFiscalTreatment.IvaAcreditable:
				requirements.Add(new("IVA-ACREDITAMIENTO", "Revisar procedencia, IVA " +
						"separado, pago, destino/proporción y, si hubo IVA retenido, " +
						"entero y periodo de acreditamiento. Pagar no basta.",
						"LIVA 5, incluidas fracciones I a V"));
				break;
			case ProposedFiscalTreatment.NoIncluir:
				requirements.Add(new("EXC-01", "Fundamentar por separado el efecto en " +
						"ISR e IVA. No incluir es una hipótesis, no equivale a exento, " +
						"no objeto, cancelado o importe cero.",
						"Control del producto: exclusión sin aprobación"));
				break;
		}
		// The plan exposes read-only wrappers over the lists built here.
		return new(Version, windows.AsReadOnly(), requirements.AsReadOnly());
	}

	/// <summary>Describe Describe.</summary>
	/// <param name="view">Valor view.</param>
	public static string Describe(FiscalProposalView view)
	{
		ArgumentNullException.ThrowIfNull(view);
		// A view without a proposal is rejected before its profile is read.
		FiscalProposal proposal = view.Proposal ?? throw new ArgumentException("Propuesta requerida.");
		// The regime text compared here equals FiscalProposalLedger.Regime, so only ledger
		// proposals pass.
		if (proposal.SourceProfile is null ||
				proposal.SourceProfile.Kind != TaxpayerKind.PersonaFisica ||
				proposal.Regime != "PF_GENERAL_2026" ||
				!Enum.IsDefined(view.State))
			throw new ArgumentException("Propuesta fuera del alcance de requisitos PF general.");
		// The period comes from the proposal's stored profile, not from its payment date.
		FiscalReviewPlan plan = For(proposal.SourceProfile.Year,
			proposal.SourceProfile.Month, proposal.Treatment);
		var text = new StringBuilder("REQUISITOS FISCALES PENDIENTES · NO EVALÚA " +
				"CUMPLIMIENTO NI APRUEBA\n");
		text.AppendLine($"Matriz de revisión {plan.Version}. Alcance inicial, no " +
				"catálogo normativo completo.");
		// Any state other than PendienteDeRevisionFiscal keeps the requirements only as history,
		// and this warning comes before the windows.
		if (view.State != FiscalProposalState.PendienteDeRevisionFiscal)
			text.AppendLine("Propuesta anulada o con evidencia cambiada: requisitos sólo " +
					"históricos; no habilitan revisión aprobatoria ni reactivan evidencia.");
		// Windows are printed before requirements, with ISO dates formatted independently of the
		// current culture.
		foreach (FiscalReviewWindow window in plan.Windows)
			text.AppendLine($"Ventana requerida, NO cobertura acreditada: {window.Obligation} · " +
					$"{window.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} a " +
					$"{window.Through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · " +
					$"{window.Reference}.");
		// Every requirement prints the same fixed pending state.
		foreach (FiscalReviewRequirement requirement in plan.Requirements)
			text.AppendLine($"{requirement.Code} · {requirement.State}: " +
					$"{requirement.Instruction} [{requirement.Reference}]");
		// The source references are appended after every requirement, whatever the proposal's
		// state.
		text.AppendLine("Fuentes consultadas 22/09/2026; referencias para revisión, no " +
				"certificación normativa integral:");
		text.AppendLine(IsrSource);
		text.AppendLine(VatSource);
		return text.ToString();
	}
}
