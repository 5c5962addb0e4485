/*
 * Holds an override source IP string and raises OnOverrideSrcUpdated only when an assignment
 * changes the value by string equality; assigning the same value raises nothing.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        private string _overrideSrcIp;
        public string OverrideSrcIp
        {
            get { return _overrideSrcIp; }
            set
            {
                var old = _overrideSrcIp;
                _overrideSrcIp = value;
                if (_overrideSrcIp != old)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
        public event Action OnOverrideSrcUpdated;
    }
}
