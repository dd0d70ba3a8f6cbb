/*
 * Checks the library's setup in three ways. First, that EntityFixture.Settings binds groups,
 * mappings, field types and ShowSql as expected. Second, that the delegator context merges values
 * and keeps each async flow's scopes separate. Third, that a model file written back through the
 * generated JSON context equals the file it was read from.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TalroLia.Entity.Api.Extensions;
using TalroLia.Entity.Types;
using TalroLia.Util.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

public class ConfigurationTests
{
    [Fact]
    public void BindEntityOptionsReadsGroupsDataSourcesAndShowSql()
    {
        var options = EntityFixture.Settings();

        Assert.True(options.ShowSql);
        Assert.Equal(new[] { "Main", "Second" }, options.Groups.Select(g => g.Name));
        var main = options.Groups[0];
        Assert.Equal(("Pg", "Log", "Note", false), (main.DataSource, main.IgnoreOnNotify, main.DisableOnConflict, main.UseId));
        Assert.Equal(EntityFixture.ConnectionString, main.ConnectionString);
        Assert.Equal(new[] { "models/precheck.sql" }, main.PreCheck);
        Assert.Equal(new[] { "models/postcheck.sql" }, main.PostCheck);
        var mapping = Assert.Single(Assert.Single(main.Models).Mappings);
        Assert.Equal(("Shop", "TestShop", "test_shop"), (mapping.Source, mapping.Name, mapping.Alias));
        Assert.True(options.Groups[1].UseId);
        Assert.Empty(options.Groups[1].PreCheck);
        Assert.Null(options.Groups[1].IgnoreOnCheck);
        // get_Now is the getter method of DateTime.Now; FieldType.NewValue finds it by name with
        // no parameters and invokes it to fill the stamp.
        var stamp = Assert.Single(options.DataSources).FieldTypes[1];
        Assert.Equal(("stamp", "timestamp", "DateTime", true, "get_Now"), (stamp.Name, stamp.SqlType, stamp.NetType, stamp.Auto, stamp.AutoMethod));
        Assert.Equal(20, options.DataSources[0].FieldTypes[0].Length);
    }

    [Fact]
    public void ContextMergesAndScopesValues()
    {
        var context = new ServiceCollection().AddEntityDelegatorContext().BuildServiceProvider()
            .GetRequiredService<IEntityDelegatorContext>();
        // Registering the context also makes it the one that
        // EntityDelegatorContextAccessor.Current returns.
        Assert.Same(context, EntityDelegatorContextAccessor.Current);

        // The blank key " " is dropped, as the key check after the scopes shows.
        context.Merge(new Dictionary<string, string> { [EntityDelegatorContextKeys.CurrentUser] = "ann", [" "] = "dropped" });
        using (context.BeginScope(new Dictionary<string, string> { ["lang"] = "fr" }))
        {
            // The inner scope overrides CurrentUser, and its null lang reads back as "". Disposing
            // the scope restores "ann" and "fr".
            using (context.BeginScope(new Dictionary<string, string> { [EntityDelegatorContextKeys.CurrentUser] = "bob", ["lang"] = null }))
                Assert.Equal(("bob", ""), (context.Values[EntityDelegatorContextKeys.CurrentUser], context.Values["lang"]));
            Assert.Equal(("ann", "fr"), (context.Values[EntityDelegatorContextKeys.CurrentUser], context.Values["lang"]));
        }
        Assert.Equal(new[] { EntityDelegatorContextKeys.CurrentUser }, context.Values.Keys);

        // Parallel flows under the open root scope each see only the scopes they began.
        using var bothOpen = new Barrier(2);
        // The first barrier makes both flows hold their scope open at once before reading, so a
        // scope shared across flows would show the other flow's name. The second keeps both open
        // until each has read.
        string Flow(string name)
        {
            using (context.BeginScope(new Dictionary<string, string> { ["flow"] = name }))
            {
                bothOpen.SignalAndWait();
                var seen = context.Values["flow"];
                bothOpen.SignalAndWait();
                return seen;
            }
        }
        var flows = new[] { Task.Run(() => Flow("a")), Task.Run(() => Flow("b")) };
        Assert.Equal(new[] { "a", "b" }, flows.Select(f => f.Result));
        Assert.Equal(new[] { EntityDelegatorContextKeys.CurrentUser }, context.Values.Keys);
    }

    [Fact]
    public void ModelFileWithEveryPropertyWritesBackTheSameValues()
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models/every.json"));
        // Deserializes with the source-generated metadata for a NameKeyedCollection of
        // EntityModelDelegator, keyed by delegator name.
        var models = JsonSerializer.Deserialize(json, EntityModelJsonContext.Default.NameKeyedCollectionEntityModelDelegator);

        var model = models["Every"].Models[0];
        Assert.Equal(MemberEntityJoin.LeftJoin, model.MemberEntity[0].Join);
        Assert.Equal(RelationType.ToMany, model.Relation["Every_Other"].Type);
        Assert.Equal("a.x + 1", model.Field["total"].Formula[0].Text);
        var written = JsonSerializer.Serialize(models, EntityModelJsonContext.Default.Options);
        // Compares parsed trees, not text, so layout differences do not count; on failure the
        // written JSON is the message.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(written)), written);
        // Enums are written as their names, not as numbers.
        Assert.Contains("\"join\":\"FullOuter\"", written);
    }
}
