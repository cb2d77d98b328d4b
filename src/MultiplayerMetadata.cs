/*
 * Holds a JSON key/value map for a synced object. Both local edits and incoming snapshots report
 * each changed key to the subclass and set HasChanged, which stays set until UpdateMetadata
 * uploads.
 */
using System.Collections.Generic;
using SimpleJson;

public abstract class MultiplayerMetadata
{
    public bool HasChanged { get; set; }

    /// <summary>
    /// Skips equal values, so re-setting the same value neither notifies nor sets HasChanged.
    /// </summary>
    public void SetMetadataItem(string key, object val)
    {
        if (!this.Metadata.IsSameValue(key, val))
        {
            this.Metadata[key] = val;
            this.MetadataChanged(key);
            this.HasChanged = true;
        }
    }

    /// <summary>
    /// Keys that disappear or differ count as changed; the incoming object replaces Metadata, and
    /// subclasses are notified only after the replacement.
    /// </summary>
    public void SetMetadata(JsonObject metadata)
    {
        this.changedKeysCache.Clear();
        foreach (KeyValuePair<string, object> current in this.Metadata)
        {
            if (!metadata.ContainsKey(current.Key))
            {
                this.changedKeysCache.Add(current.Key);
            }
        }
        foreach (KeyValuePair<string, object> incoming in metadata)
        {
            if (!this.Metadata.IsSameValue(incoming.Key, incoming.Value))
            {
                this.changedKeysCache.Add(incoming.Key);
            }
        }
        this.Metadata = metadata;
        foreach (string key in this.changedKeysCache)
        {
            this.MetadataChanged(key);
            this.HasChanged = true;
        }
    }

    /// <summary>
    /// HasChanged is cleared only when the upload is allowed.
    /// </summary>
    public void UpdateMetadata()
    {
        if (this.CanEditMetadata())
        {
            this.UploadMetadata();
            this.HasChanged = false;
            return;
        }
        UnityEngine.Debug.LogError("No permission to upload metadata");
    }

    protected abstract bool CanEditMetadata();

    protected abstract void UploadMetadata();

    protected abstract void MetadataChanged(string key);

    public JsonObject Metadata = new JsonObject();

    /// <summary>
    /// Reused across SetMetadata calls to avoid new allocations.
    /// </summary>
    private List<string> changedKeysCache = new List<string>(32);
}
