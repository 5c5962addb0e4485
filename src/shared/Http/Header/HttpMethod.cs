namespace Shared.Http.Header
{
    public enum HttpMethod
    {
        Get,
        Put,
        Delete,
        Post
    }
}
