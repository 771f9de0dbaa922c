/*
 * Stores session-to-port bindings as values under a Sessions subkey of the service's registry key,
 * with the session ID as the value name and the port as its data. Registration adds entries,
 * lookups read one, and the session cleaner reads them all and deletes stale ones, with each call
 * opening and closing its own key. Two further methods set or delete a separate mode flag under
 * SOFTWARE and log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ecarddispatcher
{
    public static class RegistryHandler
    {
        /// <summary>
        /// SetValue stores an int as a DWORD, which is why readers cast it back to int. Registering
        /// an existing session ID overwrites its port.
        /// </summary>
        public static void RegisterNewBinding(string sessionID, int port)
        {
            var key = GetRegistryKey();
            key.SetValue(sessionID, port);
            key.Close();
            
            DispatcherEventSource.Log.CreateNewBinding(sessionID, port);
        }


        /// <summary>
        /// Returns -1 when this session ID has no value.
        /// </summary>
        public static int GetPortFromSessionID(string sessionID)
        {
            var key = GetRegistryKey();
            var registryValue = key.GetValue(sessionID);
            var port = -1;
            if (registryValue != null)
                port = (int)registryValue;
            key.Close();
            return port;
        }


        /// <summary>
        /// The dictionary is keyed by port; when two sessions are bound to the same port, the last
        /// one read stands for it, and the other is left for a later pass.
        /// </summary>
        public static Dictionary<int, string> GetAllRegisteredPorts()
        {
            var registryKey = GetRegistryKey();
            var valueNames = registryKey.GetValueNames();
            var ports = new Dictionary<int, string>();
            foreach (var valueName in valueNames)
            {
                int portValue = (int)registryKey.GetValue(valueName);
                ports[portValue] = valueName;
            }

            registryKey.Close();
            return ports;
        }


        /// <summary>
        /// Session IDs without a value are skipped, so only bindings actually deleted produce a
        /// removal event.
        /// </summary>
        public static void RemoveBindings(List<string> sessions)
        {
            var key = GetRegistryKey();
            foreach (var sessionid in sessions)
            {
                var value = key.GetValue(sessionid);
                if (value != null)
                {
                    key.DeleteValue(sessionid);
                    DispatcherEventSource.Log.RemoveSession(sessionid);
                }
            }

            key.Close();
        }

        /// <summary>
        /// The explicit 64-bit view puts the flag in the 64-bit SOFTWARE key whatever the process's
        /// bitness, and the bool is stored as its string form.
        /// </summary>
        public static void SetDispatcherMode(bool enable)
        {
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var softwareKey = localMachine.OpenSubKey("SOFTWARE", true);
                var subKey = softwareKey.CreateSubKey("DorteLio");
                subKey.SetValue("Dispatcher_Mode", enable);
                subKey.Close();
                softwareKey.Close();
                DispatcherEventSource.Log.Information($"Dispatcher mode set to {enable}");
            }
            catch (Exception e)
            {
                DispatcherEventSource.Log.Error(e.ToString());
            }
        }

        public static void RemoveRegistryEntry()
        {
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var softwareKey = localMachine.OpenSubKey("SOFTWARE", true);
                softwareKey.DeleteSubKeyTree("DorteLio");
                softwareKey.Close();
            }
            catch (Exception e)
            {
                DispatcherEventSource.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// OpenSubKey returns null when the service key is absent, so that key must already exist.
        /// CreateSubKey opens Sessions or creates it, and the caller must close the returned key.
        /// </summary>
        private static RegistryKey GetRegistryKey()
        {
            var registryPath = @"SYSTEM\CurrentControlSet\Services\LT_Dispatcher";
            var serviceKey = Registry.LocalMachine.OpenSubKey(registryPath, true);
            var key = serviceKey.CreateSubKey("Sessions");
            serviceKey.Close();
            return key;
        }
    }
}
