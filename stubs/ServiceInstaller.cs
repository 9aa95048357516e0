// Stand-in for the Windows service control manager, which this machine does not have. It keeps the
// state of each service in memory, names compared ignoring case; a service it has not seen counts
// as installed and stopped.
using System;
using System.Collections.Generic;

namespace ServiceTools
{
    public enum ServiceState
    {
        Stopped,
        Started
    }

    public static class ServiceInstaller
    {
        private static readonly Dictionary<string, ServiceState> states = new Dictionary<string, ServiceState>(StringComparer.OrdinalIgnoreCase);

        public static ServiceState GetServiceStatus(string serviceName)
        {
            lock (states)
            {
                ServiceState state;
                return states.TryGetValue(serviceName, out state) ? state : ServiceState.Stopped;
            }
        }

        public static string StartService(string serviceName)
        {
            lock (states)
            {
                states[serviceName] = ServiceState.Started;
            }
            return "Service '" + serviceName + "' started.";
        }

        public static string StopService(string serviceName)
        {
            lock (states)
            {
                states[serviceName] = ServiceState.Stopped;
            }
            return "Service '" + serviceName + "' stopped.";
        }
    }
}
