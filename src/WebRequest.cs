/// <summary>One finished HTTP request as HttpHelper hands it to its callback.</summary>
public class WebRequest
{
    public string Url { get; set; }
    /// <summary>The session id the request was sent with ("scene~~..."); never null.</summary>
    public string Token { get; set; } = string.Empty;
    public int HttpStatus { get; set; }
    public bool Success { get; set; }
    public string ResponseText { get; set; }
    public byte[] ResponseBytes { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>Seconds from sending to the reply.</summary>
    public float Delay { get; set; }
}
