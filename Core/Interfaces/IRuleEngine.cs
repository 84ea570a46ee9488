/*
 * SetRules loads rules from a configuration path. Any then tests datasets for a match, and Select
 * returns the matching ones.
 */
using System.Collections.Generic;

namespace Core.Interfaces
{
    public interface IRuleEngine<T>
    {
        bool Any(IEnumerable<Dictionary<string, T>> datasets);

        IEnumerable<Dictionary<string, T>> Select(IEnumerable<Dictionary<string, T>> datasets);

        void SetRules(string rulesconfigPath);
    }
}
