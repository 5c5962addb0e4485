namespace Shared.Http;

public enum HttpReaderState {
    WaitingForHeader,
    WaitingForPayload,
    WaitingForChunkedSize
}
