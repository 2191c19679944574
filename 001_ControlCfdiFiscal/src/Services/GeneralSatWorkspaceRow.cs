namespace ControlCfdiFiscal.Services;

/// <summary>Bounded, user-facing SAT job status; identities and on-disk paths stay out.</summary>
internal sealed record GeneralSatWorkspaceRow(string Direction, string Content,
    string Period, string State, string NextCheck, string Packages = "—",
    string NextAction = "")
{ public override string ToString() => "Estado del trabajo SAT (detalles omitidos)"; }
