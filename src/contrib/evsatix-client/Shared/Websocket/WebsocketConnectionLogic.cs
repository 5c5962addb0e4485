/*
 * Counts elapsed time and sends a ping on the shared stream once at least 5 seconds have built up,
 * then restarts the count. Update is driven by WebsocketConnectionLogicUpdater.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;

namespace Shared.Websocket;

public class WebsocketConnectionLogic
{
  private ICommunication websocketConnection;
  private bool useMasking;
  public TimePassed TimeSincePing;
  public const float TimeBetweenPings = 5;

  public WebsocketConnectionLogic(ICommunication websocketConnection, bool masking)
  {
    this.websocketConnection = websocketConnection;
    useMasking = masking;
    TimeSincePing = (TimePassed)0d;
  }

  private void SendPing()
  {
    WebsocketConnectionTransmit.SendPingMessage(this.websocketConnection,useMasking);
  }

  public void Update(TimePassed passed)
  {
    TimeSincePing += passed;

    // Starting from zero, Update(5) reaches exactly 5, so a ping is sent and the count resets.
    if (TimeSincePing>=(TimePassed)TimeBetweenPings)
    {
      TimeSincePing = (TimePassed)0d;
      SendPing();
    }
  }
}
