using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.ViewModels;

/// <param name="Number">Month number.</param>
/// <param name="Name">Month display name.</param>
public sealed record MonthChoice(int Number, string Name);

/// <summary>Grid row that combines a document and its profile.</summary>
/// <param name="Entry">Imported document.</param>
/// <param name="Profile">Active profile.</param>
public sealed record DocumentRow(ImportedDocument Entry, TaxpayerProfile Profile)
{
    /// <summary>UUID.</summary>
    public string Uuid => Entry.Document.Uuid;

    /// <summary>File name.</summary>
    public string FileName => Entry.FileName;

    /// <summary>Received/Issued.</summary>
    public string Direction => Entry.Document.Direction(Profile);

    /// <summary>Type.</summary>
    public string Type => Entry.Document.TypeLabel;

    /// <summary>Date.</summary>
    public DateTime Date => Entry.Document.IssuedAt;

    /// <summary>Currency.</summary>
    public string Currency => Entry.Document.Currency;

    /// <summary>Total.</summary>
    public decimal Total => Entry.Document.Total;

    /// <summary>Review.</summary>
    public string Review => Entry.Review.ToString();

    /// <summary>Incidences.</summary>
    public string Incidences => Entry.Findings.Count == 0 ? "Sin incidencias básicas" : $"{Entry.Findings.Count} por revisar";
}
