using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data.PluginInterfaces;

/// <summary>
/// Populates the database with test data.
/// </summary>
public interface ITestDataGenerator
{
    /// <summary>Display name of the generator.</summary>
    string Name { get; }

    /// <summary>Generates the test data into the session.</summary>
    void Generate(DbSession session);
}
