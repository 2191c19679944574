/*
 * Compares one captured working-paper amount with one captured filed-declaration amount for a
 * single scope. Malformed input throws, but problems with the evidence itself come back as a
 * result state. Compare validates everything first, then splits the items by role and runs its
 * checks in a fixed order, where the first check that fails sets the state. Only when every check
 * passes does it compute declaration minus working paper. The result record turns that state into
 * a user message and fixed flags.
 */
namespace ControlCfdiFiscal.Core;

public sealed record AccountingComparisonResult(
    AccountingComparisonState State,
    AccountingComparisonScope? Scope,
    AccountingAmountEvidence? WorkingPaper,
    AccountingAmountEvidence? Declaration,
    decimal? Difference)
{
    public const string RuleVersion = "DOCUMENTARY_COMPARISON_1";

    /// <summary>
    /// True only for the two states reached after the subtraction succeeded, which are the only
    /// results that carry a Difference.
    /// </summary>
    public bool Comparable => State is AccountingComparisonState.CapturedAmountsMatch or AccountingComparisonState.CapturedAmountsDiffer;
    /// <summary>
    /// Constant false for every state, so even matching amounts never mark the result as ready for
    /// a tax calculation.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
    public bool DeclarationVerifiedWithSat => false;

    /// <summary>
    /// Any state value outside the listed cases, such as an integer cast to the enum, throws
    /// instead of producing a message.
    /// </summary>
    public string Message => State switch
    {
        AccountingComparisonState.MissingEvidence => "Falta papel de trabajo o declaración; no equivale a cero.",
        AccountingComparisonState.AmbiguousEvidence => "Hay varias fuentes candidatas. Selecciona explícitamente la versión; no se elige por fecha o nombre.",
        AccountingComparisonState.ScopeMismatch => "No coinciden contribuyente, ejercicio, intervalo, obligación, concepto o moneda.",
        AccountingComparisonState.MissingAmount => "Falta un importe capturado; no se sustituye por cero.",
        AccountingComparisonState.UnconfirmedCapture => "La lectura de los importes requiere confirmación contra sus fuentes.",
        AccountingComparisonState.DependenciesPending => "Hay vínculos, fórmulas o dependencias de origen pendientes de comprobar.",
        AccountingComparisonState.SourceChanged => "La huella observada no coincide con la usada al capturar. Revisa nuevamente la fuente.",
        AccountingComparisonState.SameSource => "Ambas capturas señalan el mismo archivo; falta evidencia independiente.",
        AccountingComparisonState.AmountOutOfRange => "La diferencia excede el intervalo decimal admitido.",
        AccountingComparisonState.CapturedAmountsMatch => "Coinciden los importes capturados. No acredita corrección fiscal, presentación ni pago.",
        AccountingComparisonState.CapturedAmountsDiffer => "Los importes capturados difieren. Diferencia = declaración menos papel de trabajo; sin redondeo ni tolerancia fiscal.",
        _ => throw new InvalidOperationException("Estado documental desconocido."),
    };
}

public static class WorkingPaperDeclarationComparison
{
    /// <summary>
    /// Null arguments and malformed items throw, while evidence problems become states. Check order
    /// matters: with two working papers and no declaration, the state is AmbiguousEvidence, not
    /// MissingEvidence.
    /// </summary>
    public static AccountingComparisonResult Compare(AccountingComparisonScope scope, IReadOnlyList<AccountingAmountEvidence> evidence)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(evidence);
        scope.Validate();
        var items = evidence.ToArray();
        // One invalid item throws before any state is produced. Items with a defined role other
        // than the two compared roles pass validation and are then ignored.
        foreach (var item in items) Validate(item);
        var papers = items.Where(x => x.Role == AccountingEvidenceRole.WorkingPaper).ToArray();
        var declarations = items.Where(x => x.Role == AccountingEvidenceRole.FiledDeclaration).ToArray();
        // A side with zero or several candidates is left null, so an ambiguous result carries only
        // the sides that had exactly one item.
        var paper = papers.Length == 1 ? papers[0] : null;
        var declaration = declarations.Length == 1 ? declarations[0] : null;
        if (papers.Length > 1 || declarations.Length > 1) return New(AccountingComparisonState.AmbiguousEvidence, scope, paper, declaration);
        if (paper is null || declaration is null) return New(AccountingComparisonState.MissingEvidence, scope, paper, declaration);
        if (paper.Scope != scope || declaration.Scope != scope) return New(AccountingComparisonState.ScopeMismatch, scope, paper, declaration);
        // The hash stored with each capture must equal the hash observed now; both were already
        // checked to be 64 hex characters.
        if (!SameHash(paper.SourceSha256, paper.ObservedSha256) || !SameHash(declaration.SourceSha256, declaration.ObservedSha256))
            return New(AccountingComparisonState.SourceChanged, scope, paper, declaration);
        // Runs only after drift is ruled out: two captures of the same file report SameSource even
        // if their amounts differ.
        if (SameHash(paper.SourceSha256, declaration.SourceSha256)) return New(AccountingComparisonState.SameSource, scope, paper, declaration);
        if (!paper.CaptureConfirmed || !declaration.CaptureConfirmed) return New(AccountingComparisonState.UnconfirmedCapture, scope, paper, declaration);
        if (paper.HasUnresolvedDependencies || declaration.HasUnresolvedDependencies)
            return New(AccountingComparisonState.DependenciesPending, scope, paper, declaration);
        // A null amount is reported as a state and is never replaced by zero.
        if (paper.Amount is null || declaration.Amount is null) return New(AccountingComparisonState.MissingAmount, scope, paper, declaration);
        decimal difference;
        // A positive result means the declaration is higher: declaration 1500.00 and paper 1200.00
        // give 300.00. Decimal equality ignores scale, so 1.0 and 1.00 match. With
        // decimal.MaxValue minus -1 the subtraction overflows, giving AmountOutOfRange.
        try { difference = declaration.Amount.Value - paper.Amount.Value; }
        catch (OverflowException) { return New(AccountingComparisonState.AmountOutOfRange, scope, paper, declaration); }
        return New(difference == 0m ? AccountingComparisonState.CapturedAmountsMatch : AccountingComparisonState.CapturedAmountsDiffer, scope, paper, declaration, difference);
    }

    /// <summary>
    /// Case-insensitive, so uppercase and lowercase hex forms of one digest compare equal.
    /// </summary>
    private static bool SameHash(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts exactly 64 ASCII hex characters; a null value fails the pattern.
    /// </summary>
    private static bool IsHash(string value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Requires 1 to 240 characters, no leading or trailing whitespace and no control characters;
    /// null fails.
    /// </summary>
    private static bool IsText(string value)
        => value is { Length: >= 1 and <= 240 } && !string.IsNullOrWhiteSpace(value) && value == value.Trim()
            && !value.Any(char.IsControl);

    private static void Validate(AccountingAmountEvidence? item)
    {
        // A null item, an undefined role or a missing scope are rejected together with a single
        // message before the item's scope is validated.
        if (item is null || !Enum.IsDefined(item.Role) || item.Scope is null)
            throw new ArgumentException("Referencia documental incompleta.");
        item.Scope.Validate();
        if (!IsHash(item.SourceSha256) || !IsHash(item.ObservedSha256) || !IsText(item.Locator) || !IsText(item.DocumentVersion))
            throw new ArgumentException("Falta una huella, localizador o versión documental válida.");
    }

    /// <summary>
    /// Only the final path in Compare passes a difference; every other state leaves Difference
    /// null.
    /// </summary>
    private static AccountingComparisonResult New(
        AccountingComparisonState state,
        AccountingComparisonScope? scope,
        AccountingAmountEvidence? paper,
        AccountingAmountEvidence? declaration,
        decimal? delta = null) => new(state, scope, paper, declaration, delta);
}
