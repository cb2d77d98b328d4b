using SimpleJson;
using UnityEngine;

/// <summary>
/// Reads stored ghosts (a highscore entry saved as JSON text).
/// </summary>
public class GhostViewer : MonoBehaviour
{
    public static Highscore GetGhostFromText(TextAsset text)
    {
        JsonObject json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(text.text);
        return new Highscore(json, 0);
    }
}
