/*
 * Lets controllers add and remove directories probed for assemblies at runtime.
 */
using System;

namespace Core.BootStrapper
{
    public interface IAssemblyResolver : IDisposable
    {
        void SetProbePath(string directoryPath);


        void DeleteProbePath(string directoryPath);
    }
}
