/*
 * Writes an HttpResponse as HTTP/1.1 text and sends it in a single Send call; a null response
 * sends nothing.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

public static class HttpResponseWriter {
    public static void WriteResponse(ICommunication stream, HttpResponse response) {
        if (response is null)
            return;
        var responseText = $"HTTP/1.1 {response.Code.Code} {response.CodeText}\r\n";

        var headers = new HttpHeaderDictionary(response.Headers);
        // Content-Length counts UTF-8 bytes, not characters, to match the encoding used to send;
        // for example, "é" counts 2. A null body counts 0 and adds no text.
        var payloadLength = Encoding.UTF8.GetByteCount(response.Body ?? "");
        headers.Add("Content-Length", payloadLength);
        responseText += HttpHeaderDictionarySerializer.Serialize(headers);

        responseText += "\r\n\r\n";
        responseText += response.Body;

        Log.Trace("-> " + responseText);

        stream.Send(Encoding.UTF8.GetBytes(responseText));
    }
}
