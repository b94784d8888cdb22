/*
 * Stand-in for Unity Addressables. A catalog here is plain text, one location a line: the address,
 * then the id of the bundle that holds it ("#" lines are comments). Tokens such as
 * {UnityEngine.AddressableAssets.Addressables.RuntimePath} in ids are evaluated as the catalog
 * loads. InstantiateAsync passes the location through InternalIdTransformFunc and succeeds only
 * when the bundle file it then names exists. Every operation finishes before it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
    }

    public sealed class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string primaryKey, string internalId)
        {
            PrimaryKey = primaryKey;
            InternalId = internalId;
        }

        public string InternalId { get; }
        public string PrimaryKey { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>A finished operation; a coroutine that yields it goes straight on.</summary>
    public readonly struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly Operation? _operation;

        internal AsyncOperationHandle(TObject result, Exception? error) =>
            _operation = new Operation { Result = result, Error = error };

        public bool IsValid() => _operation is { Released: false };

        public AsyncOperationStatus Status => Valid.Error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public Exception? OperationException => Valid.Error;
        public TObject Result => Valid.Result;

        internal void Release() => Valid.Released = true;

        private Operation Valid => IsValid() ? _operation! : throw new InvalidOperationException("Attempting to use an invalid operation handle");

        object? IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }

        private sealed class Operation
        {
            public TObject Result = default!;
            public Exception? Error;
            public bool Released;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        bool Locate(object key, out IResourceLocation? location);
    }

    public sealed class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<string, IResourceLocation> _locations = new();

        /// <summary>
        /// A later location with the same address replaces the earlier one here, while the
        /// Addressables map keeps a list of locations for each key.
        /// </summary>
        internal void Add(IResourceLocation location) => _locations[location.PrimaryKey] = location;

        public bool Locate(object key, out IResourceLocation? location) =>
            _locations.TryGetValue(key.ToString(), out location);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private const string RuntimePathToken = "{UnityEngine.AddressableAssets.Addressables.RuntimePath}";
        private static readonly List<IResourceLocator> Locators = new();

        /// <summary>Where the game's own bundles lie.</summary>
        public static string RuntimePath { get; set; } = Path.Combine("StreamingAssets", "aa");

        public static Func<IResourceLocation, string>? InternalIdTransformFunc { get; set; }

        /// <summary>
        /// Gives an empty locator without reading the game's settings or catalog, unlike
        /// Addressables, which loads them here.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() =>
            new(new ResourceLocationMap(), null);

        /// <summary>
        /// autoReleaseHandle and providerSuffix are ignored: the handle returned here stays valid,
        /// whereas in Addressables a handle made with autoReleaseHandle true is released once it
        /// completes.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(
            string catalogPath, bool autoReleaseHandle = true, string? providerSuffix = null)
        {
            if (!File.Exists(catalogPath))
                return new(null!, new FileNotFoundException("Catalog not found: " + catalogPath));
            var map = new ResourceLocationMap();
            foreach (var line in File.ReadAllLines(catalogPath))
            {
                var parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && !parts[0].StartsWith("#"))
                    map.Add(new ResourceLocationBase(parts[0], parts[1].Trim().Replace(RuntimePathToken, RuntimePath)));
            }
            Locators.Add(map);
            return new(map, null);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key)
        {
            foreach (var locator in Locators)
            {
                if (!locator.Locate(key, out var location))
                    continue;
                var bundle = InternalIdTransformFunc?.Invoke(location!) ?? location!.InternalId;
                return File.Exists(bundle)
                    ? new(new GameObject(Path.GetFileNameWithoutExtension(key.ToString()) + "(Clone)"), null)
                    : new(null!, new FileNotFoundException("Unable to open archive file: " + bundle));
            }
            return new(null!, new KeyNotFoundException("No location found for key " + key));
        }
    }
}
