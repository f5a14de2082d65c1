using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The engine stand-in and the game keep static state (scenes, the GameSession object), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SessionLastOrderer", "Tests")]

/// <summary>Runs last the tests that replace the GameSession or empty the catalogue, which the game's tests share.</summary>
public class SessionLastOrderer : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        => testCollections.OrderBy(c => c.DisplayName.Contains(nameof(GameSessionTests)) || c.DisplayName.Contains(nameof(AddressablesTests)) ? 1 : 0);
}
