/*
 * Builds an IProcessService from a ProcessStartInfo, so process creation can be substituted.
 */
using System.Diagnostics;

namespace Core.Interfaces
{
    public interface IProcessFactory
    {
        IProcessService Create(ProcessStartInfo info);
    }
}
