using SimpleJson;

/// <summary>
/// The latest clan reply; empty until a clan request answers.
/// </summary>
public static class ClanHelper
{
    public static JsonObject LatestResponse = new JsonObject();
}
