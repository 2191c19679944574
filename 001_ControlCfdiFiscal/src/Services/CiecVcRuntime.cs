/*
 * Checks whether vcruntime140.dll is installed and recent enough, and can download, verify and run
 * Microsoft's installer. State looks at each candidate path and reports Missing, Old or Ok against
 * a minimum version. Question, Declined and Outcome turn those states and installer exit codes
 * into user-facing Spanish text. InstallFromMicrosoftAsync runs the install in order: download
 * into a fresh temp folder, require a valid Authenticode signature from Microsoft, start the
 * installer elevated, then re-read State to decide success. Its delegate parameters default to the
 * real download, signature, run and state methods, and callers can replace them.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace ControlCfdiFiscal.Services;

// Paquete gratuito de Microsoft que usa el PHP portable de la descarga con CIEC.
// La e.firma no lo necesita. La instalación pide el permiso de Windows.
internal static class CiecVcRuntime
{
    /// <summary>
    /// Field order and types mirror the native trust-data structure that WinVerifyTrust reads, so
    /// the Sequential layout must be kept; cbStruct carries the managed size so the API knows how
    /// large the block is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// Native file-info block that WinTrustData.pFile points to; only cbStruct and the path pointer
    /// are filled, and the handle and subject stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        nint hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Also shown in the failure messages so the user can install by hand.
    /// </summary>
    internal const string DownloadUrl = "https://aka.ms/vc14/vc_redist.x64.exe";
    /// <summary>
    /// Size bounds for the download: under 1 MiB (1,048,576 bytes) counts as incomplete, and over
    /// 120 MiB (125,829,120 bytes) is rejected.
    /// </summary>
    internal const long MinBytes = 1024 * 1024;
    internal const long MaxBytes = 120L * 1024 * 1024;
    internal static readonly Version MinimumVersion = new(14, 44);

    /// <summary>
    /// Either the system-wide copy or the copy in the app's own php folder can satisfy the check; a
    /// new array is built on each call.
    /// </summary>
    internal static IReadOnlyList<string> Candidates() => new[]
    {
        Path.Combine(Environment.SystemDirectory, "vcruntime140.dll"),
        Path.Combine(AppContext.BaseDirectory, "CiecHttp", "runtime", "php",
            "vcruntime140.dll"),
    };

    /// <summary>
    /// Reads the four-part version from the file's version resource. It returns null when the file
    /// is absent or unreadable, and State then treats that file as below the minimum.
    /// </summary>
    internal static Version? FileVersion(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            return new Version(
                info.FileMajorPart,
                info.FileMinorPart,
                info.FileBuildPart,
                info.FilePrivatePart);
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// exists and version default to the real file checks; passing them lets the decision run
    /// without touching disk.
    /// </summary>
    internal static CiecVcState State(
        IEnumerable<string>? candidates = null,
        Func<string, bool>? exists = null,
        Func<string, Version?>? version = null)
    {
        exists ??= File.Exists;
        version ??= FileVersion;
        // The result is Missing only when no candidate exists at all; an existing but unreadable
        // file still counts as present and leads to Old.
        var present = (candidates ?? Candidates()).Where(exists).ToArray();
        if (present.Length == 0)
        {
            return CiecVcState.Missing;
        }

        // One good copy is enough: a system copy at 14.38 plus a bundled copy at 14.44 gives Ok.
        return present.Any(path => version(path) is { } v &&
                                   v >= MinimumVersion)
            ? CiecVcState.Ok
            : CiecVcState.Old;
    }

    /// <summary>
    /// Missing gets a yes/no install prompt; any other state adds a Cancel choice meaning do not
    /// start.
    /// </summary>
    internal static string Question(CiecVcState state) => state == CiecVcState.Missing
        ? "Para descargar con CIEC falta un componente gratuito de Microsoft: " +
          "«Visual C++ Redistributable x64» (unos 25 MB). La descarga con e.firma no lo necesita.\n\n" +
          "Sí: descargarlo del sitio oficial de Microsoft e instalarlo ahora. Windows te pedirá permiso.\n" +
          "No: no instalar por ahora."
        : "La computadora tiene una versión anterior del componente gratuito de Microsoft " +
          "«Visual C++ Redistributable x64» que usa la descarga con CIEC. Microsoft pide una " +
          "versión igual o más reciente que la del programa.\n\n" +
          "Sí: actualizarlo ahora desde el sitio oficial de Microsoft (recomendado). Windows te pedirá permiso.\n" +
          "No: continuar sin actualizar.\n" +
          "Cancelar: no iniciar.";

    internal static string Declined =>
        "No se inició la descarga con CIEC: falta el componente gratuito de Microsoft " +
        "«Visual C++ Redistributable x64». Vuelve a pulsar Iniciar para instalarlo, o instálalo " +
        "tú desde https://aka.ms/vc14/vc_redist.x64.exe. La e.firma no lo necesita.";

    /// <summary>
    /// Success is judged by the state read after the installer, not by its exit code; the code only
    /// shapes the text. With Ok, code 3010 adds a restart hint. Otherwise 1602 and 1618 get the
    /// cancelled and busy messages, and any other code gets the generic one.
    /// </summary>
    internal static string Outcome(int code, CiecVcState after) => after == CiecVcState.Ok
        ? "Listo: quedó instalado el componente de Microsoft. Continúa la descarga con CIEC." +
          (code == 3010 ? " Windows recomienda reiniciar cuando termines." : "")
        : code switch
        {
            1602 => "Se canceló la instalación del componente de Microsoft. La descarga con CIEC no se inició.",
            1618 => "Windows está terminando otra instalación. Espera a que termine y vuelve a pulsar Iniciar.",
            _ => $"No se pudo instalar el componente de Microsoft (código {code}). " +
                 $"Reinicia la computadora y vuelve a intentar, o instálalo desde {DownloadUrl}.",
        };

    internal static async Task<CiecVcInstallResult> InstallFromMicrosoftAsync(
        Action<string> status,
        CancellationToken token,
        Func<string, CancellationToken, Task<string>>? download = null,
        Func<string, bool>? signedByMicrosoft = null,
        Func<string, Task<int>>? run = null,
        Func<CiecVcState>? state = null)
    {
        download ??= DownloadAsync;
        signedByMicrosoft ??= SignedByMicrosoft;
        run ??= RunInstallerAsync;
        state ??= () => State();
        // Each call gets a new GUID-named folder, so FileMode.CreateNew in DownloadAsync never
        // meets a leftover file from an earlier run.
        var folder = Path.Combine(Path.GetTempPath(),
            "ControlCfdi-VC-" + Guid.NewGuid().ToString("N"));
        try
        {
            status("Descargando el componente gratuito de Microsoft (unos 25 MB)…");
            string file;
            try
            {
                file = await download(folder, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation requested through token propagates. A TaskCanceledException
                // raised while token is not cancelled falls through to the next catch and becomes
                // a failure message.
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
            {
                return new CiecVcInstallResult(false,
                    "No se pudo descargar el componente de Microsoft. Comprueba tu conexión a " +
                    "internet y vuelve a pulsar Iniciar, o instálalo desde " +
                    $"{DownloadUrl}.");
            }

            status("Comprobando la firma digital de Microsoft…");
            // The installer is never executed unless both the Authenticode check and the Microsoft
            // subject check pass.
            if (!signedByMicrosoft(file))
            {
                return new CiecVcInstallResult(false,
                    "El archivo descargado no tiene una firma digital válida de Microsoft y no " +
                    "se ejecutó. Vuelve a intentar más tarde o instálalo desde " +
                    $"{DownloadUrl}.");
            }

            status("Instalando el componente de Microsoft. Acepta el permiso de Windows y espera a que termine…");
            int code;
            try
            {
                code = await run(file).ConfigureAwait(false);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Native error 1223 is handled before the general Win32Exception catch so that a
                // refused Windows permission prompt gets its own message.
                return new CiecVcInstallResult(false,
                    "No se dio el permiso de Windows; el componente de Microsoft no se instaló. " +
                    "La descarga con CIEC no se inició.");
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                or InvalidOperationException)
            {
                return new CiecVcInstallResult(false,
                    "No se pudo abrir el instalador de Microsoft. " +
                    $"Instálalo desde {DownloadUrl}.");
            }

            // Re-checking the DLLs catches installers that exit with some code yet leave an old or
            // missing runtime.
            var after = state();
            return new CiecVcInstallResult(after == CiecVcState.Ok, Outcome(code, after));
        }
        finally
        {
            // Cleanup runs whether the method returned, failed or was cancelled, and it removes
            // the installer and any partial file. A folder that cannot be deleted is left behind
            // so it does not hide the real result.
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Carpeta temporal descartable.
            }
        }
    }

    internal static async Task<string> DownloadAsync(
        string folder, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "vc_redist.x64.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead lets the declared length be checked before any of the body is read.
        using var response = await http.GetAsync(
            DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // This rejects early only when the header declares too much; a missing or smaller header
        // still goes through the running count below.
        if (response.Content.Headers.ContentLength is { } length &&
            length > MaxBytes)
        {
            throw new InvalidDataException("Descarga demasiado grande.");
        }

        await using var input = await response.Content
            .ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = new FileStream(
            target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        // Counting bytes as they arrive stops an oversized body even when Content-Length is absent
        // or understated. The chunk that pushes total past 125,829,120 throws before it is
        // written.
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > MaxBytes)
            {
                throw new InvalidDataException("Descarga demasiado grande.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), token)
                .ConfigureAwait(false);
        }

        await output.FlushAsync(token).ConfigureAwait(false);
        // A body under 1 MiB throws here; the partial file goes away when the caller deletes the
        // folder.
        if (total < MinBytes)
        {
            throw new InvalidDataException("Descarga incompleta.");
        }

        return target;
    }

    internal static async Task<int> RunInstallerAsync(string file)
    {
        // The runas verb needs UseShellExecute = true and asks Windows for elevation. /passive
        // shows progress without questions, and /norestart leaves rebooting to the user, which
        // exit code 3010 then reports.
        var info = new System.Diagnostics.ProcessStartInfo(file,
            "/install /passive /norestart")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using var process = System.Diagnostics.Process.Start(info)
            ?? throw new InvalidOperationException("No se abrió el instalador.");
        // The wait takes no token, so once the installer starts, cancellation cannot abandon it.
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>
    /// The signature check runs first, so the subject is only read from a file whose signature
    /// verified.
    /// </summary>
    internal static bool SignedByMicrosoft(string file) =>
        AuthenticodeValid(file) && SignerIsMicrosoft(file);

    internal static bool SignerIsMicrosoft(string file)
    {
        try
        {
            // The signer's certificate subject is split on commas, and one trimmed part must equal
            // O=Microsoft Corporation exactly, case included.
            var subject = X509Certificate.CreateFromSignedFile(file).Subject;
            return subject.Split(',')
                .Select(p => p.Trim())
                .Contains("O=Microsoft Corporation", StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    internal static bool AuthenticodeValid(string file)
    {
        if (!File.Exists(file))
        {
            return false;
        }

        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // The path and the file-info block live in unmanaged memory because the native structs
        // hold raw pointers; the finally block frees both.
        var pathPtr = Marshal.StringToHGlobalUni(Path.GetFullPath(file));
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pathPtr,
            }, fileInfoPtr, false);
            // dwUnionChoice selects the pFile member. dwStateAction 1 runs the verification and
            // keeps state data, which the second call releases.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pFile = fileInfoPtr,
                dwStateAction = 1,
            };
            var code = WinVerifyTrust(nint.Zero, ref action, ref data);
            // Switching to state action 2 closes the state the first call opened; only the first
            // call's result counts.
            data.dwStateAction = 2;
            WinVerifyTrust(nint.Zero, ref action, ref data);
            // Any nonzero result, such as from an unsigned or altered file, gives false.
            return code == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }
}
