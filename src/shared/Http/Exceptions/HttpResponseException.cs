namespace Shared.Http.Exceptions
{
    public partial class HttpResponseException
    {
        public HttpResponseException(string message, string body, HttpResponseCode responseCode,
            HttpResponseMessage responseMessage) :
            base(responseCode.Code, message, body)
        {
            ResponseCode = responseCode;
            ResponseMessage = responseMessage;
        }
    }
}
