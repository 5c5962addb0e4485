/*
 * Turns a header dictionary into "Name: Value" lines joined by CRLF, with no CRLF at the end. For
 * Host a and Accept b it yields "Host: a\r\nAccept: b", and an empty dictionary yields an empty
 * string.
 */
namespace Shared.Http.Header
{
    public static class HttpHeaderDictionarySerializer
    {
        public static string Serialize(HttpHeaderDictionary dictionary)
        {
            var build = string.Empty;
            var isFirst = true;
            foreach (var pair in dictionary.Headers)
            {
                if (!isFirst)
                    build += "\r\n";
                build = build + pair.Key + ": " + pair.Value;
                isFirst = false;
            }

            return build;
        }
    }
}
