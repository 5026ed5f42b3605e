namespace DrabeVio
{
    /// <summary>HTTP method of a RestClient request; a body is sent only for POST.</summary>
    public enum HttpVerb
    {
        GET,
        POST
    }
}
