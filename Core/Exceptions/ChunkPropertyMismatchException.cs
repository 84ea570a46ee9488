using System;
using Core.Models;
using Newtonsoft.Json;

namespace Core.Exceptions
{
    /// <summary>
    /// Raised when a chunk names another module, action or callback than the first chunk of its
    /// message.
    /// </summary>
    public class ChunkPropertyMismatchException : Exception
    {
        public ChunkPropertyMismatchException(ModuleInfo info, ModuleInfo firstpktinfo)
            : base(string.Format("Chunk properties do not match the first chunk: {0} against {1}", JsonConvert.SerializeObject(Describe(info)), JsonConvert.SerializeObject(Describe(firstpktinfo))))
        {
        }

        private static object Describe(ModuleInfo info)
        {
            return new { ModuleName = info.Attributes.Get("ModuleName"), ActionName = info.Attributes.Get("ActionName"), Callback = info.Attributes.Get("Callback") };
        }
    }
}
