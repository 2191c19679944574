/*
 * Keeps one technical folder per result destination under local application data for CIEC jobs,
 * and lists the jobs stored there. BaseFor names each folder by a hash of the checked destination
 * and pins it with a marker file. ReadMarker re-derives that hash to confirm that the folder and
 * its marker still agree, and DestinationOf uses the marker to map a folder back to its
 * destination. Pending scans every job's result file, and PendingFor picks one of those jobs.
 */
using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json; namespace ControlCfdiFiscal.Services;
/// <param name="Report">Resultado local existente dentro del workspace validado.</param><param name="Context">Destino y filtros validados del job.</param><param name="UpdatedLocal">Última escritura local usada sólo para ordenar.</param><param name="ReadyForExport">Entradas revisadas enteras y sin bloqueos de factura encontradas.</param>
internal sealed record CiecPendingJob(string Report,CiecContext Context,DateTime UpdatedLocal,bool ReadyForExport);
/// <summary>Memoria local de trabajos CIEC por destino canónico; no usa rutas libres como autoridad.</summary>
internal static class CiecWorkspace{const string MarkerName="destino.json";
 internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ImportadorGeneral","TrabajosCIEC");
 /// <summary>
 /// Upper-casing first makes paths that differ only in letter case share one folder; the key keeps
 /// only the first 24 hex characters of the SHA-256 digest.
 /// </summary>
 static string Key(string destination)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destination.ToUpperInvariant()))).Substring(0,24).ToLowerInvariant();
 /// <summary>
 /// Adding the separator before the prefix test keeps a sibling folder such as TrabajosCIECX from
 /// counting as inside.
 /// </summary>
 internal static bool IsInside(string path){var app=Path.GetFullPath(Root);var p=Path.GetFullPath(path);return p.Equals(app,StringComparison.OrdinalIgnoreCase)||p.StartsWith(app+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
 /// <summary>Reserva un almacenamiento local sólo si el destino confirmado es aceptado y no pertenece a este almacenamiento.</summary>
 internal static string BaseFor(string destination){var d=SubmissionStoragePath.Check(destination);if(IsInside(d))throw new ArgumentException("Elige una carpeta de resultados propia, no la carpeta técnica del programa.");
 var root=SubmissionStoragePath.Check(Path.Combine(Root,Key(d)));Directory.CreateDirectory(root);var marker=Path.Combine(root,MarkerName);
 // An existing marker must name this same destination or the call throws. On first use the marker
 // is written to a temporary file and then moved into place.
 if(File.Exists(marker)){if(!ReadMarker(root).Equals(d,StringComparison.OrdinalIgnoreCase))throw new IOException("La carpeta técnica CIEC no corresponde a este destino. Los archivos se conservan para revisión.");}
 else{ var t=marker+".tmp";File.WriteAllText(t,JsonSerializer.Serialize(new Marker(1,d)));File.Move(t,marker,true);}return root;}
 /// <summary>
 /// Accepts only a version 1 marker of 2 to 65536 bytes whose destination hashes back to this
 /// folder's name, so a marker copied into another folder is rejected.
 /// </summary>
 static string ReadMarker(string folder){var marker=SubmissionStoragePath.Check(Path.Combine(folder,MarkerName)); var info=new FileInfo(marker); if(info.Length<2||info.Length>65536)throw new InvalidDataException("Registro de destino CIEC inválido."); var m=JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker)) ?? throw new InvalidDataException("Registro de destino CIEC inválido."); var d=SubmissionStoragePath.Check(m.Destination); if(m.Version!=1||!Path.GetFileName(folder).Equals(Key(d),StringComparison.Ordinal))throw new InvalidDataException("Registro de destino CIEC inválido."); return d;}
 /// <summary>
 /// If the parent lies in the technical area, its marker gives the destination; otherwise the
 /// parent folder itself is the destination.
 /// </summary>
 internal static string DestinationOf(string receptionFolder){var parent=Path.GetDirectoryName(Path.GetFullPath(receptionFolder)); return IsInside(parent!)?ReadMarker(parent!):parent!;}
 internal static IReadOnlyList<CiecPendingJob> Pending(bool includeFinished=false)
 { var list=new List<CiecPendingJob>(); if(!Directory.Exists(Root)) return list;
  foreach(var report in Directory.EnumerateDirectories(Root).SelectMany(d=>Directory.EnumerateDirectories(d,"CIEC-HTTP-*")).Select(f=>Path.Combine(f,"Resultado-HTTP-CIEC.json")).Where(File.Exists))
   { try{ var ctx=CiecInventoryReceipt.Context(report); bool ready=CiecInventoryReceipt.CanTryLocalExport(report); list.Add(new CiecPendingJob(report,ctx,File.GetLastWriteTime(report),ready)); } catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or ArgumentException or KeyNotFoundException or InvalidOperationException or FormatException){} }
  return list.Where(j=>includeFinished||!j.ReadyForExport).OrderByDescending(j=>j.UpdatedLocal).ToArray(); }
 /// <summary>
 /// Because Pending drops finished jobs and sorts newest first, this yields the latest unfinished
 /// job that matches every field, comparing the destination without regard to case, or null.
 /// </summary>
 internal static CiecPendingJob? PendingFor(CiecContext context)=> Pending().FirstOrDefault(j=>j.Context.Rfc==context.Rfc&&j.Context.From==context.From&&j.Context.To==context.To&&j.Context.DirectionLabel==context.DirectionLabel&&j.Context.Destination.Equals(context.Destination,StringComparison.OrdinalIgnoreCase));
 sealed record Marker(int Version,string Destination);
}
