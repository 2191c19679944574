/*
 * Records SAT status query outcomes as one small JSON file per observation, in a per-job folder
 * under the job store's root, and reads them back in completion order. Append validates the
 * record, serializes it, writes it to an exclusively created ".partial" file, flushes it to disk
 * and then renames it to its final name. Read lists the folder, checks each file's size,
 * deserializes it strictly and validates it again. Both paths share Validate and the same JSON
 * options, so anything Append writes, Read accepts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record SatStatusObservation(string Uuid, DateTimeOffset AttemptedUtc,
    DateTimeOffset CompletedUtc, string Source, SatResponseFields? Response, string? Failure)
{
    /// <summary>
    /// Validate requires exactly one of Response or Failure to be set, so for a stored record this
    /// is simply "has a response".
    /// </summary>
    internal bool Successful => Response is not null && Failure is null;
}

internal sealed class SatStatusObservationStore
{
    private readonly string directory;
    internal SatStatusObservationStore(GeneralSatJobStore store, string jobId)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Called before jobId becomes part of the directory path; its return value is discarded.
        store.PathFor(jobId);
        directory = SubmissionStoragePath.Check(Path.Combine(store.Root,
            "StatusObservations", jobId));
    }
    internal string Append(SatStatusObservation observation)
    {
        Validate(observation);
        Directory.CreateDirectory(directory);
        // The name starts with the UTC completion time to seven fractional digits, so names sort
        // chronologically, and the 32-hex-digit GUID keeps two observations from the same instant
        // apart.
        string name=observation.CompletedUtc.ToUniversalTime().ToString("yyyyMMddTHHmmssfffffff")
            +"-"+Guid.NewGuid().ToString("N")+".json",final=SubmissionStoragePath.Check(Path.Combine
            (directory,name));
        string temp=SubmissionStoragePath.Check(final+".partial");
        byte[]bytes=JsonSerializer.SerializeToUtf8Bytes(observation,Json);
        // Matches the 8192-byte limit in Read, so every written file can be read back.
        if(bytes.Length>8192)throw new InvalidDataException("Observación de estado excesiva.");
        // Set only after CreateNew succeeds, so the cleanup deletes a temp file this call created
        // and never one it failed to create.
        bool ownsTemp=false;
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {ownsTemp=true;stream.Write(bytes);stream.Flush(true);}
            // The rename publishes the file only after its bytes are flushed, so Read never sees a
            // half-written observation; with overwrite false, an existing name makes the move
            // throw.
            File.Move(temp,final,overwrite:false);ownsTemp=false;return final;}
        finally{if(ownsTemp&&File.Exists(temp))File.Delete(temp);}
    }
    internal IReadOnlyList<SatStatusObservation> Read()
    {
        // A missing folder means no observations yet; leftover ".partial" files don't match the
        // "*.json" filter.
        if(!Directory.Exists(directory))return[];string[]paths=Directory.GetFiles(directory,"*.json",
            SearchOption.TopDirectoryOnly);
        if(paths.Length>10000)throw new InvalidDataException("Demasiadas observaciones de estado; revisar carpeta local.");
        var values=new List<SatStatusObservation>(paths.Length);
        foreach(string path in paths)
        {
            string file=SubmissionStoragePath.Check(path);
            using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
            // One empty or oversized file fails the whole read rather than being skipped.
            if(stream.Length is<=0 or >8192)throw new InvalidDataException("Observación de estado incompatible.");
            SatStatusObservation observation=JsonSerializer.Deserialize<SatStatusObservation>
                (stream,Json)??throw new InvalidDataException("Observación de estado vacía.");
            Validate(observation);values.Add(observation);
        }
        // Ascending by CompletedUtc; OrderBy is stable, so ties keep the directory listing order.
        return values.OrderBy(x=>x.CompletedUtc).ToArray();
    }
    private static void Validate(SatStatusObservation x)
    {
        // The UUID must be in hyphenated "D" form and not all zeros; completion may not precede
        // the attempt or lie more than five minutes past now; the source must match exactly; and
        // the text fields are length-capped.
        if(!Guid.TryParseExact(x.Uuid,"D",out Guid uuid)||uuid==Guid.Empty
            ||x.AttemptedUtc==default||x.CompletedUtc<x.AttemptedUtc
            ||x.CompletedUtc>DateTimeOffset.UtcNow.AddMinutes(5)
            ||x.Source!="SAT ConsultaCFDI 1.4"||x.Response is null==(x.Failure is null)
            ||x.Failure?.Length>64||x.Response?.Code.Length>1024||x.Response?.State?.Length>1024
            ||x.Response?.Cancelability?.Length>1024||x.Response?.CancellationProcess?.Length>1024)
            throw new InvalidDataException("Observación de estado incompatible.");
    }
    /// <summary>
    /// Unknown JSON properties make deserialization throw, so a file carrying extra fields is
    /// rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
}
