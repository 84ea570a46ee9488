using System;
using Core.Models;

namespace Core.Concrete
{
    /// <summary>
    /// Created in the host's domain and handed to a module: Send runs the host's action there.
    /// </summary>
    public class SendEventListener : MarshalByRefObject
    {
        private readonly Action<ModuleInfo> action;

        public SendEventListener(Action<ModuleInfo> action)
        {
            this.action = action;
        }

        public void Send(ModuleInfo info)
        {
            action.SendIfNotNull(info);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
