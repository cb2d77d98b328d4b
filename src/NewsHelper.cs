using SimpleJson;
using UnityEngine;

/// <summary>
/// Fetches the news list after each login and tells whether it holds items newer than the last
/// one read ("newsLastRead" in PlayerPrefs). A /news reply is {status, news:[{id, ...}]}.
/// </summary>
public class NewsHelper : MonoBehaviour
{
    public static NewsHelper Instance;

    private const string LastReadKey = "newsLastRead";

    private int latestNewsId;

    private void Awake()
    {
        Instance = this;
        Backend.OnLogin += OnLogin;
    }

    private void OnDestroy()
    {
        Backend.OnLogin -= OnLogin;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnLogin(bool success)
    {
        if (!success)
        {
            return;
        }
        Backend.Instance.GetNews(delegate (Backend.JsonResponse response)
        {
            if (!response.success)
            {
                return;
            }
            int latest = 0;
            foreach (object item in response.json.GetArray("news"))
            {
                JsonObject news = item as JsonObject;
                if (news != null)
                {
                    latest = Mathf.Max(latest, news.GetInt("id", 0));
                }
            }
            latestNewsId = latest;
        });
    }

    public bool HasNewMessages()
    {
        return latestNewsId > PlayerPrefs.GetInt(LastReadKey, 0);
    }
}
