/*
 * Declares creation of an instance of T, either from a type-name string or without one.
 */
namespace Core.Interfaces
{
    public interface IFactory
    {
        T Create<T>(string type);

        T Create<T>();
    }
}
