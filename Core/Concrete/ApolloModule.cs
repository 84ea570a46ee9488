using System;
using Core.Models;

namespace Core.Concrete
{
    /// <summary>
    /// Base of a dll module's Apollo.Main, created in the module's own AppDomain.
    /// </summary>
    public abstract class ApolloModule : MarshalByRefObject
    {
        private SendEventListener listener;

        public void SetListner(SendEventListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// Sends a message to the host, at any time, through the listener it handed in.
        /// </summary>
        protected void SendEvent(ModuleInfo info)
        {
            if (listener != null)
            {
                listener.Send(info);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
