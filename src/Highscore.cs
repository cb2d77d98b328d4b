using System;
using SimpleJson;
using UnityEngine;

/// <summary>
/// One leaderboard entry: {score, time?, player, metadata{car, skin, upgrades, ghost, fixedFrameTime}}.
/// upgrades and ghost are base64 strings in the JSON; skin is the skin's uniqueID (or its index).
/// </summary>
public class Highscore
{
    public class GhostMetadata
    {
        public string car;

        /// <summary>
        /// Skin index in the car's skin list.
        /// </summary>
        public int skin;

        public CarProperties.Values upgrades;

        public byte[] ghost;

        public float fixedFrameTime;
    }

    public JsonObject json;

    public float score;

    public float time;

    public string player;

    /// <summary>
    /// Position of the entry in its list.
    /// </summary>
    public int rank;

    /// <summary>
    /// Null when the entry has no metadata object.
    /// </summary>
    public GhostMetadata metadata;

    public Highscore(JsonObject json, int rank)
    {
        this.json = json ?? new JsonObject();
        this.rank = rank;
        score = this.json.GetFloat("score", 0f);
        time = this.json.GetFloat("time", score);
        player = this.json.GetString("player", string.Empty);
        JsonObject meta = this.json.ContainsKey("metadata") ? this.json["metadata"] as JsonObject : null;
        if (meta == null)
        {
            return;
        }
        metadata = new GhostMetadata();
        metadata.car = meta.GetString("car", string.Empty);
        object skin = meta.ContainsKey("skin") ? meta["skin"] : null;
        if (skin is string)
        {
            StoredCar car = CarManager.Instance.FindCar(metadata.car);
            metadata.skin = car != null ? Mathf.Max(0, car.GetSkinId((string)skin)) : 0;
        }
        else if (skin != null)
        {
            metadata.skin = Convert.ToInt32(skin);
        }
        string upgrades = meta.GetString("upgrades", null);
        if (upgrades != null)
        {
            metadata.upgrades = CarProperties.Values.DeSerialize(Convert.FromBase64String(upgrades));
        }
        string ghost = meta.GetString("ghost", null);
        if (ghost != null)
        {
            metadata.ghost = Convert.FromBase64String(ghost);
        }
        metadata.fixedFrameTime = meta.GetFloat("fixedFrameTime", Time.fixedDeltaTime);
    }
}
