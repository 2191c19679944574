/*
 * Runs the app in an isolated QA mode, but only when it is started with "--qa-preload" and the
 * path to a manifest. Start checks the manifest and its paths, sets the static Current and creates
 * an empty store folder. When Current is set, Position hides windows, Notice logs messages to
 * notices.json instead of showing message boxes, and Folder and Export hand out the planned paths
 * in order. Run loads the runner assembly and awaits its static NativeQa.Run. If anything fails,
 * Run writes the error to a file and shuts the app down with code 7.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace ControlCfdiFiscal.Services;

/// <summary>QA-only isolation and invisible windows. Inactive without the pre-ready handoff.</summary>
internal sealed class LocalQaSession
{
    private readonly string runner;
    private readonly Queue<string> folders;
    private readonly Queue<string> exports;

    /// <summary>
    /// Null means normal operation. It is assigned only at the end of a successful Start, and
    /// Position, Notice and OfficeBranding.ForReports change their behavior when it is set.
    /// </summary>
    internal static LocalQaSession? Current { get; private set; }
    internal string Root { get; }
    internal string StoreRoot => Path.Combine(Root, "store");
    internal string Scope => "Precarga-local-QA-" + Root;

    private LocalQaSession(string root, string runner, IEnumerable<string> folders, IEnumerable<string> exports)
    {
        Root = root;
        this.runner = runner;
        this.folders = new Queue<string>(folders);
        this.exports = new Queue<string>(exports);
    }

    internal static bool Start(string[] args)
    {
        // Without the flag this returns false and startup goes on normally. Once the flag is
        // present, any mismatch below throws instead of falling back to normal mode.
        if (args.Length == 0 || args[0] != "--qa-preload") return false;
        if (args.Length != 2) throw new ArgumentException("QA requiere manifiesto local aislado.");
        var manifestPath = Path.GetFullPath(args[1]);
        // The temp path is normalized to end in exactly one separator, so the prefix test only
        // passes for files inside the temp directory.
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!manifestPath.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
            new FileInfo(manifestPath).Length > 20_000) throw new ArgumentException("Manifiesto QA fuera de Temp o demasiado grande.");
        using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
        var manifest = document.RootElement;
        var token = manifest.GetProperty("Token").GetString();
        // The token must have at least 32 characters and equal the CFDI_LOCAL_QA_TOKEN environment
        // variable of this process.
        if (token is not { Length: >= 32 } || token != Environment.GetEnvironmentVariable("CFDI_LOCAL_QA_TOKEN"))
            throw new ArgumentException("Admisión QA no corresponde al proceso.");
        var root = Path.GetDirectoryName(manifestPath)!;
        var fragment = Path.GetFileName(root);
        if (!fragment.StartsWith("PrecargaV34-QA-", StringComparison.Ordinal))
            throw new ArgumentException("Carpeta QA no corresponde.");
        string Safe(string? value)
        {
            var candidate = Path.GetFullPath(value!);
            // The separator is appended before the prefix test. With root
            // C:\Temp\PrecargaV34-QA-1, the path C:\Temp\PrecargaV34-QA-10\a is rejected even
            // though it shares the text prefix, and the root itself is rejected too.
            if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Ruta QA fuera del aislamiento.");
            return candidate;
        }
        var runnerPath = Safe(manifest.GetProperty("Runner").GetString());
        if (Path.GetFileName(runnerPath) != "NativeQa.dll") throw new ArgumentException("Ejecutor QA no corresponde.");
        var folderPlan = manifest.GetProperty("Folders").EnumerateArray().Select(x => Safe(x.GetString())).ToArray();
        var exportPlan = manifest.GetProperty("Exports").EnumerateArray().Select(x => Safe(x.GetString())).ToArray();
        // The reparse-point test covers only the root and each planned folder; export paths are
        // checked by Safe alone.
        foreach (var item in new[] { root }.Concat(folderPlan))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("QA no admite carpetas redirigidas.");
        // The store folder must not exist yet, so every QA run starts from an empty store created
        // right after Current is set.
        if (Directory.Exists(Path.Combine(root, "store")))
            throw new ArgumentException("QA requiere almacén nuevo; no reutiliza expedientes.");
        Current = new LocalQaSession(root, runnerPath, folderPlan, exportPlan);
        Directory.CreateDirectory(Current.StoreRoot);
        return true;
    }

    internal string Folder()
    {
        // Planned folders come out in manifest order, each only once. A request beyond the planned
        // count throws.
        if (folders.Count == 0) throw new InvalidOperationException("QA sin carpeta prevista.");
        return folders.Dequeue();
    }

    internal string Export()
    {
        if (exports.Count == 0) throw new InvalidOperationException("QA sin exportación prevista.");
        return exports.Dequeue();
    }

    internal static void Position(Window window)
    {
        if (Current is null) return;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is placed at a fixed negative left coordinate, opens without taking focus and
        // stays off the taskbar.
        window.Left = -4096;
        window.Top = 0;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
    }

    private readonly List<string> notices = [];

    internal static void Notice(Window owner, string text, string title)
    {
        if (Current is null)
        {
            MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Entries build up across calls. Every call rewrites notices.json with the full list as a
        // JSON array of "title: text" strings.
        Current.notices.Add(title + ": " + text);
        File.WriteAllText(Path.Combine(Current.Root, "notices.json"), JsonSerializer.Serialize(Current.notices));
    }

    internal async Task Run(Window window)
    {
        try
        {
            var assembly = Assembly.LoadFrom(runner);
            var type = assembly.GetType("NativeQa") ?? throw new InvalidOperationException("Ejecutor QA incompleto.");
            var method = type.GetMethod("Run", BindingFlags.Public | BindingFlags.Static) ?? throw new InvalidOperationException("Ejecutor QA incompleto.");
            // The runner's Run must be public, static and return a Task. ConfigureAwait(true)
            // brings the continuation back to the calling context, the UI thread for WPF callers.
            await ((Task)method.Invoke(null, [window, Root])!).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // Any failure in loading, lookup, the cast or the runner itself leaves its full text
            // in native-failure.txt, and the app then ends with exit code 7.
            File.WriteAllText(Path.Combine(Root, "native-failure.txt"), error.ToString());
            Application.Current.Shutdown(7);
        }
    }
}
