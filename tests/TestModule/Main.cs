/*
 * Test module built on ApolloModule: its methods report which AppDomain runs them, or send a
 * "notified" event to the host through the listener set with SetListner.
 */
using System;
using Core.Concrete;
using Core.Models;

namespace Apollo
{
    /// <summary>
    /// A small dll module: it reports the domain it runs in and sends through its listener.
    /// </summary>
    public class Main : ApolloModule
    {
        private void Instantiate()
        {
        }

        private void Destroy()
        {
            Notify("destroyed in " + AppDomain.CurrentDomain.FriendlyName);
        }

        public string Where(string data)
        {
            // Gives the domain name, a colon and the data's length, so "abc" gives "<domain>:3".
            return AppDomain.CurrentDomain.FriendlyName + ":" + data.Length;
        }

        public string Notify(string data)
        {
            var info = new ModuleInfo();
            info.Attributes.Add("EventName", "notified");
            info.SetData(data);
            SendEvent(info);
            // Returned even when no listener is set and SendEvent sent nothing.
            return "sent";
        }

        private string FetchDeviceStatus()
        {
            return "1";
        }

        private string IsReloadModuleSupported()
        {
            return "0";
        }
    }
}
