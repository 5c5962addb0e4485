namespace Shared.Proxy;

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
