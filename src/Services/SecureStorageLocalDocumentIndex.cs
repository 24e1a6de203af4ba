/*
 * Keeps an index of DrmDocument entries keyed by content id. The index is stored as one JSON
 * dictionary in MAUI SecureStorage and cached in a static dictionary that is loaded on first use.
 * Every public method takes a single-slot semaphore before touching the cache, and the private
 * helpers assume it is already held. Changes are made in memory only; SaveAsync, or
 * RemoveDocumentAsync with save set to true, writes the whole dictionary back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eureka.Models;

using Newtonsoft.Json;

namespace Eureka.Services;

// Tracks all the JSON files available on the device for progress and returns information
// about them "at a glance" for UI without loading the entire document JSON
public static class SecureStorageLocalDocumentIndex
{
    private static readonly string DocumentIndexKey = "SecureStorageLocalDocumentIndex.Index";
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means the index has not been loaded yet. ResetMemoryCacheAsync sets it back to null, so
    /// the next access reloads from storage, and any unsaved changes are dropped.
    /// </summary>
    private static Dictionary<Guid, DrmDocument> _documentsByContentId;

    public static async Task ResetMemoryCacheAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _documentsByContentId = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public static async Task<List<DrmDocument>> GetDocumentsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var docIndex = await GetDocumentIndexLocked();
            // Returns a new list, but the DrmDocument objects in it are the cached instances.
            return docIndex.Values.ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public static async Task<DrmDocument> GetDocumentAsync(Guid contentId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var docIndex = await GetDocumentIndexLocked();
            // An unknown id leaves doc null, and null is returned.
            docIndex.TryGetValue(contentId, out var doc);
            return doc;
        }
        finally
        {
            _gate.Release();
        }
    }

    public static async Task AddOrUpdateDocumentAsync(DrmDocument document)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var docIndex = await GetDocumentIndexLocked();
            // The indexer replaces any entry with the same ContentId. Nothing is persisted until a
            // save.
            docIndex[document.ContentId] = document;
        }
        finally
        {
            _gate.Release();
        }
    }

    public static async Task RemoveDocumentAsync(Guid contentId, bool save = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var docIndex = await GetDocumentIndexLocked();
            docIndex.Remove(contentId);

            if (save)
                await SaveDocumentIndex(docIndex);
        }
        finally
        {
            _gate.Release();
        }
    }

    public static async Task SaveAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SaveDocumentIndex(await GetDocumentIndexLocked());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Must only be called while _gate is held. The ??= operator loads from storage only once per
    /// cache lifetime.
    /// </summary>
    private static async Task<Dictionary<Guid, DrmDocument>> GetDocumentIndexLocked()
    {
        _documentsByContentId ??= await LoadDocumentIndex();
        return _documentsByContentId;
    }

    private static async Task<Dictionary<Guid, DrmDocument>> LoadDocumentIndex()
    {
        var docIndex = new Dictionary<Guid, DrmDocument>();
        var docIndexJson = await Microsoft.Maui.Storage.SecureStorage.GetAsync(DocumentIndexKey);
        // Empty or whitespace JSON leaves the empty dictionary in place. A JSON value of null
        // deserializes to null and is replaced with an empty dictionary too.
        if (!string.IsNullOrWhiteSpace(docIndexJson))
            docIndex = JsonConvert.DeserializeObject<Dictionary<Guid, DrmDocument>>(docIndexJson) ?? new Dictionary<Guid, DrmDocument>();

        return docIndex;
    }

    private static async Task SaveDocumentIndex(Dictionary<Guid, DrmDocument> docIndex)
    {
        // The whole dictionary is written under one key, replacing the previous value.
        var json = JsonConvert.SerializeObject(docIndex);
        await Microsoft.Maui.Storage.SecureStorage.SetAsync(DocumentIndexKey, json);
    }
}
