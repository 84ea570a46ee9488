/*
 * A generic key-value store: AddKey stores a value and Fetch reads it back.
 */
namespace Core.Interfaces
{
    public interface IConfiguration<T>
    {
        void AddKey(string key, T value);

        T Fetch(string key);
    }
}
