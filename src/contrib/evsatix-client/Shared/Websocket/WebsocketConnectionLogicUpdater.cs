/*
 * Drives WebsocketConnectionLogic from a background task. It calls Update with 5 seconds and then
 * waits 5 seconds, so each pass sends one ping. Dispose cancels the token, which cuts the wait
 * short and ends the loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Websocket;



public class WebsocketConnectionLogicUpdater :IDisposable
{
  private WebsocketConnectionLogic logic;
  private readonly CancellationTokenSource _cancellationTokenSource;

  public WebsocketConnectionLogicUpdater(WebsocketConnectionLogic logic)
  {
    this.logic = logic;
    _cancellationTokenSource = new CancellationTokenSource();
  }

  
  public void Dispose()
  {
    _cancellationTokenSource.Cancel();
  }

  public void Run()
  {
    Task.Run(async () =>
    {
      try
      {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
          // Each call passes the full ping interval, so every pass reaches the threshold and sends
          // a ping.
          logic.Update((TimePassed)WebsocketConnectionLogic.TimeBetweenPings);
          try
          {
            await Task.Delay(TimeSpan.FromSeconds(WebsocketConnectionLogic.TimeBetweenPings), _cancellationTokenSource.Token);
          }
          catch (OperationCanceledException)
          {
            //In case we cancel, just finish..
          }
        }
      }
      catch (IOException)
      {
        // A failed ping send raises IOException, which ends the loop quietly; nothing tells the
        // connection.
        Log.Debug("Connection closed.");
      }
    }, _cancellationTokenSource.Token);
  }
}
