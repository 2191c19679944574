/*
 * Covers the batch side of SAT downloads. The Excel reader checks each RFC row. GeneralSatBatch
 * runs several RFCs in turn with an injected step, clock, delay and session-expiry lookup, so the
 * test controls time without waiting.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public partial class SatBatchTests
{
    [Fact]
    public void ExcelImportRefusesAnInvalidRfcAndKeepsAValidOne()
    {
        // Writes a real xlsx with a header row and two data rows through Fiscal601ReportWorkbook,
        // then reads that file back.
        var sheet = new Fiscal601Sheet("RFC", 4, 1);
        sheet.Add(Fiscal601RowKind.Header, "RFC", "Certificado", "Llave", "Contraseña");
        sheet.Add(Fiscal601RowKind.Normal, "aaa010101aaa", @"C:\fiel\aaa.cer", @"C:\fiel\aaa.key", "");
        sheet.Add(Fiscal601RowKind.Normal, "AAA011301AAA", @"C:\fiel\bbb.cer", @"C:\fiel\bbb.key", "");
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lote.xlsx");
        using (var stream = File.Create(path)) Fiscal601ReportWorkbook.Write(stream, [sheet], "Lote");

        var rows = SatBatchExcelReader.Read(path, CancellationToken.None);

        // RFCs come back upper-cased, and the invalid one is still returned rather than dropped.
        Assert.Equal(["AAA010101AAA", "AAA011301AAA"], rows.Select(r => r.Rfc));
        Assert.True(rows[0].Selected);
        Assert.Equal("Pendiente de comprobación local", rows[0].State);
        Assert.False(rows[1].Selected);
        // The second RFC's date part has month 13, so its row is left unselected with an RFC
        // inválido state.
        Assert.StartsWith("RFC inválido", rows[1].State);
    }

    /// <summary>
    /// Builds a workflow result with only a state and an optional next-attempt time, leaving the
    /// lists empty.
    /// </summary>
    static GeneralSatWorkflowResult Workflow(GeneralSatWorkflowState state, DateTimeOffset? next = null) => new(state, null, next, [], [], []);

    [Fact]
    public async Task BatchRunsTheOtherRfcsWhileOneWaitsAndStopsAnExpiredSession()
    {
        var now = new DateTimeOffset(2025, 3, 12, 10, 0, 0, TimeSpan.Zero);
        var calls = new List<string>();
        var waited = new List<TimeSpan>();
        var answers = new Dictionary<string, Queue<GeneralSatWorkflowResult>>
        {
            ["AAA010101AAA"] = new([Workflow(GeneralSatWorkflowState.Waiting, now.AddMinutes(1)), Workflow(GeneralSatWorkflowState.LocallyFinished)]),
            ["BBB010101BBB"] = new([Workflow(GeneralSatWorkflowState.LocallyFinished)])
        };
        // The step dequeues the next scripted answer per RFC. The delay advances the fake clock by
        // the amount it waits. CCC's session ended one second ago, while the others last two
        // hours.
        var batch = new GeneralSatBatch(["AAA010101AAA", "BBB010101BBB", "CCC010101CCC"],
            (rfc, _) => { calls.Add(rfc); return Task.FromResult(new GeneralSatBatchStep(answers[rfc].Dequeue())); },
            () => now,
            (duration, _) => { waited.Add(duration); now += duration; return Task.CompletedTask; },
            rfc => rfc == "CCC010101CCC" ? now.AddSeconds(-1) : now.AddHours(2));

        var results = await batch.RunAsync(CancellationToken.None);

        // AAA has to wait until one minute later, so BBB runs in the meantime and AAA resumes
        // after a single one-minute delay. CCC is never called because its session has already
        // expired.
        Assert.Equal(["AAA010101AAA", "BBB010101BBB", "AAA010101AAA"], calls);
        Assert.Equal([TimeSpan.FromMinutes(1)], waited);
        Assert.All(results.Take(2), r => Assert.True(r.LocalComplete));
        // Results keep the input order, and the third result reports the expired session as its
        // stop reason.
        Assert.Equal(GeneralSatBatchState.Expired, results[2].State);
        Assert.Equal(SatBatchStopReason.AccessExpired, results[2].StopReason);
    }
}
