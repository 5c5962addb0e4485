namespace Shared.Http.Server;

public enum HttpRequestReaderState {
    WaitingForHeader,
    WaitingForPayload
}
