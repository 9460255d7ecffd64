/*
 * Builds an index of rundown declarations from JSON files under the given root folders, keeps that
 * index for a limited time, and loads the lobby-code settings from a sectioned cfg file. Scan
 * walks each root and keeps files whose name or folder marks them as rundown data. It reads
 * id/name pairs from them and tags each pair with the package found by walking up to a
 * manifest.json. RundownIndexCache reuses one scan under a lock until MaxAge passes.
 * LobbyCodeSettingsStore creates the cfg once, seeding it from an older JSON config when one is
 * found. Resolve then re-reads the file on every call, and when the file is missing, unreadable or
 * broken it falls back to the last settings that parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CustomLobbyCode.Core
{
    /// <summary>
    /// Maps a persistent map id to its package rundown name and version by scanning
    /// the map data on disk. A full game dump is one whose file name starts with GameData_.
    /// Every declaration remembers its file, its package and the kind of source it came from.
    /// </summary>
    public sealed class RundownIndex
    {
        /// <summary>Largest rundown file that is scanned; larger files are skipped.</summary>
        public const long MaxFileBytes = 16L * 1024 * 1024;

        /// <summary>
        /// Shared index with no declarations and no warnings; the cache starts with it and falls
        /// back to it when its factory throws or returns null.
        /// </summary>
        public static readonly RundownIndex Empty = new RundownIndex(new List<RundownDeclaration>(), new List<string>());

        /// <summary>
        /// Alternative spellings tried in array order by TryGetAny, and the first one present wins:
        /// an object holding both "persistentID" and "PersistentId" uses the first.
        /// </summary>
        private static readonly string[] IdNames = { "persistentID", "PersistentID", "PersistentId", "persistentId" };
        private static readonly string[] NameNames = { "name", "Name" };
        private static readonly string[] DatablockNames = { "datablock", "Datablock", "DataBlock" };
        /// <summary>
        /// Unlike the other name lists, ReadBlocks reads every key listed here, so an object
        /// carrying both a "Blocks" and a "blocks" array contributes the entries of both.
        /// </summary>
        private static readonly string[] BlocksNames = { "Blocks", "blocks" };

        /// <summary>
        /// Kept in scan order; several declarations may share one id, for example the same rundown
        /// in a package and in an export copy, which is why ForId returns a sequence.
        /// </summary>
        private readonly List<RundownDeclaration> _declarations;

        private RundownIndex(List<RundownDeclaration> declarations, List<string> warnings)
        {
            _declarations = declarations;
            Warnings = warnings;
        }

        public IReadOnlyList<RundownDeclaration> Declarations => _declarations;
        /// <summary>
        /// Messages collected during the scan, in the order the failures happened; a skipped file
        /// that was only too large or empty leaves no message here.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>
        /// Lazy linear search that yields every declaration with the given id in scan order.
        /// Because TryReadId never accepts zero, ForId(0) always yields nothing.
        /// </summary>
        public IEnumerable<RundownDeclaration> ForId(uint id)
        {
            for (var i = 0; i < _declarations.Count; i++)
            {
                if (_declarations[i].Id == id)
                {
                    yield return _declarations[i];
                }
            }
        }

        /// <summary>Walks every root for JSON files that look like rundown dumps.</summary>
        public static RundownIndex Scan(IEnumerable<string> roots)
        {
            // One list is shared by all roots, so a file reachable from two overlapping roots is
            // indexed twice.
            var declarations = new List<RundownDeclaration>();
            var warnings = new List<string>();
            // A null root list gives an index with no declarations and no warnings.
            if (roots != null)
            {
                foreach (var root in roots)
                {
                    // Blank roots and roots that are not existing directories are skipped without
                    // a warning.
                    if (string.IsNullOrWhiteSpace(root))
                    {
                        continue;
                    }

                    try
                    {
                        if (!Directory.Exists(root))
                        {
                            continue;
                        }

                        ScanRoot(root, declarations, warnings);
                    }
                    catch (Exception ex)
                    {
                        // A failure in one root becomes a warning and the loop moves on to the
                        // next root, so declarations already collected from earlier roots are
                        // kept.
                        warnings.Add("scan failed for " + root + ": " + ex.GetType().Name + " " + ex.Message);
                    }
                }
            }

            return new RundownIndex(declarations, warnings);
        }

        /// <summary>
        /// Handles each JSON file under one root in turn: candidate filter, size check, read,
        /// parse, then package lookup. A failed read or parse adds a warning and moves to the next
        /// file.
        /// </summary>
        private static void ScanRoot(string root, List<RundownDeclaration> declarations, List<string> warnings)
        {
            string full;
            try
            {
                // The full path is used both for enumeration and as the point where FindPackage
                // stops climbing; a root that cannot be turned into a full path is dropped without
                // a warning.
                full = Path.GetFullPath(root);
            }
            catch (Exception)
            {
                return;
            }

            IEnumerable<string> files;
            try
            {
                // Enumeration is lazy, so an exception raised while iterating the loop below is
                // not caught here; it reaches the catch in Scan and ends the scan of this root.
                files = Directory.EnumerateFiles(full, "*.json", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                warnings.Add("enumerate failed for " + full + ": " + ex.GetType().Name);
                return;
            }

            foreach (var path in files)
            {
                if (!IsCandidate(path))
                {
                    continue;
                }

                long length;
                try
                {
                    length = new FileInfo(path).Length;
                }
                catch (Exception)
                {
                    continue;
                }

                // Empty files and files above MaxFileBytes (16 × 1024 × 1024 = 16,777,216 bytes)
                // are skipped silently.
                if (length <= 0 || length > MaxFileBytes)
                {
                    continue;
                }

                string text;
                try
                {
                    text = File.ReadAllText(path, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    warnings.Add("read failed " + path + ": " + ex.GetType().Name);
                    continue;
                }

                List<KeyValuePair<uint, string>> blocks;
                try
                {
                    // Invalid JSON, or nesting deeper than 64 levels, throws from
                    // JsonDocument.Parse and lands in the catch below as a parse warning.
                    blocks = ReadBlocks(text);
                }
                catch (Exception ex)
                {
                    warnings.Add("parse failed " + path + ": " + ex.GetType().Name);
                    continue;
                }

                // A file without any usable block never triggers the package lookup.
                if (blocks.Count == 0)
                {
                    continue;
                }

                // The package is looked up once per file and shared by all of its blocks. The
                // source kind depends on the file name and on whether a manifest was found.
                var package = FindPackage(full, path);
                var source = ClassifySource(path, package.HasManifest);
                foreach (var block in blocks)
                {
                    declarations.Add(new RundownDeclaration
                    {
                        Id = block.Key,
                        Name = block.Value,
                        FilePath = path,
                        PackageDirectory = package.Directory,
                        PackageName = package.Name,
                        PackageVersion = package.Version,
                        HasManifest = package.HasManifest,
                        Source = source,
                    });
                }
            }
        }

        /// <summary>A file is scanned if its name mentions the rundown or it sits in a Rundown folder.</summary>
        internal static bool IsCandidate(string path)
        {
            // Matching ignores case. For example, "MyRundown.json" matches by name,
            // "Rundown/levels.json" matches by its parent folder, and "Custom/levels.json" matches
            // neither.
            var file = Path.GetFileName(path);
            if (file.Length == 0)
            {
                return false;
            }

            if (file.IndexOf("rundown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // GetDirectoryName returns null for a root path; the empty fallback then yields an
            // empty parent that never equals "Rundown".
            var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);
            return string.Equals(parent, "Rundown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file not named GameData_ is ModData. A GameData_ file outside any package is
        /// ExportCopy. Inside a package, it is ExportCopy when any folder on its path is in the
        /// list below, and PackageFull otherwise. For example, Pkg/backups/GameData_Rundown.json
        /// inside a package gives ExportCopy because of "backups".
        /// </summary>
        internal static DeclarationSource ClassifySource(string file, bool insidePackage)
        {
            if (!IsFullDump(file))
            {
                return DeclarationSource.ModData;
            }

            if (!insidePackage)
            {
                return DeclarationSource.ExportCopy;
            }

            // Every folder of the full directory path is checked, including folders above the
            // package and the scan root. Both separator characters are split on, and names are
            // lowered first, so "Backups" and "backups" both match.
            foreach (var segment in (Path.GetDirectoryName(file) ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (segment.ToLowerInvariant())
                {
                    case "_backup":
                    case "backup":
                    case "backups":
                    case "dump":
                    case "dumps":
                    case "example":
                    case "examples":
                    case "export":
                    case "exports":
                    case "reference":
                    case "references":
                    case "template":
                    case "templates":
                        return DeclarationSource.ExportCopy;
                }
            }

            return DeclarationSource.PackageFull;
        }

        /// <summary>A full game dump, not a package's shallow one.</summary>
        internal static bool IsFullDump(string path)
        {
            // Only the file name is tested, with a case-insensitive prefix match, so
            // "gamedata_x.json" counts as a full dump.
            return Path.GetFileName(path).StartsWith("GameData_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads {id,name} pairs from every Rundown block, tolerating the wrapper shapes GameData needs.</summary>
        internal static List<KeyValuePair<uint, string>> ReadBlocks(string text)
        {
            var result = new List<KeyValuePair<uint, string>>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            // Trailing commas and comments are allowed so hand-edited files still parse; MaxDepth
            // bounds how deeply nested a document may be.
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 };
            using var doc = JsonDocument.Parse(text, options);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    TryReadBlock(element, result);
                }

                return result;
            }

            // A root that is a string, number or literal holds no blocks.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            var foundArray = false;
            foreach (var key in BlocksNames)
            {
                if (TryGet(root, key, out var blocks) && blocks.ValueKind == JsonValueKind.Array)
                {
                    foundArray = true;
                    foreach (var element in blocks.EnumerateArray())
                    {
                        TryReadBlock(element, result);
                    }
                }
            }

            // The root is read as one block only when no Blocks key held an array; a root whose
            // Blocks key holds an object or a string is therefore still tried as a block itself.
            if (!foundArray)
            {
                TryReadBlock(root, result);
            }

            return result;
        }

        /// <summary>
        /// Adds a pair only when the element is an object, has no string datablock other than
        /// "Rundown", and has a valid id and a non-blank string name; the name is trimmed. For
        /// example, {"persistentID":"3","name":" X "} gives (3,"X"), while
        /// {"datablock":"Level",...} is skipped.
        /// </summary>
        private static void TryReadBlock(JsonElement element, List<KeyValuePair<uint, string>> result)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // A datablock that is absent or is not a string (a number, null) does not exclude the
            // block; only a string naming another datablock does.
            if (TryGetAny(element, DatablockNames, out var datablock)
                && datablock.ValueKind == JsonValueKind.String
                && !string.Equals(datablock.GetString(), "Rundown", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!TryGetAny(element, IdNames, out var idElement))
            {
                return;
            }

            if (!TryReadId(idElement, out var id))
            {
                return;
            }

            if (!TryGetAny(element, NameNames, out var nameElement))
            {
                return;
            }

            if (nameElement.ValueKind != JsonValueKind.String)
            {
                return;
            }

            var name = nameElement.GetString();
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            result.Add(new KeyValuePair<uint, string>(id, name.Trim()));
        }

        /// <summary>
        /// Accepts whole numbers from 1 to uint.MaxValue, written either as a JSON number or as a
        /// string of decimal digits. Values such as 1.5, -1 and 4294967296 fail TryGetUInt32, and
        /// zero is rejected on every path.
        /// </summary>
        private static bool TryReadId(JsonElement element, out uint id)
        {
            id = 0;
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    if (element.TryGetUInt32(out id))
                    {
                        return id != 0;
                    }

                    if (element.TryGetInt64(out var signed) && signed > 0 && signed <= uint.MaxValue)
                    {
                        id = (uint)signed;
                        return id != 0;
                    }

                    return false;
                case JsonValueKind.String:
                    // NumberStyles.None allows digits only: "42" gives 42, while " 42", "+42" and
                    // "4,200" are rejected.
                    return uint.TryParse(element.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// TryGetProperty matches names exactly and is case-sensitive, which is why the name lists
        /// spell out each casing.
        /// </summary>
        private static bool TryGet(JsonElement element, string name, out JsonElement value)
        {
            if (element.TryGetProperty(name, out value))
            {
                return true;
            }

            value = default;
            return false;
        }

        private static bool TryGetAny(JsonElement element, string[] names, out JsonElement value)
        {
            for (var i = 0; i < names.Length; i++)
            {
                if (element.TryGetProperty(names[i], out value))
                {
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>Walks up until a directory holds a manifest.json, which is how a package root is named.</summary>
        private static PackageInfo FindPackage(string scanRoot, string file)
        {
            var current = Path.GetDirectoryName(file);
            while (!string.IsNullOrEmpty(current))
            {
                // Computed before the manifest check, so the scan root's own manifest is still
                // honoured before the walk stops there.
                var atRoot = string.Equals(Path.GetFullPath(current), Path.TrimEndingDirectorySeparator(scanRoot), StringComparison.OrdinalIgnoreCase);
                var manifest = Path.Combine(current, "manifest.json");
                if (File.Exists(manifest))
                {
                    var name = string.Empty;
                    var version = string.Empty;
                    try
                    {
                        // Only "name" and "version_number" are read, and only when they are
                        // strings; both are trimmed, and either stays empty when it is missing or
                        // has another type.
                        using var doc = JsonDocument.Parse(File.ReadAllText(manifest, Encoding.UTF8), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            if (doc.RootElement.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                            {
                                name = (nameEl.GetString() ?? string.Empty).Trim();
                            }

                            if (doc.RootElement.TryGetProperty("version_number", out var versionEl) && versionEl.ValueKind == JsonValueKind.String)
                            {
                                version = (versionEl.GetString() ?? string.Empty).Trim();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Unreadable manifest: keep the package paths, drop the names.
                    }

                    // HasManifest is true even when the manifest failed to parse, so the file
                    // still counts as inside a package, only with an empty name and version.
                    return new PackageInfo(current, name, version, true);
                }

                if (atRoot)
                {
                    break;
                }

                current = Path.GetDirectoryName(current);
            }

            return new PackageInfo(string.Empty, string.Empty, string.Empty, false);
        }

        private readonly struct PackageInfo
        {
            public PackageInfo(string directory, string name, string version, bool hasManifest)
            {
                Directory = directory;
                Name = name;
                Version = version;
                HasManifest = hasManifest;
            }

            public string Directory { get; }
            public string Name { get; }
            public string Version { get; }
            public bool HasManifest { get; }
        }
    }

    /// <summary>
    /// Reuses one scan until it is older than MaxAge.
    /// </summary>
    public sealed class RundownIndexCache
    {
        /// <summary>
        /// Called synchronously inside the lock whenever the cached index is stale.
        /// </summary>
        private readonly Func<RundownIndex> _factory;
        private readonly object _gate = new object();
        private RundownIndex _index = RundownIndex.Empty;
        /// <summary>
        /// MinValue marks an index that was never built or was invalidated.
        /// </summary>
        private DateTime _builtUtc = DateTime.MinValue;

        public RundownIndexCache(Func<RundownIndex> factory, TimeSpan maxAge)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            // A non-positive age falls back to 60 seconds here only; a zero or negative value
            // assigned to MaxAge later makes every Get rebuild.
            MaxAge = maxAge <= TimeSpan.Zero ? TimeSpan.FromSeconds(60) : maxAge;
        }

        public TimeSpan MaxAge { get; set; }

        /// <summary>
        /// Holds the lock across the rebuild, so concurrent callers wait and only one scan runs.
        /// With a MaxAge of 60 s, an index built at t=0 is returned at t=59.9 and rebuilt at t=60.
        /// </summary>
        public RundownIndex Get()
        {
            lock (_gate)
            {
                // If the system clock moves back, the difference is negative and the old index is
                // kept until the clock passes the original build time plus MaxAge.
                if (_builtUtc != DateTime.MinValue && (DateTime.UtcNow - _builtUtc) < MaxAge)
                {
                    return _index;
                }

                try
                {
                    _index = _factory() ?? RundownIndex.Empty;
                }
                catch (Exception)
                {
                    // A failing factory yields Empty, and the timestamp below is still set, so the
                    // empty index is served for the full MaxAge before the factory is tried again.
                    _index = RundownIndex.Empty;
                }

                _builtUtc = DateTime.UtcNow;
                return _index;
            }
        }

        /// <summary>
        /// Leaves _index in place; the next Get sees the reset timestamp and rebuilds before
        /// returning anything.
        /// </summary>
        public void Invalidate()
        {
            lock (_gate)
            {
                _builtUtc = DateTime.MinValue;
            }
        }
    }

    public sealed class LobbyCodeSettings
    {
        /// <summary>
        /// Percent-delimited tokens described in the header that BuildDefaultDocument writes into
        /// the cfg.
        /// </summary>
        public const string DefaultTemplate = "LF%OpenSlots% %Rundown% %Level% \"%ExpeditionName%\": `%LobbyID%`";

        public string Template { get; set; } = DefaultTemplate;
        public bool ResolveRundownToken { get; set; } = true;
        /// <summary>
        /// Only a positive, finite number is accepted from the cfg; any other value keeps this
        /// default.
        /// </summary>
        public double RundownIndexCacheSeconds { get; set; } = 60.0;
        public bool LogCopyResult { get; set; } = true;

        /// <summary>The [Menu] section; null until a file has been parsed.</summary>
        public MenuTextSettings? MenuText { get; set; }
    }

    /// <summary>What the last successful parse produced, and where it came from.</summary>
    public sealed class LobbyCodeResolution
    {
        /// <summary>
        /// Null arguments become defaults or empty strings, so readers of this object never see
        /// null.
        /// </summary>
        public LobbyCodeResolution(LobbyCodeSettings settings, string template, TemplateStatus status, string detail, string sourceKey)
        {
            Settings = settings ?? new LobbyCodeSettings();
            Template = template ?? string.Empty;
            Status = status;
            Detail = detail ?? string.Empty;
            SourceKey = sourceKey ?? string.Empty;
        }

        public LobbyCodeSettings Settings { get; }
        public string Template { get; }
        public TemplateStatus Status { get; }
        public string Detail { get; }
        public string SourceKey { get; }

        /// <summary>
        /// True only when Resolve found a non-empty template, because an empty template gets the
        /// source key "default" instead.
        /// </summary>
        public bool IsOwnConfig => SourceKey.StartsWith("cfg:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads/creates the cfg file. Template is the only key that must exist for it
    /// to count; an unparsable file keeps the last good settings instead of copying
    /// a half-parsed template.
    /// </summary>
    public sealed class LobbyCodeSettingsStore
    {
        /// <summary>
        /// SectionTemplate also serves as the key name looked up in the cfg and in the legacy JSON.
        /// </summary>
        public const string SectionTemplate = "Template";
        public const string SectionOptions = "Options";

        private readonly string _configPath;
        private readonly object _gate = new object();
        /// <summary>
        /// Null until the first read; afterwards it holds the last parsed settings, or defaults
        /// created when no read has succeeded yet.
        /// </summary>
        private LobbyCodeSettings _lastGoodSettings;
        /// <summary>
        /// Updated only by Resolve, so it reflects the most recent read.
        /// </summary>
        private TemplateStatus _lastStatus = TemplateStatus.Missing;
        private string _lastCreateError;

        public LobbyCodeSettingsStore(string configPath)
        {
            _configPath = configPath ?? throw new ArgumentNullException(nameof(configPath));
        }

        public string ConfigPath => _configPath;

        public TemplateStatus LastStatus
        {
            get
            {
                lock (_gate)
                {
                    return _lastStatus;
                }
            }
        }

        public string LastCreateError
        {
            get
            {
                lock (_gate)
                {
                    return _lastCreateError;
                }
            }
        }

        /// <summary>Writes the cfg once; never rewrites it afterwards. Non-fatal.</summary>
        public bool EnsureCreated()
        {
            lock (_gate)
            {
                _lastCreateError = null;
            }

            try
            {
                if (File.Exists(_configPath))
                {
                    return false;
                }

                var dir = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Settings recovered from a legacy JSON config take priority; otherwise the
                // defaults are written.
                var settings = ImportLegacySettings() ?? new LobbyCodeSettings();
                WriteAtomic(_configPath, BuildDefaultDocument(settings));
                return true;
            }
            catch (Exception ex)
            {
                lock (_gate)
                {
                    _lastCreateError = ex.GetType().Name + ": " + ex.Message;
                }

                return false;
            }
        }

        /// <summary>Reads the cfg; missing/invalid input never throws.</summary>
        public LobbyCodeResolution Resolve()
        {
            // The whole read runs under the lock, so concurrent calls are serialized and
            // _lastGoodSettings and _lastStatus stay in step.
            lock (_gate)
            {
                var settings = ReadSettings(out var status, out var detail);
                var template = settings.Template ?? string.Empty;
                // An empty template gives the "default" source key. When the file loaded fine, the
                // note added below explains why the template is empty.
                var sourceKey = template.Length == 0 ? "default" : "cfg:" + _configPath;
                if (template.Length == 0 && status == TemplateStatus.Ok)
                {
                    detail = detail + "; Template is empty, the game's own lobby code is copied";
                }

                _lastStatus = status;
                return new LobbyCodeResolution(settings, template, status, detail, sourceKey);
            }
        }

        /// <summary>
        /// Returns the freshly parsed settings with status Ok. When the file is Missing, Unreadable
        /// or Malformed, it returns the last good settings, or defaults if no read has succeeded
        /// yet, so callers always get a usable object.
        /// </summary>
        private LobbyCodeSettings ReadSettings(out TemplateStatus status, out string detail)
        {
            status = TemplateStatus.Missing;
            detail = "config file missing";
            if (!File.Exists(_configPath))
            {
                return _lastGoodSettings ?? (_lastGoodSettings = new LobbyCodeSettings());
            }

            string text;
            try
            {
                // A decoder that throws on invalid bytes makes a file that is not valid UTF-8
                // count as Unreadable, instead of being read with replacement characters.
                text = File.ReadAllText(_configPath, new UTF8Encoding(false, true));
            }
            catch (Exception ex)
            {
                status = TemplateStatus.Unreadable;
                detail = "config unreadable: " + ex.GetType().Name;
                return _lastGoodSettings ?? (_lastGoodSettings = new LobbyCodeSettings());
            }

            try
            {
                var settings = ParseSettings(text, out var warnings);
                _lastGoodSettings = settings;
                status = TemplateStatus.Ok;
                // Non-fatal notes, such as an option value that was rejected, are appended to the
                // detail, while the settings are still accepted.
                detail = warnings.Length == 0 ? "config loaded" : "config loaded; " + warnings;
                return settings;
            }
            catch (Exception ex)
            {
                status = TemplateStatus.Malformed;
                detail = "config malformed (" + ex.GetType().Name + ": " + ex.Message + "), keeping last good settings";
                return _lastGoodSettings ?? (_lastGoodSettings = new LobbyCodeSettings());
            }
        }

        /// <summary>Parses the cfg text. Throws when Template is absent or the file has errors.</summary>
        internal static LobbyCodeSettings ParseSettings(string text, out string warnings)
        {
            var document = CfgDocument.Parse(text);
            var settings = new LobbyCodeSettings();
            var notes = new List<string>();
            for (var i = 0; i < document.Errors.Count; i++)
            {
                notes.Add(document.Errors[i]);
            }

            if (!document.TryGet(SectionTemplate, out var template))
            {
                // The message names either the first parse error or the number of keys found, to
                // show why Template was not found.
                throw new InvalidDataException("no usable Template key (" + (document.Errors.Count > 0 ? document.Errors[0] : document.Entries.Count + " keys, none named Template") + ")");
            }

            settings.Template = template.Value;
            if (document.Errors.Count > 0)
            {
                // A broken file is not trusted even when Template survived untouched.
                throw new InvalidDataException("Template is present but the file has errors (" + document.Errors[0] + ")");
            }

            settings.MenuText = MenuTextSettings.Parse(document, notes);

            if (document.TryGet("ResolveRundownToken", out var resolve))
            {
                settings.ResolveRundownToken = ParseBool(resolve, settings.ResolveRundownToken, notes);
            }

            if (document.TryGet("LogCopyResult", out var log))
            {
                settings.LogCopyResult = ParseBool(log, settings.LogCopyResult, notes);
            }

            if (document.TryGet("RundownIndexCacheSeconds", out var cache))
            {
                // Invariant culture, so "1.5" and "1e2" parse while "1,5" does not. Zero,
                // negative, NaN, infinite or oversized values keep the default 60; the upper bound
                // keeps the value within what a TimeSpan can hold.
                if (double.TryParse(cache.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                    && seconds > 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds <= TimeSpan.MaxValue.TotalSeconds)
                {
                    settings.RundownIndexCacheSeconds = seconds;
                }
                else
                {
                    notes.Add("line " + cache.LineNumber + ": RundownIndexCacheSeconds is not a usable positive number, keeping " + settings.RundownIndexCacheSeconds.ToString(CultureInfo.InvariantCulture));
                }
            }

            warnings = string.Join("; ", notes);
            return settings;
        }

        /// <summary>
        /// The value is trimmed and compared ignoring case, so "TRUE" and " false " are accepted,
        /// while "1" or "yes" add a note and return the fallback.
        /// </summary>
        private static bool ParseBool(CfgEntry entry, bool fallback, List<string> notes)
        {
            var value = entry.Value.Trim();
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            notes.Add("line " + entry.LineNumber + ": " + entry.Key + " is not true/false, keeping " + (fallback ? "true" : "false"));
            return fallback;
        }

        /// <summary>
        /// Produces the file EnsureCreated writes, with CRLF line endings, header comments, and
        /// both sections filled with the given values. A null settings object or a null template
        /// falls back to the defaults.
        /// </summary>
        internal static string BuildDefaultDocument(LobbyCodeSettings settings)
        {
            if (settings == null)
            {
                settings = new LobbyCodeSettings();
            }

            const string newLine = "\r\n";
            var sb = new StringBuilder();
            sb.Append("# CustomLobbyCode - configuration").Append(newLine);
            sb.Append("# Saved by the plugin once; never rewritten afterwards, so your edits are safe.").Append(newLine);
            sb.Append("# Every press of the native \"Copy Lobby ID\" button re-reads this file: no restart needed.").Append(newLine);
            sb.Append(newLine);
            sb.Append("[").Append(SectionTemplate).Append("]").Append(newLine);
            sb.Append("# The text that is copied. Tokens:").Append(newLine);
            sb.Append("#   %LobbyID% %OpenSlots% %MaxPlayerSlots% %PlayerCount%").Append(newLine);
            sb.Append("#   %Rundown%  current map package and version, e.g. \"Survival v1.9.6\"; 原版 for official maps").Append(newLine);
            sb.Append("#   %Level%    level number, e.g. FX.2  (alias: %Expedition%)").Append(newLine);
            sb.Append("#   %ExpeditionName%  level name without Unity rich-text tags").Append(newLine);
            sb.Append("#   %ExpeditionPrefix% %ExpeditionNumber% %ExpeditionTier% %ExpeditionWithNumber% %RundownBlock%").Append(newLine);
            sb.Append("#").Append(newLine);
            sb.Append("# A multi-line template is written as real line breaks: put each following line").Append(newLine);
            sb.Append("# under the key with a leading space or tab. Do NOT use \\n.").Append(newLine);
            sb.Append("# Example:").Append(newLine);
            sb.Append("#   Template = LF%OpenSlots% %Rundown% %Level%").Append(newLine);
            sb.Append("#       \"%ExpeditionName%\": `%LobbyID%`").Append(newLine);
            AppendTemplate(sb, settings.Template ?? LobbyCodeSettings.DefaultTemplate, newLine);
            sb.Append(newLine);
            sb.Append("[").Append(SectionOptions).Append("]").Append(newLine);
            sb.Append("# false: %Rundown% prints only the loaded rundown block name.").Append(newLine);
            sb.Append("ResolveRundownToken = ").Append(settings.ResolveRundownToken ? "true" : "false").Append(newLine);
            sb.Append("# Seconds the on-disk map package index is reused.").Append(newLine);
            // Written in invariant culture so ParseSettings can read the number back on any
            // locale, for example "60" or "1.5".
            sb.Append("RundownIndexCacheSeconds = ").Append(settings.RundownIndexCacheSeconds.ToString(CultureInfo.InvariantCulture)).Append(newLine);
            sb.Append("# Write one line to the BepInEx log per changed copy result.").Append(newLine);
            sb.Append("LogCopyResult = ").Append(settings.LogCopyResult ? "true" : "false").Append(newLine);
            AppendMenuSection(sb, MenuKeys(), newLine);
            return sb.ToString();
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF, writes the first line after "Template = ", and indents
        /// every following line by four spaces as a continuation line. Blank lines are written as
        /// empty lines. For example, "A\nB" becomes "Template = A" followed by "    B".
        /// </summary>
        private static void AppendTemplate(StringBuilder sb, string template, string newLine)
        {
            var lines = (template ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Split always returns at least one element, so lines[0] exists even for an empty
            // template, which gives "Template = ".
            sb.Append("Template = ").Append(lines[0]).Append(newLine);
            for (var i = 1; i < lines.Length; i++)
            {
                sb.Append(lines[i].Length == 0 ? string.Empty : "    " + lines[i]).Append(newLine);
            }
        }

        /// <summary>
        /// Looks in the cfg's folder, first for a JSON file with the cfg's base name (X/Foo.cfg
        /// checks X/Foo.json), then for a fixed file name; the first file that yields a template
        /// wins. Any exception results in null, so config creation goes on with defaults.
        /// </summary>
        private LobbyCodeSettings ImportLegacySettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(_configPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return null;
                }

                var baseName = Path.GetFileNameWithoutExtension(_configPath);
                var candidates = new[]
                {
                    Path.Combine(dir, baseName + ".json"),
                    Path.Combine(dir, "SelroTra.RundownLobbyCode.json"),
                };
                for (var i = 0; i < candidates.Length; i++)
                {
                    if (File.Exists(candidates[i]))
                    {
                        var text = File.ReadAllText(candidates[i], Encoding.UTF8);
                        var imported = ImportLegacyJson(text);
                        if (imported != null)
                        {
                            return imported;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Migration is best effort and never blocks config creation.
            }

            return null;
        }

        /// <summary>Pulls the Template string out of the legacy plugin's JSON config.</summary>
        internal static LobbyCodeSettings ImportLegacyJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var template = ReadJsonString(text, SectionTemplate);
            if (template == null)
            {
                return null;
            }

            return new LobbyCodeSettings { Template = Unescape(template) };
        }

        /// <summary>Returns the still escaped string value of the first key with the given name, or null.</summary>
        private static string ReadJsonString(string text, string key)
        {
            var start = text.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }

            var colon = text.IndexOf(':', start);
            if (colon < 0)
            {
                return null;
            }

            var quote = text.IndexOf('"', colon);
            if (quote < 0)
            {
                return null;
            }

            var value = new StringBuilder();
            for (var i = quote + 1; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\\')
                {
                    if (i + 1 >= text.Length)
                    {
                        return null;
                    }

                    value.Append(c).Append(text[i + 1]);
                    i++;
                    continue;
                }

                if (c == '"')
                {
                    return value.ToString();
                }

                value.Append(c);
            }

            return null;
        }

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c != '\\' || i + 1 >= value.Length)
                {
                    sb.Append(c);
                    continue;
                }

                var next = value[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case '"': sb.Append('"'); break;
                    case 'u':
                        if (i + 4 < value.Length && int.TryParse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        {
                            sb.Append((char)code);
                            i += 4;
                            break;
                        }

                        sb.Append('\\').Append(next);
                        break;
                    default:
                        sb.Append('\\').Append(next);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>The comment line that opens the appended original-text comments.</summary>
        public const string MenuCommentMarker = "# [Menu] 游戏原文（简体中文）:";

        /// <summary>
        /// Appends the [Menu] keys the file is missing, with the original-text comments, once.
        /// Lines already in the file are never rewritten; a file that is missing, has errors,
        /// changes before the write or is in use is left as it is.
        /// </summary>
        public ConfigUpgradeResult EnsureMenuSection()
        {
            lock (_gate)
            {
                var none = Array.Empty<string>();
                try
                {
                    if (!File.Exists(_configPath))
                    {
                        return new ConfigUpgradeResult(ConfigUpgradeStatus.Skipped, none, "config file missing");
                    }

                    var text = File.ReadAllText(_configPath, new UTF8Encoding(false, true));
                    var document = CfgDocument.Parse(text);
                    if (document.Errors.Count > 0)
                    {
                        return new ConfigUpgradeResult(ConfigUpgradeStatus.Skipped, none, "config has errors (" + document.Errors[0] + ")");
                    }

                    var missing = new List<string>();
                    foreach (var key in MenuKeys())
                    {
                        if (!document.TryGet(key, out _)) missing.Add(key);
                    }

                    var commented = text.Contains(MenuCommentMarker, StringComparison.Ordinal);
                    if (missing.Count == 0 && commented)
                    {
                        return new ConfigUpgradeResult(ConfigUpgradeStatus.UpToDate, none, "nothing missing");
                    }

                    var newLine = document.NewLine;
                    var sb = new StringBuilder();
                    if (text.Length > 0 && !text.EndsWith("\n", StringComparison.Ordinal)) sb.Append(newLine);
                    sb.Append(newLine);
                    AppendMenuSection(sb, missing, newLine);
                    var bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
                    using (var stream = new FileStream(_configPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        var current = new byte[stream.Length];
                        stream.ReadExactly(current);
                        if (!string.Equals(new UTF8Encoding(false, true).GetString(current).TrimStart('\uFEFF'), text.TrimStart('\uFEFF'), StringComparison.Ordinal))
                        {
                            return new ConfigUpgradeResult(ConfigUpgradeStatus.ExternallyChanged, none, "the file changed while it was read");
                        }

                        stream.Write(bytes, 0, bytes.Length);
                    }

                    return missing.Count > 0
                        ? new ConfigUpgradeResult(ConfigUpgradeStatus.Upgraded, missing, "added " + string.Join(", ", missing))
                        : new ConfigUpgradeResult(ConfigUpgradeStatus.LanguageCommented, none, "added the original-text comments");
                }
                catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
                {
                    return new ConfigUpgradeResult(ConfigUpgradeStatus.Locked, none, "config in use: " + ex.Message);
                }
                catch (Exception ex)
                {
                    return new ConfigUpgradeResult(ConfigUpgradeStatus.Failed, none, ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>EnableMenuText and the .Label and .Hint key of every catalogue slot.</summary>
        private static List<string> MenuKeys()
        {
            var keys = new List<string> { "EnableMenuText" };
            foreach (var slot in MenuTextCatalog.All)
            {
                keys.Add(slot.KeyFor(MenuTextChannel.Label));
                keys.Add(slot.KeyFor(MenuTextChannel.Hint));
            }
            return keys;
        }

        /// <summary>
        /// Writes the original-text comments and, under a [Menu] header, the given keys: an empty
        /// value keeps the game's text, EnableMenuText is true.
        /// </summary>
        private static void AppendMenuSection(StringBuilder sb, IReadOnlyList<string> keys, string newLine)
        {
            sb.Append(MenuCommentMarker).Append(newLine);
            sb.Append("#   Key.Label = 文字（%Native% 为游戏原文）; Key.Label.状态 = 原文 => 文字").Append(newLine);
            foreach (var slot in MenuTextCatalog.All)
            {
                sb.Append("# ").Append(slot.Key).Append(": ").Append(slot.Description);
                if (slot.Native != null) sb.Append("; 原文 ").Append(slot.Native);
                if (slot.Hold != null) sb.Append("; 长按提示 ").Append(slot.Hold);
                sb.Append(newLine);
                foreach (var state in slot.States)
                {
                    sb.Append("#   ").Append(slot.StateKey(state, MenuTextChannel.Label)).Append(" = ")
                        .Append(state.Native).Append(" => （").Append(state.Title).Append('）').Append(newLine);
                }
            }

            if (keys.Count == 0) return;
            sb.Append("[Menu]").Append(newLine);
            foreach (var key in keys)
            {
                sb.Append(key).Append(" =").Append(key == "EnableMenuText" ? " true" : string.Empty).Append(newLine);
            }
        }

        /// <summary>
        /// Writes the content to a uniquely named sibling file (path + ".tmp-" + 32 hex digits) as
        /// UTF-8 without BOM. The sibling then replaces the target without a backup when the target
        /// exists, or is moved into place otherwise. The finally block deletes the sibling if a
        /// step failed, while the exception still reaches the caller.
        /// </summary>
        public static void WriteAtomic(string path, string content)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch (Exception)
                {
                    // Best effort cleanup only.
                }
            }
        }
    }
}
