/*
 * A module is either created on demand or kept permanently, with OnDemand as the default zero
 * value.
 */
namespace Core.Models
{
    public enum ModuleInstanceMode
    {
        OnDemand,
        Permanent
    }
}
