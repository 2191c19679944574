using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControlCfdiFiscal.Services;

internal sealed partial class CiecWebAutomaticPortal
{
    /// <summary>
    /// Runs one portal step in the session's page script. The step's names are the script's:
    /// Action becomes Op; for dates Part becomes Action and Day becomes Date; AllowMenu/AllowHome
    /// become OpenMenu/GoHome; UUIDS becomes Uuids. An access challenge always stops the flow. With
    /// observe the caller reads any other code itself; otherwise only a step that succeeded returns
    /// and any other code pauses with its message, without repeating the step.
    /// </summary>
    private async Task<JsonElement> Command(object command, CancellationToken token, bool observe = false)
    {
        JsonObject step = [];
        foreach (var (name, value) in JsonSerializer.SerializeToNode(command)!.AsObject())
            step[name switch { "Action" => "Op", "Part" => "Action", "Day" => "Date", "AllowMenu" => "OpenMenu", "AllowHome" => "GoHome", "UUIDS" => "Uuids", _ => name }] = value?.DeepClone();
        var result = await session.ExecuteAutomaticAsync(step, token);
        var code = result.TryGetProperty("Code", out var reported) && reported.ValueKind == JsonValueKind.String ? reported.GetString()! : "uncertain";
        if (code == "access") throw new CiecAutoAccessRequired();
        if (observe || code is "ok" or "changed" or "clicked" or "confirmed" or "menu-opened" or "home-clicked" or "uncertain") return result;
        session.RecordAutomaticIssue((string)step["Op"]!, code);
        throw new CiecAutoPause(Failures.GetValueOrDefault(code)
            ?? $"El portal no confirmó el paso automático ({code}). Se conserva la tarea sin repetirlo ni crear otra solicitud.", code);
    }
}
