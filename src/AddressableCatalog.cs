/*
 * Loads an extra Addressables content catalog from a file in the plugin folder and redirects
 * bundle lookups so they resolve against that folder. Load first indexes the .bundle files beside
 * the catalog. It then waits for Addressables initialization, installs an id transform, and
 * finally loads the catalog, so the transform is in place before the catalog's bundles are
 * requested. The transform lets any earlier transform run first. Ids it recognises as shipped
 * bundles go through MapToCatalogDir, and ids containing "(reference)" go through
 * StripReferenceNaming. Each distinct rewritten path is logged once, along with a check that the
 * target file exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace DaldaZo;

// Hot-loads shipped Addressables assets as described by the plugin's bin catalog.
internal sealed class AddressableCatalog
{
    /// <summary>
    /// Placeholder that internal ids may contain; MapToCatalogDir replaces it with the catalog
    /// directory.
    /// </summary>
    private const string RuntimeToken = "{UnityEngine.AddressableAssets.Addressables.RuntimePath}";
    /// <summary>
    /// Substrings that make IsOurBundle treat an id as a shipped bundle wherever they appear, even
    /// when its file name is not in the index.
    /// </summary>
    private const string OurGroupMarker = "daldazo_assets_all";
    private const string DefaultLocalGroupMarker = "defaultlocalgroup_assets_all";
    private const string OurSharedMarker = "cf1fd25e771d52098d1bacfb793670d7_";

    private readonly ManualLogSource _log;
    /// <summary>
    /// Rewritten paths already logged; Add returning false suppresses repeat log lines for the same
    /// target, ignoring case.
    /// </summary>
    private readonly HashSet<string> _loggedRewrites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Full paths of catalogs that loaded successfully; calling Load again with one of these
    /// returns at once.
    /// </summary>
    private readonly HashSet<string> _loadedCatalogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// File name to full path for each indexed .bundle, compared without case; when two subfolders
    /// hold the same name, the one enumerated later overwrites the earlier path.
    /// </summary>
    private readonly HashSet<string> _shippedBundleNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _shippedBundlePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once and reused, so repeated InstallIdTransform calls reassign the same delegate
    /// instead of wrapping this transform inside itself.
    /// </summary>
    private Func<IResourceLocation, string>? _idTransform;
    /// <summary>
    /// Empty until Load finds the catalog file; InstallIdTransform does nothing while it is empty.
    /// </summary>
    private string _catalogDirectory = "";

    /// <summary>
    /// Set only after a catalog load succeeds and never reset to false.
    /// </summary>
    public bool IsReady { get; private set; }

    public AddressableCatalog(ManualLogSource log)
    {
        _log = log;
    }

    /// <summary>
    /// Yields the Addressables handles so a Unity coroutine waits for each one to finish; every
    /// failure path logs and ends early, leaving IsReady unchanged.
    /// </summary>
    public IEnumerator Load(string catalogFilePath)
    {
        // Normalising first makes the duplicate check treat relative and absolute forms of the
        // same file as one entry.
        catalogFilePath = Path.GetFullPath(catalogFilePath);
        if (_loadedCatalogs.Contains(catalogFilePath))
            yield break;
        if (!File.Exists(catalogFilePath))
        {
            _log.LogError("Addressables catalog missing: " + catalogFilePath);
            // When the folder exists, every file under it is listed recursively, so a misplaced
            // catalog shows up in the log.
            var dir = Path.GetDirectoryName(catalogFilePath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                _log.LogError("Folder exists. Files: " + string.Join(", ", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)));
            yield break;
        }

        _catalogDirectory = Path.GetFullPath(Path.GetDirectoryName(catalogFilePath)!);
        // Runs before the catalog load so IsOurBundle can match shipped file names as soon as
        // locations from the catalog are resolved.
        IndexShippedBundles();
        _log.LogInfo("Loading catalog " + _catalogDirectory);
        var init = Addressables.InitializeAsync();
        yield return init;
        // A failed handle ends the load; an invalid handle does not match this test and falls
        // through to the catalog step.
        if (init.IsValid() && init.Status == AsyncOperationStatus.Failed)
        {
            _log.LogError($"Addressables.InitializeAsync failed: {init.OperationException}");
            yield break;
        }

        // Installed before LoadContentCatalogAsync so locations from the new catalog pass through
        // the rewrite when their bundles are fetched.
        InstallIdTransform();
        // False disables auto-release so the handle's status can still be read below; the provider
        // suffix keeps this catalog's provider ids distinct.
        var catalog = Addressables.LoadContentCatalogAsync(catalogFilePath, false, providerSuffix: "DaldaZo");
        yield return catalog;
        if (!catalog.IsValid() || catalog.Status != AsyncOperationStatus.Succeeded)
        {
            var error = catalog.IsValid() ? catalog.OperationException?.ToString() : "handle released";
            _log.LogError("LoadContentCatalogAsync failed: " + error);
            if (catalog.IsValid())
                Addressables.Release(catalog);
            yield break;
        }

        // Released here because it was loaded without auto-release.
        Addressables.Release(catalog);
        _loadedCatalogs.Add(catalogFilePath);
        IsReady = true;
        _log.LogInfo("Loaded catalog from " + _catalogDirectory);
    }

    /// <summary>
    /// Rebuilds the index from scratch on each call; a missing directory leaves it empty. Bundles
    /// inside any BellTown folder are left out, so they are not matched by file name, though a
    /// marker or path in their id can still match later.
    /// </summary>
    private void IndexShippedBundles()
    {
        _shippedBundleNames.Clear();
        _shippedBundlePaths.Clear();
        if (!Directory.Exists(_catalogDirectory))
            return;
        foreach (var path in Directory.GetFiles(_catalogDirectory, "*.bundle", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(path);
            if (full.IndexOf($"{Path.DirectorySeparatorChar}BellTown{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            var fileName = Path.GetFileName(path);
            _shippedBundleNames.Add(fileName);
            _shippedBundlePaths[fileName] = full;
        }
    }

    /// <summary>
    /// Can be called again to put the same delegate back; the earlier transform it chains to is
    /// whichever was present on the first call.
    /// </summary>
    public void InstallIdTransform()
    {
        if (string.IsNullOrEmpty(_catalogDirectory))
            return;
        if (_idTransform == null)
        {
            var previous = Addressables.InternalIdTransformFunc;
            _idTransform = location =>
            {
                var internalId = location.InternalId;
                var previousId = previous != null ? previous(location) : internalId;
                var current = string.IsNullOrEmpty(previousId) ? internalId : previousId;
                // Both the raw id and the transformed id are tested, so a shipped bundle is still
                // recognised after an earlier transform moved it; the rewrite always starts from
                // the transformed id.
                if (IsOurBundle(internalId) || IsOurBundle(current))
                    return RewriteOurBundles(current);
                return RewriteVanillaReference(current);
            };
        }
        Addressables.InternalIdTransformFunc = _idTransform;
    }

    /// <summary>
    /// Ids containing "(reference)" never match, which routes them to RewriteVanillaReference.
    /// Otherwise an id matches by indexed file name or by containing any of the three markers; for
    /// example, a file name containing daldazo_assets_all matches even when it is not indexed.
    /// </summary>
    private bool IsOurBundle(string? id) =>
        !string.IsNullOrEmpty(id)
        && id.IndexOf("(reference)", StringComparison.OrdinalIgnoreCase) < 0
        && ((GetBundleFileName(id) is { } fileName && _shippedBundleNames.Contains(fileName))
            || id.Contains(OurGroupMarker, StringComparison.OrdinalIgnoreCase)
            || id.Contains(DefaultLocalGroupMarker, StringComparison.OrdinalIgnoreCase)
            || id.Contains(OurSharedMarker, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Normalises slashes, takes the last segment and drops any query string; for example,
    /// "a/b/c.bundle?x=1" gives "c.bundle", while "a/b/c.json" gives null.
    /// </summary>
    private static string? GetBundleFileName(string internalId)
    {
        var normalized = internalId.Replace('/', '\\');
        var lastSlash = normalized.LastIndexOf('\\');
        var fileName = lastSlash >= 0 ? normalized.Substring(lastSlash + 1) : normalized;
        var query = fileName.IndexOf('?');
        if (query >= 0)
            fileName = fileName.Substring(0, query);
        return fileName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) ? fileName : null;
    }

    /// <summary>
    /// Returns the mapped path; the first time each distinct target is produced it is logged, and
    /// an error is logged if that file is absent.
    /// </summary>
    private string RewriteOurBundles(string internalId)
    {
        var rewritten = MapToCatalogDir(internalId);
        if (rewritten != internalId && _loggedRewrites.Add(rewritten))
        {
            var exists = File.Exists(rewritten);
            _log.LogInfo($"Rewrite bundle -> {rewritten} (exists={exists})");
            if (!exists)
                _log.LogError("Expected bundle missing: " + rewritten);
        }
        return rewritten;
    }

    /// <summary>
    /// Tries, in order, the indexed file name, the RuntimePath placeholder, a prefix equal to
    /// Addressables.RuntimePath, and then the first marker folder found. The first match wins, and
    /// an id matching none is returned unchanged. For example, with catalog dir D:\p\addressables,
    /// an unindexed "X\StandaloneWindows64\a.bundle" becomes
    /// D:\p\addressables\StandaloneWindows64\a.bundle.
    /// </summary>
    private string MapToCatalogDir(string internalId)
    {
        if (GetBundleFileName(internalId) is { } fileName && _shippedBundlePaths.TryGetValue(fileName, out var byName))
            return byName;
        if (internalId.IndexOf(RuntimeToken, StringComparison.Ordinal) >= 0)
            return Path.GetFullPath(internalId.Replace(RuntimeToken, _catalogDirectory).Replace('/', Path.DirectorySeparatorChar));
        var normalized = internalId.Replace('/', '\\');
        var runtimePath = Addressables.RuntimePath?.Replace('/', '\\');
        // Compared in backslash form, so a RuntimePath written with forward slashes still matches.
        if (!string.IsNullOrEmpty(runtimePath) && normalized.StartsWith(runtimePath, StringComparison.OrdinalIgnoreCase))
            return Path.GetFullPath(Path.Combine(_catalogDirectory, normalized.Substring(runtimePath.Length).TrimStart('\\')));
        // The marker folder itself stays in the appended tail.
        foreach (var marker in new[] { @"DaldaZo\", @"StandaloneWindows64\" })
        {
            var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                return Path.GetFullPath(Path.Combine(_catalogDirectory, normalized.Substring(index)));
        }
        return internalId;
    }

    /// <summary>
    /// Ids without "(reference)" pass through untouched; stripped results are logged once each.
    /// </summary>
    private string RewriteVanillaReference(string internalId)
    {
        if (internalId.IndexOf("(reference)", StringComparison.OrdinalIgnoreCase) < 0)
            return internalId;
        var rewritten = StripReferenceNaming(internalId);
        if (rewritten != internalId && _loggedRewrites.Add(rewritten))
        {
            var exists = File.Exists(rewritten);
            _log.LogInfo($"Rewrite vanilla (reference) -> {rewritten} (exists={exists})");
            if (!exists)
                _log.LogError("Game bundle missing after stripping (reference): " + rewritten);
        }
        return rewritten;
    }

    /// <summary>
    /// Removes "(reference)" from the id and, when the bundle file name ends in "_" plus a
    /// 32-digit hex hash, drops that suffix as well.
    /// </summary>
    private static string StripReferenceNaming(string internalId)
    {
        var stripped = internalId.Replace("(reference)", "", StringComparison.OrdinalIgnoreCase);
        if (!stripped.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
            return stripped;
        // fileStart is 0 when the id has no slash. Example:
        // ".../foo_0123456789abcdef0123456789abcdef.bundle" becomes ".../foo.bundle", but
        // "foo_bar.bundle" keeps its name because "bar" is not 32 hex digits.
        var fileStart = Math.Max(stripped.LastIndexOf('\\'), stripped.LastIndexOf('/')) + 1;
        var baseName = stripped.Substring(fileStart, stripped.Length - fileStart - ".bundle".Length);
        var underscore = baseName.LastIndexOf('_');
        if (underscore < 0 || !IsHex32(baseName, underscore + 1))
            return stripped;
        return stripped.Substring(0, fileStart) + baseName.Substring(0, underscore) + ".bundle";
    }

    /// <summary>
    /// True only when exactly 32 characters remain from start and each is 0-9, a-f or A-F.
    /// </summary>
    private static bool IsHex32(string value, int start)
    {
        if (value.Length - start != 32)
            return false;
        for (var i = start; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch is not (>= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))
                return false;
        }
        return true;
    }
}
