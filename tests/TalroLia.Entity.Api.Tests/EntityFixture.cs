/*
 * Builds one EntityService for all database tests, with its logger writing into an in-memory
 * StringWriter, and resets the test schemas before any test runs. Recheck then recreates the
 * TestShop and Aux schemas from their model files.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using TalroLia.Entity.Api;
using TalroLia.Entity.Api.Config;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroLia.Entity.Api.Tests;

/// <summary>
/// Loads appsettings.json once, against the PostgreSQL that ENTITY_TEST_CONNECTION points at:
/// delegators are process-wide, so every test shares these.
/// </summary>
public sealed class EntityFixture
{
    /// <summary>
    /// The environment variable wins; the local default is used only when the variable is unset.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ENTITY_TEST_CONNECTION")
        ?? "Host=localhost;Username=entity;Password=entity;Database=entity_tests";

    public EntityFixture()
    {
        Service = new EntityService(Options.Create(Settings()), new PostgreSqlDataAccessBuilder(new EntityLogger(Log)));
        // Dropping first and rechecking afterwards means every run starts from empty schemas; the
        // unqualified country table is dropped by name as well.
        Shop.ExecuteNative("DROP SCHEMA IF EXISTS test_shop CASCADE; DROP SCHEMA IF EXISTS test_aux CASCADE; DROP TABLE IF EXISTS country CASCADE");
        Service.Recheck("TestShop");
        Service.Recheck("Aux");
    }

    public StringWriter Log { get; } = new StringWriter();
    public IEntityService Service { get; }
    public IEntityDelegator Shop => Service.GetDelegator("TestShop");

    public static IConfiguration Configuration() => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json")
        .AddInMemoryCollection(new Dictionary<string, string>
        {
            ["EntityOptions:Groups:0:ConnectionString"] = ConnectionString,
            ["EntityOptions:Groups:1:ConnectionString"] = ConnectionString
        })
        .Build();

    public static EntityOptions Settings() => EntityOptionsBinder.BindEntityOptions(Configuration());

    public IEntity Customer(string code, string name, string city = "Lyon", int age = 30) => Shop.Create("Customer",
        new Dictionary<string, object> { ["code"] = code, ["name"] = name, ["city"] = city, ["age"] = age });
}

[CollectionDefinition("db")]
public class DbCollection : ICollectionFixture<EntityFixture>
{
}
