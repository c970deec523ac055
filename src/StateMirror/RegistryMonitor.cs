using System;
using System.Threading;

namespace StateMirror
{
    /// <summary>
    /// Calls a handler when the value under Settings.RegistryTrigger.RootKey changes; the settings
    /// dialog writes it after all other values. The value is read once a second.
    /// </summary>
    public class RegistryMonitor
    {
        const int PollInterval = 1000;

        EventHandler _handler;
        object _lastValue;
        Timer _timer;

        private RegistryMonitor(EventHandler handler)
        {
            _handler = handler;
            _lastValue = ReadTrigger();
            _timer = new Timer(Poll, null, PollInterval, PollInterval);
        }

        public static RegistryMonitor InitializeRegistryMonitor(EventHandler handler)
        {
            return new RegistryMonitor(handler);
        }

        private static object ReadTrigger()
        {
            return RegistryHelper.GetValue(Settings.RegistryTrigger.RootKey, null, null);
        }

        private void Poll(object state)
        {
            object value = ReadTrigger();
            if (Equals(value, _lastValue))
                return;
            _lastValue = value;
            try
            {
                _handler(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }
}
