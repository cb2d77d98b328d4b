using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends HTTP requests (POST with a body, GET without) and hands each finished one to its callback,
/// then to OnRequestCompleted. Requests to the backend carry the signed "login" JSON header, built
/// when Request is called, and WebRequest.Token holds the session id it was sent with
/// ("scene~~token").
/// </summary>
public class HttpHelper : SingletonMono<HttpHelper>
{
    public static event Action<WebRequest> OnRequestCompleted;

    /// <summary>
    /// Seconds before a request gives up.
    /// </summary>
    public int timeout = 30;

    private int activeRequests;

    public bool HasActiveRequests()
    {
        return activeRequests > 0;
    }

    public void Request(string url, byte[] body, Dictionary<string, string> headers, Action<WebRequest> callback)
    {
        Dictionary<string, string> allHeaders = headers != null ? new Dictionary<string, string>(headers) : new Dictionary<string, string>();
        WebRequest req = new WebRequest();
        req.Url = url;
        Backend backend = Backend.Instance;
        if (backend != null && IsBackendUrl(backend, url))
        {
            SimpleJson.JsonObject login;
            if (allHeaders.ContainsKey("login"))
            {
                login = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(allHeaders["login"]);
            }
            else
            {
                string parameters = (body != null && !allHeaders.ContainsKey("content-type")) ? Encoding.UTF8.GetString(body) : null;
                // /bind names the device to bind to (OverrideDeviceAndBind sets it just for that call).
                login = backend.GetLoginJson(parameters, url.Contains("/bind"));
                allHeaders["login"] = login.ToString();
            }
            req.Token = login.GetString("scene", string.Empty) + "~~" + login.GetString("token", string.Empty);
        }
        if (body != null && !allHeaders.ContainsKey("content-type"))
        {
            allHeaders["content-type"] = "application/json";
        }
        activeRequests++;
        StartCoroutine(Send(req, body, allHeaders, callback));
    }

    private static bool IsBackendUrl(Backend backend, string url)
    {
        return (!string.IsNullOrEmpty(backend.ServerUrl) && url.StartsWith(backend.ServerUrl)) || url.Contains("/matchmaking");
    }

    private IEnumerator Send(WebRequest req, byte[] body, Dictionary<string, string> headers, Action<WebRequest> callback)
    {
        float start = Time.realtimeSinceStartup;
        UnityWebRequest www = new UnityWebRequest(req.Url, body != null ? "POST" : "GET", new DownloadHandlerBuffer(), body != null ? new UploadHandlerRaw(body) : null);
        www.timeout = timeout;
        foreach (KeyValuePair<string, string> header in headers)
        {
            www.SetRequestHeader(header.Key, header.Value);
        }
        yield return www.SendWebRequest();
        activeRequests--;
        req.Delay = Time.realtimeSinceStartup - start;
        req.HttpStatus = (int)www.responseCode;
        req.Success = www.result == UnityWebRequest.Result.Success;
        req.ErrorMessage = www.error;
        req.ResponseBytes = www.downloadHandler.data;
        req.ResponseText = www.downloadHandler.text ?? string.Empty;
        www.Dispose();
        if (callback != null)
        {
            callback(req);
        }
        if (OnRequestCompleted != null)
        {
            OnRequestCompleted(req);
        }
    }
}
