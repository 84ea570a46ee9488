/*
 * A composable rule evaluated against named datasets, to which AddRule adds other rules.
 */
using System.Collections.Generic;

namespace Core.Interfaces
{
    public interface IRule<T>
    {
        bool Evaluate(IDictionary<string, T> datasets);

        void AddRule(IRule<T> rule);
    }
}
