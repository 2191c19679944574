/*
 * Checks outgoing TLS to the SAT hosts through a sidecar process, and recovers when a certificate
 * failure is caused by missing intermediates. PrepareAsync runs CheckAsync, which sends a
 * tls-check request over the sidecar's stdin and stdout, and reduces the per-host error codes to
 * one verdict with Classify and Evaluate. For each host with a certificate verdict, LearnAsync
 * performs a bare handshake and lets Windows build and download the chain. It then passes the
 * intermediates to SaveLearned, which re-validates them against the bundled roots in Trusted and
 * writes them to LearnedPath. ComposeBundle later merges the roots, the SAT intermediates and
 * those learned certificates into one hashed PEM under Folder. Both LearnedPath and the bundle
 * cache depend on the static Folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ControlCfdiFiscal.Services;

/// Diagnóstico del TLS saliente contra portalcfdi y cfdiau mediante el sidecar (acción
/// tls-check) y el manejo de un bloqueo por certificado: intermedios que Windows completa,
/// re-validados y guardados para el bundle de CA.
static partial class CiecTlsChain
{
    /// <summary>
    /// Returned by PrepareAsync when learning or the recheck fails, and by DescribeTransport for
    /// codes that Classify maps to Certificate.
    /// </summary>
    internal const string CertificateMessage = "No se pudo comprobar el certificado de seguridad del SAT en esta computadora; por seguridad, no se envió información por esa conexión. Revisa que la fecha y la hora de Windows sean correctas. Si tu antivirus revisa las conexiones seguras (HTTPS), agrega una excepción para 3D Fiscal e inténtalo de nuevo.";
    internal const string NetworkMessage =
        "No se pudo conectar con el SAT. Revisa tu conexión a internet; si funciona, "
        + "es posible que el portal del SAT esté en mantenimiento. Inténtalo más tarde.";
    /// <summary>
    /// Used only by DescribeTransport, for code 35, which Classify itself places in Other.
    /// </summary>
    internal const string HandshakeMessage =
        "El SAT no aceptó la conexión segura desde esta computadora. Revisa que tu "
        + "antivirus o firewall no bloquee a 3D Fiscal e inténtalo de nuevo.";
    /// <summary>
    /// Returned with a ready result only after learned intermediates make the recheck pass.
    /// </summary>
    internal const string CompletedMessage = "Se completó automáticamente el certificado de seguridad del SAT en esta computadora.";
    internal const string CheckingMessage = "Comprobando la conexión segura con el SAT…";
    /// <summary>
    /// Applied both when learned certificates are loaded and when they are saved, so the learned
    /// file never yields more than 10 certificates.
    /// </summary>
    private const int MaxLearned = 10;
    /// <summary>
    /// 4194304 bytes is 4 MiB. A composed bundle larger than this is not written, and the plain
    /// roots file is used instead.
    /// </summary>
    private const long MaxBundleBytes = 4194304L;
    /// <summary>
    /// 256 KiB. A learned file larger than this is ignored without being parsed.
    /// </summary>
    private const long MaxLearnedBytes = 262144L;

    /// <summary>
    /// LearnAsync returns 0 for any host not in this list, so nothing is learned from other
    /// servers.
    /// </summary>
    internal static readonly string[] Hosts =
        ["portalcfdi.facturaelectronica.sat.gob.mx", "cfdiau.sat.gob.mx"];

    /// <summary>
    /// Settable, so that changing it moves both the cached bundles and the learned file, since
    /// LearnedPath and ComposeBundle resolve against it.
    /// </summary>
    internal static string Folder { get; set; } = DefaultFolder;

    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral", "CiecTls");
    /// <summary>
    /// Written by SaveLearned and read by LoadLearned, which re-validates every entry on each read.
    /// </summary>
    internal static string LearnedPath => Path.Combine(Folder, "intermedios-windows.pem");
    private static string RootsPath(string componentRoot) => Path.Combine(componentRoot, "runtime", "cacert.pem");
    private static string SatPath(string componentRoot) => Path.Combine(componentRoot, "runtime", "sat-intermedios.pem");

    /// Código de error del sidecar: 0 ok; 60/77/83 certificado o cadena;
    /// 5/6/7/28 transporte; el resto, Otro.
    internal static CiecTlsVerdict Classify(int errno) => errno switch
    {
        0 => CiecTlsVerdict.Ok,
        60 or 77 or 83 => CiecTlsVerdict.Certificate,
        5 or 6 or 7 or 28 => CiecTlsVerdict.Network,
        _ => CiecTlsVerdict.Other,
    };

    /// <summary>
    /// Certificate outranks Network, and Ok requires every host to be Ok. For example, codes {0,
    /// 28} give Network, {0, 60, 28} give Certificate, and an empty collection gives Other.
    /// </summary>
    internal static CiecTlsVerdict Evaluate(IReadOnlyCollection<CiecTlsHost> hosts)
    {
        // Materialized once, because the array is checked up to three times below.
        CiecTlsVerdict[] verdicts = [.. hosts.Select(h => Classify(h.Errno))];
        if (verdicts.Contains(CiecTlsVerdict.Certificate)) return CiecTlsVerdict.Certificate;
        if (verdicts.Contains(CiecTlsVerdict.Network)) return CiecTlsVerdict.Network;
        return verdicts.Length > 0 && verdicts.All(v => v == CiecTlsVerdict.Ok)
            ? CiecTlsVerdict.Ok : CiecTlsVerdict.Other;
    }

    /// <summary>
    /// A null code gives null. Code 60 gives CertificateMessage, code 7 gives NetworkMessage, code
    /// 35 gives HandshakeMessage, and any other Other code gives null.
    /// </summary>
    internal static string? DescribeTransport(int? errno) => errno is not int code ? null : Classify(code) switch
    {
        CiecTlsVerdict.Certificate => CertificateMessage,
        CiecTlsVerdict.Network => NetworkMessage,
        _ => code == 35 ? HandshakeMessage : null,
    };

    /// <summary>Raíces de Mozilla + intermedios públicos del SAT + intermedios aprendidos = el
    /// PEM que reciben los sidecars. Si algo falla o el resultado excede el tope, devuelve
    /// la ruta base intacta.</summary>
    internal static string ComposeBundle(string componentRoot)
    {
        // The fallback for every failure path below, including an oversized result.
        string basePath = RootsPath(componentRoot);
        try
        {
            // Content order is the Mozilla roots, then the SAT file if it exists, then each
            // learned certificate re-exported as PEM, each part separated by a newline.
            StringBuilder builder = new(File.ReadAllText(basePath));
            string satPath = SatPath(componentRoot);
            if (File.Exists(satPath)) builder.Append('\n').Append(File.ReadAllText(satPath));
            foreach (X509Certificate2 learned in LoadLearned(componentRoot))
                builder.Append('\n').Append(learned.ExportCertificatePem()).Append('\n');
            // Encoded without a BOM, and the size cap is checked on these encoded bytes.
            byte[] bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
            if (bytes.Length > MaxBundleBytes) return basePath;
            string folder = SubmissionStoragePath.Check(Folder);
            Directory.CreateDirectory(folder);
            // The name comes from the first 16 lowercase hex characters of the SHA-256 of the
            // content. Identical content reuses one file, and any change in the roots or learned
            // set produces a new name.
            string hash = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
            string bundle = Path.Combine(folder, $"ca-ciec-{hash}.pem");
            // The file is rewritten only when it is missing or its contents hash differently, for
            // example after being truncated.
            if (!File.Exists(bundle)
                || !SHA256.HashData(File.ReadAllBytes(bundle)).AsSpan().SequenceEqual(SHA256.HashData(bytes)))
                WriteAtomic(bundle, bytes);
            // Other bundles are deleted only once they are more than two days old, so recently
            // written ones remain on disk.
            foreach (string stale in Directory.EnumerateFiles(folder, "ca-ciec-*.pem"))
            {
                if (stale.Equals(bundle, StringComparison.OrdinalIgnoreCase)) continue;
                if (File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddDays(-2))
                {
                    // A failed delete is ignored and retried on a later compose.
                    try { File.Delete(stale); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a la próxima */ }
                }
            }
            return bundle;
        }
        catch (Exception) { return basePath; }
    }

    /// <summary>Intermedios aprendidos, con tope, re-validados (un PEM editado a mano o
    /// corrupto se descarta).</summary>
    internal static IReadOnlyList<X509Certificate2> LoadLearned(string componentRoot)
    {
        try
        {
            // The size is checked before import, so an oversized file costs no parsing.
            var info = new FileInfo(LearnedPath);
            if (!info.Exists || info.Length > MaxLearnedBytes) return [];
            X509Certificate2Collection candidates = [];
            candidates.ImportFromPemFile(LearnedPath);
            // Passing through Trusted drops entries that expired, no longer chain to the current
            // roots, or are not CA certificates. The first 10 survivors are kept.
            return [.. Trusted(candidates, componentRoot).Take(MaxLearned)];
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// A missing file gives an empty collection. Parse errors are not caught here and reach the
    /// caller.
    /// </summary>
    private static X509Certificate2Collection LoadPem(string path)
    {
        X509Certificate2Collection collection = [];
        if (File.Exists(path)) collection.ImportFromPemFile(path);
        return collection;
    }

    /// <summary>
    /// A certificate counts as an intermediate only if its subject and issuer differ byte for byte,
    /// its basic constraints mark it as a CA, and it is currently valid in local time. This
    /// excludes self-issued roots and leaves.
    /// </summary>
    private static bool IsIntermediate(X509Certificate2 certificate) =>
        !certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)
        && certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority)
        && certificate.NotBefore <= DateTime.Now && certificate.NotAfter > DateTime.Now;

    /// <summary>Un candidato intermedio que no llega a una raíz de Mozilla (con los
    /// intermedios del SAT y los demás candidatos como apoyo) se descarta. Sin revisión de
    /// revocación ni descargas.</summary>
    internal static IReadOnlyList<X509Certificate2> Trusted(IEnumerable<X509Certificate2> candidates, string componentRoot)
    {
        X509Certificate2Collection trusted = LoadPem(RootsPath(componentRoot));
        // Without roots no chain can succeed, so nothing is trusted.
        if (trusted.Count == 0) return [];
        X509Certificate2Collection store = LoadPem(SatPath(componentRoot));
        X509Certificate2[] intermediates = [.. candidates.Where(IsIntermediate)];
        // The extra store holds the SAT intermediates plus every candidate intermediate, so one
        // candidate can complete another's path to a root.
        store.AddRange(intermediates);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<X509Certificate2> valid = [];
        foreach (X509Certificate2 certificate in intermediates)
        {
            // A thumbprint already seen, compared case-insensitively, is validated only once and
            // appears once in the result.
            if (!seen.Add(certificate.Thumbprint)) continue;
            using X509Chain chain = new();
            // Only certificates from the bundled roots file act as anchors. The Windows root store
            // plays no part here.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(trusted);
            chain.ChainPolicy.ExtraStore.AddRange(store);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            // Build succeeds only if an offline path reaches a bundled root, with no revocation
            // check and no downloads.
            if (chain.Build(certificate)) valid.Add(certificate);
        }
        return valid;
    }

    /// <summary>Guarda intermedios: no duplica los del SAT ni los ya aprendidos, re-valida,
    /// tope 10, escritura atómica PEM LF con cabecera de origen. Devuelve cuántos nuevos se
    /// guardaron.</summary>
    internal static int SaveLearned(IEnumerable<X509Certificate2> candidates, string componentRoot)
    {
        IReadOnlyList<X509Certificate2> current = LoadLearned(componentRoot);
        HashSet<string> known = new(
            current.Select(c => c.Thumbprint), StringComparer.OrdinalIgnoreCase);
        // SAT-bundled thumbprints count as known, so they are never copied into the learned file.
        foreach (X509Certificate2 bundled in LoadPem(SatPath(componentRoot))) known.Add(bundled.Thumbprint);
        // known.Add returns false for thumbprints already learned, already bundled, or repeated
        // within this batch, so all three are filtered.
        X509Certificate2[] fresh = [.. Trusted(candidates, componentRoot)
            .Where(c => known.Add(c.Thumbprint))];
        // Nothing new leaves the existing file untouched.
        if (fresh.Length == 0) return 0;
        // New certificates come first, so the cap drops the tail of the current list. For example,
        // 3 fresh and 9 current certificates keep the 3 fresh plus the first 7 current.
        X509Certificate2[] kept = [.. fresh.Concat(current).Take(MaxLearned)];
        string body = "# 3D Fiscal: certificados intermedios publicos que Windows completo para el SAT.\n"
            + "# Solo intermedios que llegan a las raices de Mozilla del programa; el programa los vuelve a revisar en cada uso.\n"
            + string.Concat(kept.Select(c => c.ExportCertificatePem() + "\n"));
        Directory.CreateDirectory(SubmissionStoragePath.Check(Folder));
        // Written in ASCII with LF line endings, through a temporary file, so a reader never sees
        // a partial file.
        WriteAtomic(LearnedPath, Encoding.ASCII.GetBytes(body));
        // Counts the fresh certificates found, which PrepareAsync uses to decide whether a recheck
        // is worthwhile.
        return fresh.Length;
    }

    /// <summary>Abre un handshake TLS con el SAT solo para observar la cadena del servidor;
    /// no envía ninguna solicitud. Windows completa la cadena (con descarga de intermedios) y,
    /// si el nombre del host coincide, se guardan los intermedios.</summary>
    internal static async Task<int> LearnAsync(string host, string componentRoot, CancellationToken token)
    {
        if (!Hosts.Contains(host)) return 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // 30 seconds, linked to the caller's token, for the connect, the handshake and the start
        // of the chain build.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        X509Certificate2? leaf = null;
        X509Certificate2Collection sent = [];
        try
        {
            using TcpClient tcp = new();
            await tcp.ConnectAsync(host, 443, timeout.Token);
            await using var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, chain, _) =>
                {
                    // The leaf is copied from its raw bytes so that it remains usable after the
                    // callback returns.
                    if (certificate is not null) leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
                    // Collects the extra certificates carried by the chain passed to the callback,
                    // so they can help the Windows build below.
                    if (chain is not null)
                        foreach (X509Certificate2 element in chain.ChainPolicy.ExtraStore)
                            sent.Add(X509CertificateLoader.LoadCertificate(element.RawData));
                    return true; // solo se observa la cadena; no se envían datos por esta conexión
                },
            }, timeout.Token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is SocketException or IOException
            or System.Security.Authentication.AuthenticationException or OperationCanceledException or InvalidOperationException)
        { /* sin certificado del servidor: nada que observar */ }
        if (leaf is null) return 0;
        using X509Certificate2 server = leaf;
        X509Certificate2[] built = await Task.Run<X509Certificate2[]>(() =>
        {
            using X509Chain chain = new();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Unlike Trusted, this build allows downloads, with a 15-second URL timeout, so
            // Windows can fetch missing intermediates.
            chain.ChainPolicy.DisableCertificateDownloads = false;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
            // Requires the chain to be valid for the application policy with this OID.
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
            chain.ChainPolicy.ExtraStore.AddRange(sent);
            // Both a successful build and a hostname match, with wildcards and common-name
            // fallback allowed, are required. Otherwise nothing is saved.
            if (!chain.Build(server) || !server.MatchesHostname(host, true, true)) return [];
            // Skip(1) drops the leaf. For a chain of leaf, intermediate and root this yields the
            // intermediate and the root, and IsIntermediate later discards the self-issued root.
            return [.. chain.ChainElements.Skip(1).Select(e => X509CertificateLoader.LoadCertificate(e.Certificate.RawData))];
        }, timeout.Token);
        // Storage or certificate errors while saving count as nothing learned.
        try { return SaveLearned(built, componentRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return 0; }
    }

    /// <summary>Arranca el sidecar, espera su evento ready, pide tls-check y lee la línea de
    /// resultado por host. Tope de 75 s; sin respuesta válida devuelve null.</summary>
    internal static async Task<IReadOnlyList<CiecTlsHost>?> CheckAsync(
        Func<ProcessStartInfo> start, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // 75 seconds in total covers the start, the ready line, the check and the process exit.
        timeout.CancelAfter(TimeSpan.FromSeconds(75));
        Process? process = null;
        try
        {
            process = Process.Start(start());
            if (process is null) return null;
            // Stderr is drained in the background so that a full pipe cannot stall the sidecar.
            // Read errors there are ignored.
            _ = Task.Run(async () =>
            {
                char[] buffer = new char[1024];
                try { while (await process.StandardError.ReadAsync(buffer) > 0) { } }
                catch (Exception) { }
            });
            string? ready = await process.StandardOutput.ReadLineAsync(timeout.Token);
            // The first stdout line must begin with the ready event, compared ordinally. Any other
            // first line ends the check with null.
            if (ready is null || !ready.StartsWith("{\"event\":\"ready\"", StringComparison.Ordinal)) return null;
            // One JSON request line is sent, then flushed so the sidecar receives it immediately.
            await process.StandardInput.WriteLineAsync("{\"action\":\"tls-check\"}".AsMemory(), timeout.Token);
            await process.StandardInput.FlushAsync(timeout.Token);
            // Exactly one response line is read. It is parsed only if the process then exits with
            // code 0.
            string? line = await process.StandardOutput.ReadLineAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return line is null || process.ExitCode != 0 ? null : ParseCheck(line);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is OperationCanceledException or IOException
            or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
        finally
        {
            if (process is not null)
            {
                // Kills the whole process tree if it is still running, for example after a
                // timeout. Errors from a process that has already exited are ignored.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                process.Dispose();
            }
        }
    }

    /// <summary>Una pasada y, si Windows puede completar la cadena, una
    /// recomprobación.</summary>
    internal static async Task<CiecTlsResult> PrepareAsync(Func<ProcessStartInfo> start, string componentRoot,
        Action<string> status, CancellationToken token,
        Func<string, CancellationToken, Task<int>>? learn = null)
    {
        // The default learns through LearnAsync. Supplying learn replaces it without opening
        // network connections.
        learn ??= (host, cancel) => LearnAsync(host, componentRoot, cancel);
        status(CheckingMessage);
        IReadOnlyList<CiecTlsHost>? hosts = await CheckAsync(start, token);
        // A failed diagnosis does not block. The result is ready with an empty message.
        if (hosts is null) return new CiecTlsResult(true, ""); // sin diagnóstico no se bloquea
        // Certificate is not handled by the switch, so it falls through to the learning step
        // below.
        switch (Evaluate(hosts))
        {
            case CiecTlsVerdict.Ok:
            case CiecTlsVerdict.Other:
                return new CiecTlsResult(true, "");
            case CiecTlsVerdict.Network:
                return new CiecTlsResult(false, NetworkMessage);
        }
        status("Completando el certificado de seguridad del SAT con Windows…");
        int learned = 0;
        // Learning runs sequentially, only for hosts classified as Certificate, and adds up the
        // number of new certificates saved.
        foreach (string host in hosts.Where(h => Classify(h.Errno) == CiecTlsVerdict.Certificate)
            .Select(h => h.Host))
            learned += await learn(host, token);
        // A recheck runs only if something new was saved, so a second failing pass is not
        // repeated.
        if (learned > 0)
        {
            status(CheckingMessage);
            IReadOnlyList<CiecTlsHost>? rechecked = await CheckAsync(start, token);
            if (rechecked is not null)
            {
                CiecTlsVerdict verdict = Evaluate(rechecked);
                // A recheck giving Network, or a null recheck, also ends in the certificate
                // failure below.
                if (verdict is CiecTlsVerdict.Ok or CiecTlsVerdict.Other)
                    return new CiecTlsResult(true, CompletedMessage);
            }
        }
        return new CiecTlsResult(false, CertificateMessage);
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // The temporary file sits beside the target with a unique GUID suffix, so concurrent
        // writers do not collide and the move stays within one folder.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move with overwrite replaces the target in a single step. After a failed write or
        // move, finally removes the leftover temporary file.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, overwrite: true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
