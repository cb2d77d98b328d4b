/*
 * Defines race data assets: a cup is a named list of tracks, a track holds its lap count, opponent
 * AI settings and ghost recordings, and each AI entry tunes one opponent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AIDef {
   	public string car;
    public string skin;
    public float upgrades;
	public float boostUsage;
	public float difficulty;
	public float rubberband; //0..1
	public float looseSteering;
}


public class CupDef : ScriptableObject {
    public string cupName;
    public string description;
    public List<TrackDef> tracks = new List<TrackDef>();

    public List<int> showPosition = new List<int>();

    /// <summary>
    /// Builds a new cup with its own lists, but the TrackDef objects inside them are shared with
    /// this cup.
    /// </summary>
    public CupDef Copy() {
        return new CupDef() {
            cupName = this.cupName,
            description = this.description,
            tracks = new List<TrackDef>(this.tracks),
            showPosition = new List<int>(showPosition)
        };
    }
}

public class TrackDef : ScriptableObject {
	public int lapCount = 3;
    /// <summary>
    /// Private and without SerializeField, so Unity does not save it with the asset; it stays 0
    /// until SetTrackID runs, and _indexId behaves the same way.
    /// </summary>
    private int trackID = 0;
    public string trackName;
    public List<AIDef> opponents = new List<AIDef>();
    public List<TextAsset> crownGhosts = new List<TextAsset>();
    private int _indexId;
    public int ShowPos { get; set; }
    public enum TrackTutorial { NO_TUTORIAL = -1, TURNING = 0, BOOSTING = 2 }
    public TrackTutorial tutorial = TrackTutorial.NO_TUTORIAL;

    public void SetTrackID(int id) {
        this.trackID = id;
    }

    public int GetTrackID() {
        return this.trackID;
    }

    public void SetIndexID(int id) {
        this._indexId = id;
    }

    public int GetIndexID() {
        return this._indexId;
    }
}
