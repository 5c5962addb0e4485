/*
 * Wraps a MIME type string, which is sent as the request Content-Type.
 */
namespace Shared.Http;

public class HttpMimeType {
    public HttpMimeType(string mimeType) => Mime = mimeType;

    public string Mime { get; }

    public override string ToString() {
        return "[Mime: " + Mime + "]";
    }
}
