/*
 * Encrypts a rental predial book for the current Windows user and writes it to a new .cfpredial
 * file, and reads such files back. Saving validates the book, serializes a versioned payload to
 * UTF-8 JSON, protects it with DPAPI, prefixes the four-byte "CFP1" marker, writes a unique temp
 * file and moves it into place without overwrite. Loading checks size and marker, unprotects, and
 * then Deserialize checks every object's member names and list sizes before binding and
 * revalidating through the ledger. Plaintext JSON buffers are zeroed once used.
 */
using ControlCfdiFiscal.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace ControlCfdiFiscal.Services;

/// <summary>Explicit local save/load of a user-selected .cfpredial file. Never overwrites.</summary>
public sealed partial class EncryptedRentalPredialStore
{
    /// <summary>
    /// Passed as entropy to both Protect and Unprotect, so data protected with any other value
    /// cannot be unprotected here.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.RentalPredialPlan.v1"u8.ToArray();
    /// <summary>
    /// Caps the whole file, marker included, at 4 MiB (4 × 1,048,576).
    /// </summary>
    private const int Limit = 4_194_304;
    private static string PathFor(string path, bool existing)
    {
        var full=AccountingSourceInspector.LocalPath(path);
        if(!full.EndsWith(".cfpredial",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Usa .cfpredial y un nombre nuevo.");
        // existing is false from SaveNew and true from Load.
        AccountingSourceInspector.RequirePlainAncestors(full,existing);
        return full;}
    public void SaveNew(string path,RentalPredialBook book,CancellationToken token=default)
    {
        RentalPredialLedger.Validate(book);token.ThrowIfCancellationRequested();
        // This check only fails early; the final File.Move with overwrite false still refuses a
        // file created after it.
        var full=PathFor(path,false);if(File.Exists(full)||Directory.Exists(full))throw new IOException("El archivo existe: elige otro nombre, sin sobrescribir.");
        // Load accepts the payload only when this version string equals
        // RentalPredialLedger.Version and FormatVersion is 1.
        var raw=JsonSerializer.SerializeToUtf8Bytes(new Payload(1,"RENTAL_PREDIAL_PLAN_1",book.Id,book.Identity,book.Year,book.CreatedUtc,book.Receipts.ToArray(),book.Allocations.ToArray(),book.ReceiptVoids.ToArray(),book.AllocationVoids.ToArray()));byte[] encrypted;
        // The plaintext bound leaves 4,096 bytes (4,194,304 − 4,190,208) under Limit for
        // protection overhead and the marker; the size is checked again after encryption.
        try{if(raw.Length>4_190_208)throw new InvalidDataException("Registro demasiado grande.");token.ThrowIfCancellationRequested();encrypted=ProtectedData.Protect(raw,Purpose,DataProtectionScope.CurrentUser);}
        finally{CryptographicOperations.ZeroMemory(raw);}
        // CreateNew plus a random 32-hex-digit name keeps this write off other files; created lets
        // finally delete only a temp this call made, and Flush(true) pushes the bytes to disk
        // before the move.
        if(encrypted.Length+4>Limit)throw new InvalidDataException("Registro cifrado demasiado grande.");var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";var created=false;try{token.ThrowIfCancellationRequested();using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created=true;stream.Write("CFP1"u8);stream.Write(encrypted);stream.Flush(true);}token.ThrowIfCancellationRequested();AccountingSourceInspector.RequirePlainAncestors(full,false);File.Move(temp,full,false);}finally{if(created&&File.Exists(temp))File.Delete(temp);}
    }
    public RentalPredialBook Load(string path,CancellationToken token=default)
    {
        // The minimum of 5 bytes needs the marker plus at least one encrypted byte, and the Limit
        // bound keeps the int cast in range; a CryptographicException from Unprotect reaches the
        // caller unwrapped.
        token.ThrowIfCancellationRequested();var full=PathFor(path,true);using var stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<5||stream.Length>Limit)throw new InvalidDataException("Tamaño incompatible.");var bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);if(!bytes.AsSpan(0,4).SequenceEqual("CFP1"u8))throw new InvalidDataException("No es un registro de predial.");var raw=ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);try{token.ThrowIfCancellationRequested();return Deserialize(raw);}finally{CryptographicOperations.ZeroMemory(raw);}
    }
    /// <summary>
    /// Reads the payload SaveNew writes: every member checked by name before binding, list sizes
    /// bounded, then the whole book revalidated by the ledger. Any failure is incompatible data.
    /// </summary>
    private static RentalPredialBook Deserialize(byte[] raw)
    {
        // Only JSON, argument, missing-key and format errors are wrapped below;
        // InvalidDataException thrown by the checks passes through unchanged.
        try
        {
            using var doc=JsonDocument.Parse(raw);var root=doc.RootElement;
            // A root with an extra member such as "Notes", or without "Year", fails here before
            // any binding.
            RequireKnown(root,nameof(Payload.FormatVersion),nameof(Payload.Version),nameof(Payload.Id),nameof(Payload.Identity),nameof(Payload.Year),nameof(Payload.CreatedUtc),nameof(Payload.Receipts),nameof(Payload.Allocations),nameof(Payload.ReceiptVoids),nameof(Payload.AllocationVoids));
            RequireKnown(root.GetProperty(nameof(Payload.Identity)),nameof(RentalTaxpayerIdentity.Rfc),nameof(RentalTaxpayerIdentity.Kind),nameof(RentalTaxpayerIdentity.Regime));
            Rows(root.GetProperty(nameof(Payload.Receipts)),RentalPredialLedger.MaxReceipts,r=>{RequireKnown(r,nameof(RentalPredialReceipt.Id),nameof(RentalPredialReceipt.Authority),nameof(RentalPredialReceipt.PropertyReference),nameof(RentalPredialReceipt.Folio),nameof(RentalPredialReceipt.PaymentDate),nameof(RentalPredialReceipt.DeclaredPredial),nameof(RentalPredialReceipt.Source),nameof(RentalPredialReceipt.Note),nameof(RentalPredialReceipt.Actor),nameof(RentalPredialReceipt.RecordedUtc));RequireKnown(r.GetProperty(nameof(RentalPredialReceipt.Source)),nameof(LocalAccountingSource.Path),nameof(LocalAccountingSource.Sha256),nameof(LocalAccountingSource.Length),nameof(LocalAccountingSource.CapturedUtc));});
            Rows(root.GetProperty(nameof(Payload.Allocations)),RentalPredialLedger.MaxAllocations,r=>RequireKnown(r,nameof(RentalPredialAllocation.Id),nameof(RentalPredialAllocation.ReceiptId),nameof(RentalPredialAllocation.Month),nameof(RentalPredialAllocation.Amount),nameof(RentalPredialAllocation.Reason),nameof(RentalPredialAllocation.Actor),nameof(RentalPredialAllocation.RecordedUtc)));
            void Void(JsonElement r)=>RequireKnown(r,nameof(RentalPredialVoid.TargetId),nameof(RentalPredialVoid.Reason),nameof(RentalPredialVoid.Actor),nameof(RentalPredialVoid.RecordedUtc));
            // Void lists are bounded by the same maxima as the receipts and allocations they
            // target.
            Rows(root.GetProperty(nameof(Payload.ReceiptVoids)),RentalPredialLedger.MaxReceipts,Void);Rows(root.GetProperty(nameof(Payload.AllocationVoids)),RentalPredialLedger.MaxAllocations,Void);
            // Binding uses default options, so names match the ordinal checks above exactly.
            var p=root.Deserialize<Payload>()??throw new InvalidDataException("Registro vacío.");
            if(p.FormatVersion!=1||p.Version!=RentalPredialLedger.Version)throw new InvalidDataException("Versión de registro de predial incompatible.");
            var book=new RentalPredialBook(p.Id,p.Identity,p.Year,p.CreatedUtc,p.Receipts,p.Allocations,p.ReceiptVoids,p.AllocationVoids);RentalPredialLedger.Validate(book);return book;
        }
        catch(Exception error) when (error is JsonException or ArgumentException or KeyNotFoundException or FormatException)
        {
            throw new InvalidDataException("Registro de predial incompatible o inconsistente.",error);
        }
    }
    private sealed record Payload(int FormatVersion,string Version,Guid Id,RentalTaxpayerIdentity Identity,int Year,DateTimeOffset CreatedUtc,RentalPredialReceipt[] Receipts,RentalPredialAllocation[] Allocations,RentalPredialVoid[] ReceiptVoids,RentalPredialVoid[] AllocationVoids);
    /// <summary>
    /// Each member name is removed from the expected set, so a repeat fails because it is already
    /// gone; for example {"Rfc":…,"Kind":…} checked against Rfc, Kind and Regime leaves Regime and
    /// is rejected as incomplete.
    /// </summary>
    internal static void RequireKnown(JsonElement node,params string[] names){if(node.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Objeto requerido.");var expected=names.ToHashSet(StringComparer.Ordinal);foreach(var p in node.EnumerateObject())if(!expected.Remove(p.Name)||p.Value.ValueKind==JsonValueKind.Null)throw new InvalidDataException("Campo duplicado, desconocido o nulo.");if(expected.Count!=0)throw new InvalidDataException("Registro incompleto; no se sustituyen ausencias.");}
    /// <summary>
    /// The length limit is checked before any row is inspected, and check runs on each row in
    /// order.
    /// </summary>
    internal static void Rows(JsonElement node,int max,Action<JsonElement> check){if(node.ValueKind!=JsonValueKind.Array||node.GetArrayLength()>max)throw new InvalidDataException("Lista incompatible o excesiva.");foreach(var row in node.EnumerateArray())check(row);}
}
