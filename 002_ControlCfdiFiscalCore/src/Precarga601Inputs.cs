namespace ControlCfdiFiscal.Core;

/// <summary>
/// Datos preliminares capturados o precargados para el cálculo 601.
/// </summary>
public sealed record Precarga601Inputs(
    decimal? NominalAcumulado,
    decimal? Coeficiente,
    int? EjercicioCoeficiente,
    string? FuenteCoeficiente,
    decimal? PtuPagada,
    decimal? AnticiposSocios,
    decimal? Perdidas,
    decimal? PagosAnteriores,
    decimal? IsrArt54,
    decimal? OtrosCreditos,
    decimal? AjusteIvaAcreditable,
    decimal? OtrosCargosIva,
    decimal? OtrosCreditosIva,
    string? Sustento,
    bool Revisado,
    bool SinNomina)
{
    /// <summary>Revisión de ISR, si se indicó.</summary>
    public bool? RevisadoIsr { get; init; }

    /// <summary>Revisión de IVA, si se indicó.</summary>
    public bool? RevisadoIva { get; init; }

    /// <summary>Revisión de nómina, si se indicó.</summary>
    public bool? RevisadoNomina { get; init; }

    /// <summary>No hay IVA trasladado en el periodo.</summary>
    public bool SinIvaTrasladado { get; init; }

    /// <summary>No hay IVA acreditable en el periodo.</summary>
    public bool SinIvaAcreditable { get; init; }

    /// <summary>No hay retención de IVA de clientes.</summary>
    public bool SinRetencionIvaClientes { get; init; }

    /// <summary>No hay retención de IVA a proveedores.</summary>
    public bool SinRetencionIvaProveedores { get; init; }

    /// <summary>Nominal acumulado obtenido de los XML.</summary>
    public decimal? NominalXml { get; init; }

    /// <summary>Descripción del origen del nominal.</summary>
    public string NominalOrigen { get; init; } = "Captura manual V27";

    /// <summary>Ajustes de ingresos capturados.</summary>
    public IReadOnlyList<Pre601IncomeAdjustment> AjustesIngresos { get; init; } = [];

    /// <summary>Anulaciones de ajustes de ingresos.</summary>
    public IReadOnlyList<Pre601AdjustmentVoid> AnulacionesAjustes { get; init; } = [];

    /// <summary>Historial de capturas.</summary>
    public IReadOnlyList<Pre601CaptureEvent> HistorialCapturas { get; init; } = [];

    /// <summary>El ISR usa el XML sin ajustes.</summary>
    public bool UsarIsrXmlSinAjustes { get; init; }

    /// <summary>Origen del modo de captura del ISR.</summary>
    public string ModoIsrOrigen { get; init; } = "";

    /// <summary>Se conserva la revisión manual del ISR.</summary>
    public bool RevisionManualIsrConservada { get; init; }

    /// <summary>Se conserva la confirmación de ingresos.</summary>
    public bool ConfirmacionIngresosConservada { get; init; }

    /// <summary>Nominal manual conservado.</summary>
    public decimal? NominalManualConservado { get; init; }

    /// <summary>Capturas de ISR conservadas.</summary>
    public IReadOnlyDictionary<string, string> CapturasIsrConservadas { get; init; } =
        new Dictionary<string, string>();

    /// <summary>El IVA usa el XML sin ajustes.</summary>
    public bool UsarIvaXmlSinAjustes { get; init; }

    /// <summary>Origen del modo de captura del IVA.</summary>
    public string ModoIvaOrigen { get; init; } = "";

    /// <summary>Se conserva la revisión manual del IVA.</summary>
    public bool RevisionManualIvaConservada { get; init; }

    /// <summary>Capturas de IVA conservadas.</summary>
    public IReadOnlyDictionary<string, string> CapturasIvaConservadas { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Ediciones por concepto.</summary>
    public IReadOnlyDictionary<string, Pre601ConceptEdit> ConceptEdits { get; init; } =
        new Dictionary<string, Pre601ConceptEdit>();

    /// <summary>La nómina se toma de los XML.</summary>
    public bool PayrollXmlMode { get; init; } = true;

    /// <summary>Descripción del origen del ingreso de meses previos.</summary>
    public string PriorIncomeSource { get; init; } = "";

    /// <summary>Ingreso de los meses previos del ejercicio.</summary>
    public decimal? PriorIncome { get; init; }

    /// <summary>Ingreso del mes obtenido de los XML.</summary>
    public decimal? MonthIncomeXml { get; init; }

    /// <summary>Ingreso efectivo del mes.</summary>
    public decimal? MonthIncomeEffective { get; init; }

    /// <summary>Ajuste del ingreso del mes.</summary>
    public decimal? MonthIncomeAdjustment { get; init; }
}
