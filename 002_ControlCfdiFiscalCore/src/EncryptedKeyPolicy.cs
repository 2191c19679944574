/*
 * Checks the DER structure of an encrypted private key without decrypting it. It rejects a wrong
 * size, unexpected scheme and derivation identifiers, a salt outside 8 to 64 bytes, an iteration
 * count outside 1 to MaxIterations, and a declared key length that differs from the cipher's. It
 * also rejects a pseudo-random function outside the allowed identifiers, an unlisted cipher, an IV
 * that is not one block, and a payload that is empty or not a whole number of blocks. Every
 * rejection, ASN.1 decoding errors included, surfaces as FormatException.
 */
namespace ControlCfdiFiscal.Core;

using System.Formats.Asn1;
using System.Numerics;

public static class EncryptedKeyPolicy
{
    public const int MaxIterations=100_000;
    public static void Validate(ReadOnlySpan<byte>input)
    {
        // Anything empty or over 32 KiB is rejected before parsing.
        int length=input.Length;if(length>32*1024||length==0)throw new FormatException("Tamaño de llave cifrada no admitido.");
        try
        {
            // Each ThrowIfNotEmpty rejects trailing data after a sequence, so extra bytes anywhere
            // fail the check.
            var reader=new AsnReader(input.ToArray(),AsnEncodingRules.DER);var outer=reader.ReadSequence();reader.ThrowIfNotEmpty();var encryption=outer.ReadSequence();
            if(encryption.ReadObjectIdentifier()!="1.2.840.113549.1.5.13")Fail();var kdf=encryption.ReadSequence();encryption.ThrowIfNotEmpty();
            var pbkdf=kdf.ReadSequence();if(pbkdf.ReadObjectIdentifier()!="1.2.840.113549.1.5.12")Fail();var pbkdfParameters=pbkdf.ReadSequence();pbkdf.ThrowIfNotEmpty();
            var salt=pbkdfParameters.ReadOctetString();length=salt.Length;if(length<8||length>64)Fail();
            // The count is read as a BigInteger, so a huge encoded integer is compared instead of
            // overflowing.
            BigInteger iterations=pbkdfParameters.ReadInteger();if(iterations<1||iterations>MaxIterations)throw new FormatException("La llave excede la política local de iteraciones o declara un valor inválido; no se descifró.");
            int? explicitKeyLength=null;
            // The key length is optional and is recognised by its INTEGER tag; when present it
            // must be 1 to 32.
            if(pbkdfParameters.HasData&&pbkdfParameters.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)){BigInteger bytes=pbkdfParameters.ReadInteger();if(bytes<1||bytes>32)Fail();explicitKeyLength=(int)bytes;}
            // The function identifier may be followed by an optional NULL and nothing else.
            if(pbkdfParameters.HasData){var prf=pbkdfParameters.ReadSequence();var oid=prf.ReadObjectIdentifier();if(oid!="1.2.840.113549.2.7"&&oid!="1.2.840.113549.2.9"&&oid!="1.2.840.113549.2.10"&&oid!="1.2.840.113549.2.11")Fail();if(prf.HasData)prf.ReadNull();prf.ThrowIfNotEmpty();}
            pbkdfParameters.ThrowIfNotEmpty();
            var cipher=kdf.ReadSequence();kdf.ThrowIfNotEmpty();
            var oidAlg=cipher.ReadObjectIdentifier();
            // Each accepted cipher maps to its key and block size in bytes; any other identifier
            // throws.
            var (keyBytes,blockBytes)=oidAlg switch{"2.16.840.1.101.3.4.1.2"=>(16,16),"2.16.840.1.101.3.4.1.22"=>(24,16),"2.16.840.1.101.3.4.1.42"=>(32,16),"1.2.840.113549.3.7"=>(24,8),_=>throw new FormatException("Algoritmo de cifrado no admitido por la política local.")};
            if(explicitKeyLength is int declared&&declared!=keyBytes)Fail();
            var iv=cipher.ReadOctetString();if(iv.Length!=blockBytes)Fail();cipher.ThrowIfNotEmpty();
            var payload=outer.ReadOctetString();outer.ThrowIfNotEmpty();if(payload.Length==0||payload.Length%blockBytes!=0)Fail();
        }
        catch(AsnContentException)
        {
            // Malformed encodings surface as the same exception type as the policy rejections.
            throw new FormatException("Estructura de llave cifrada no admitida.");
        }
    }
    static void Fail()=>throw new FormatException("Parámetros de llave cifrada no admitidos por la política local.");
}
