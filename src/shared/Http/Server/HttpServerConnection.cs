/*
 * Serves one client connection. Process reads data and feeds it to an HttpRequestReader until a
 * full request is parsed. It then runs the request through the executor and writes the response
 * back, repeating until the connection is disposed or a read fails. An exception from the executor
 * becomes a 500 response and does not end the connection.
 */
using System;
using System.Threading.Tasks;

using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server
{
    public class HttpServerConnection : IDisposable
    {
        private readonly ICommunication _communication;
        private readonly IHttpExecutor _executor;
        private readonly HttpRequestReader _reader;

        private bool _running;

        public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
        {
            _communication = communication;
            _executor = executor;
            _reader = new HttpRequestReader();
            _running = true;
        }

        public void Dispose()
        {
            // Only clears the flag. The loop notices it after the current read returns, and the
            // communication is disposed when Process exits, not here.
            _running = false;
        }

        public async Task Process()
        {
            try
            {
                while (_running)
                {
                    // A read that throws ends the loop through the outer catch.
                    var content = _communication.Read(15);
                    var request = _reader.FeedData(content);
                    // The reader returns null until a request is complete. A request parsed after
                    // Dispose gets no response.
                    if (request != null && _running)
                    {
                        HttpResponse response;
                        try
                        {
                            response = await _executor.Execute(request);
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Error occurred on SAML authentication: {e}");
                            var headers = new HttpHeaderDictionary();
                            headers.Add("Content-Type", "text");
                            response = new HttpResponse(headers, new HttpResponseCode(500), "Error", "An error occurred. Please try again.", "");
                        }

                        HttpResponseWriter.WriteResponse(_communication, response);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug($"HTTP Server connection has died. {e.Message}");
            }

            // Reached after the loop ends normally or through the outer catch.
            _communication.Dispose();
        }
    }
}
