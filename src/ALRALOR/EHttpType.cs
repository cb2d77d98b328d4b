namespace ALRALOR
{
    /// <summary>
    /// HTTP method of a native HTTP task; passed to the native library as int.
    /// </summary>
    public enum EHttpType
    {
        GET = 0,
        POST = 1
    }

    /// <summary>
    /// Called on the main thread with the native library's answer to an HTTP task.
    /// </summary>
    public delegate void HttpCallback(HttpResponse resp);
}
