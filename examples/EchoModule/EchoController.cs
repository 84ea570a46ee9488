using Core.BootStrapper;
using Core.Interfaces;
using Logging;

namespace EchoModule
{
    /// <summary>
    /// Its public methods are the module's actions, called by ActionName.
    /// </summary>
    public class EchoController : ModuleController
    {
        public EchoController(IAssemblyResolver assemblyResolver, IModuleCommunication commLayer, ISubscriber eventsubscriber, ILogger log)
            : base(assemblyResolver, commLayer, eventsubscriber, log)
        {
        }

        public string Echo(string text)
        {
            return text;
        }
    }
}
