/*
 * Sends one-way JSON-RPC notifications to the UI, mapping each contract type to a method name
 * (setModel, storedSettings, webLink, samlLink) and passing the contract as the parameter object.
 * Each send blocks the caller until the notification is written or the timeout from
 * CommunicationHelper elapses. I/O, cancellation and aggregate failures are logged rather than
 * thrown, while other exceptions propagate.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerContractSender
    {
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;

        public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc) => _jsonRpc = jsonRpc;

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
        {
            SendContract("storedSettings", storedSettingsContract);
        }

        public void SendWeblink(WeblinkContract weblinkContract)
        {
            SendContract("webLink", weblinkContract);
        }

        /// <summary>
        /// Takes the same contract type as SendWeblink but sends it under a different method name.
        /// </summary>
        public void SendSamlLink(WeblinkContract weblinkContract)
        {
            SendContract("samlLink", weblinkContract);
        }

        private void SendContract(string method, object contract)
        {
            try
            {
                using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
                // Wait blocks this thread; WithCancellation only ends the wait when the token
                // fires, and the resulting cancellation arrives wrapped in an AggregateException
                // that the filter below catches.
                _jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(tokenSource.Token).Wait();
            }
            catch (Exception exception) when (
                exception is System.IO.IOException
                or TaskCanceledException
                or AggregateException)
            {
                Log.Error($"Sending empower contract failed: {exception.Message}");
            }
        }
    }
}
