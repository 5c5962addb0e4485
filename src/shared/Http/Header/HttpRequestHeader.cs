/*
 * Builds the head of an HTTP/1.1 request: a request line from the upper-cased method and the raw
 * URI, then the serialized headers, then two CRLFs. The first CRLF ends the last header line, and
 * the second is the blank line that ends the head.
 */
using System;

namespace Shared.Http.Header
{
    public static class MethodConverter
    {
        public static string MethodToString(HttpMethod method)
        {
            return method.ToString().ToUpper();
        }
    }

    public static class HttpRequestHeader
    {
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            var httpRequestBuilder = string.Empty;
            httpRequestBuilder +=
                string.Format("{0} {1} {2}\r\n", MethodConverter.MethodToString(method), uri.Uri,
                    "HTTP/1.1");
            httpRequestBuilder += HttpHeaderDictionarySerializer.Serialize(headers);
            httpRequestBuilder += "\r\n";
            httpRequestBuilder += "\r\n";

            return httpRequestBuilder;
        }
    }
}
