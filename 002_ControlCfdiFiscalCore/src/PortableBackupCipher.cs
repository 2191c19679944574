/*
 * Encrypts and decrypts backups with a password. The password is turned into a 32-byte key with
 * PBKDF2-SHA256 over a random salt, and the data is sealed with AES-GCM. The 40-byte header (tag
 * "CFB1", iteration count, 16-byte salt, 12-byte nonce, plaintext length) is authenticated as
 * associated data. It is followed by the 16-byte tag and then the ciphertext.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ControlCfdiFiscal.Core;

public static class PortableBackupCipher
{
    /// <summary>
    /// Overhead is the header plus the GCM tag, so a 1,000-byte backup becomes a 1,056-byte
    /// container.
    /// </summary>
    public const int MaxPlainBytes = 128 * 1024 * 1024, Iterations = 600000; const int HeaderSize = 40, Overhead = HeaderSize + 16; static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Strict UTF-8 encoding rejects unpaired surrogates, so every accepted password encodes the
    /// same way for key derivation.
    /// </summary>
    static void ValidatePassword(ReadOnlySpan<char> password) { var c = password.Length; if (c is < 12 or > 1024 || password.IsWhiteSpace()) throw new ArgumentException("Usa una contraseña de respaldo de 12 a 1024 caracteres, no sólo espacios. No uses la contraseña del SAT."); try { StrictUtf8.GetByteCount(password); } catch (EncoderFallbackException) { throw new ArgumentException("La contraseña contiene caracteres Unicode incompletos."); } }
    /// <summary>
    /// The exact inverse of Decrypt: a fresh salt and nonce per backup, the header written first
    /// and passed as associated data. The key is always zeroed.
    /// </summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plain, ReadOnlySpan<char> password)
    { ValidatePassword(password); if (plain.Length is 0 or > MaxPlainBytes) throw new ArgumentException("Tamaño de respaldo no compatible."); var b = new byte[plain.Length + Overhead]; "CFB1"u8.CopyTo(b); BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), Iterations); RandomNumberGenerator.Fill(b.AsSpan(8, 16)); RandomNumberGenerator.Fill(b.AsSpan(24, 12)); BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(36, 4), plain.Length); Span<byte> key = stackalloc byte[32]; try { Rfc2898DeriveBytes.Pbkdf2(password, b.AsSpan(8, 16), key, Iterations, HashAlgorithmName.SHA256); using var g = new AesGcm(key, 16); g.Encrypt(b.AsSpan(24, 12), plain, b.AsSpan(Overhead), b.AsSpan(HeaderSize, 16), b.AsSpan(0, HeaderSize)); return b; } finally { CryptographicOperations.ZeroMemory(key); } }
    /// <summary>
    /// The size, tag, iteration count and stored length are checked before the slow key derivation.
    /// A wrong password or altered byte, in the header or the body, fails GCM authentication and
    /// surfaces as CryptographicException. The plaintext buffer is zeroed unless decryption
    /// succeeded.
    /// </summary>
    public static byte[] Decrypt(ReadOnlySpan<byte> container, ReadOnlySpan<char> password)
    { ValidatePassword(password); if (container.Length is <= Overhead or > MaxPlainBytes + Overhead) throw new FormatException("Tamaño de respaldo no compatible."); var b = container.ToArray(); if (!b.AsSpan(0, 4).SequenceEqual("CFB1"u8) || BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4, 4)) != Iterations || BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(36, 4)) != b.Length - Overhead) throw new FormatException("Formato o parámetros de respaldo no compatibles."); var p = new byte[b.Length - Overhead]; Span<byte> key = stackalloc byte[32]; var ok = false; try { Rfc2898DeriveBytes.Pbkdf2(password, b.AsSpan(8, 16), key, Iterations, HashAlgorithmName.SHA256); using var g = new AesGcm(key, 16); g.Decrypt(b.AsSpan(24, 12), b.AsSpan(Overhead), b.AsSpan(HeaderSize, 16), p, b.AsSpan(0, HeaderSize)); ok = true; return p; } catch (AuthenticationTagMismatchException) { throw new CryptographicException("No se pudo abrir el respaldo: contraseña incorrecta o contenido alterado. No se recuperó información."); } finally { CryptographicOperations.ZeroMemory(key); if (!ok) CryptographicOperations.ZeroMemory(p); } }
}
