using System.Buffers.Text;
using System.IO.Compression;
using System.Text;

namespace Security.Tests.Controller;

/// <summary>A controller-style token: JWT compact form, payload raw-DEFLATE compressed when the header says "zip":"DEF".</summary>
internal static class Jwt
{
    public static string Create(string payloadJson, bool deflate = false)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        if (deflate)
        {
            using var output = new MemoryStream();
            using (var zip = new DeflateStream(output, CompressionLevel.Optimal)) zip.Write(payload);
            payload = output.ToArray();
        }

        var header = deflate ? "{\"alg\":\"none\",\"zip\":\"DEF\"}" : "{\"alg\":\"none\"}";
        return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header)) + "." + Base64Url.EncodeToString(payload) + ".sig";
    }
}
