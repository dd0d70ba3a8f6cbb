/*
 * Checks how EntityService turns configuration and model files into delegators and keeps their
 * schemas in step. An alias gives a cached clone on its own schema, Recheck creates tables and
 * columns and returns a fingerprint, and groups add, update and remove models at run time.
 * EntityDelegator and EntityDelegatorGroup keep process-wide registries, so what one test
 * registers or removes is seen by the rest. SQL logging is read back from the fixture's
 * StringWriter, and the last test shows configuration errors raised while the service is built.
 */
using Microsoft.Extensions.Options;
using TalroLia.Entity.Api.Config;
using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

[Collection("db")]
public class LoadingTests(EntityFixture db)
{
    /// <summary>
    /// Counts the rows of any table, system catalogs included, whose column equals the value.
    /// </summary>
    private static int Rows(IEntityDelegator del, string table, string column, object value) =>
        del.GetTable(table, new[] { column }, new[] { value }).Rows.Count;

    [Fact]
    public void ServiceLoadsModelFilesIntoDelegators()
    {
        var shop = db.Shop;
        // TestShop sits in schema test_shop of group Main and does not use an id column, whereas
        // Aux does.
        Assert.Equal(("test_shop", "Main", false), (shop.Alias, shop.Group, shop.UseId));
        Assert.True(shop.EntityModels["Country"].Common);
        Assert.Contains("Customer", shop.ModelsNames);
        // Both name lists are sorted, so only the set of fields is compared and not their order.
        Assert.Equal(new[] { "code", "attrId", "attrValue" }.OrderBy(n => n), shop.EntityModels["ProductAttr"].Field.Select(f => f.Name).OrderBy(n => n));
        Assert.Contains("attrName", shop.EntityModels["KindAttr"].Field.Select(f => f.Name));
        Assert.True(shop.EntityModels["ProductAttrView"].IsView);
        Assert.True(db.Service.GetDelegator("Aux").UseId);
        Assert.True(shop.EntityModels["Country"].LastUpdate > DateTime.MinValue);

        // Two common attribute models of one common type entity share its type Attr model.
        var twins = new EntityOptions
        {
            ShowSql = true, DataSources = EntityFixture.Settings().DataSources,
            Groups = new() { new EntityGroupOptions { Name = "Twins", DataSource = "Pg", UseId = true,
                Models = new() { new EntityGroupModelConfig { Path = Path.Combine(AppContext.BaseDirectory, "models/twins.json") } } } }
        };
        // A second service loads only twins.json, separate from the fixture's groups.
        var twin = new EntityService(Options.Create(twins), new PostgreSqlDataAccessBuilder()).GetDelegator("Twins");
        Assert.True(twin.EntityModels["SortAttr"].Common);
        Assert.True(twin.EntityModels["RightAttrView"].IsView);
    }

    [Fact]
    public void GetDelegatorWithAliasGivesCloneOnItsOwnSchema()
    {
        var clone = db.Service.GetDelegator("TestShop", "test_shop_copy");

        // Asking for the public alias returns the same delegator, not a clone.
        Assert.Same(db.Shop, db.Service.GetDelegator("TestShop", "public"));
        Assert.Equal(("TestShop [test_shop_copy]", "test_shop_copy"), (clone.Name, clone.Alias));
        // The clone shares its model dictionary and is cached, so a second request returns the
        // same instance.
        Assert.Same(db.Shop.EntityModels, clone.EntityModels);
        Assert.Same(clone, db.Service.GetDelegator("TestShop", "test_shop_copy"));
    }

    [Fact]
    public void RecheckCreatesSchemaAndGivesFingerprintAndRemoveDropsIt()
    {
        var clone = db.Service.GetDelegator("TestShop", "test_shop_gone");
        var fingerprint = db.Service.Recheck("TestShop", "test_shop_gone");

        // The fingerprint is 32 lowercase hex digits and stays the same when nothing has changed
        // between rechecks.
        Assert.Matches("^[0-9a-f]{32}$", fingerprint);
        Assert.Equal(fingerprint, db.Service.Recheck("TestShop", "test_shop_gone"));
        // 8 tables and 2 views; IgnoreOnCheck leaves out Unchecked.
        Assert.Equal(10, Rows(clone, "information_schema.tables", "table_schema", "test_shop_gone"));
        // Recheck also writes post step rows to public.check_log.
        Assert.NotEqual(0, Rows(clone, "public.check_log", "step", "post"));
        clone.Create("Customer", new Dictionary<string, object> { ["code"] = "C1", ["name"] = "Clone" });
        // The clone writes to its own schema, so the main schema sees no Clone customer.
        Assert.Equal(0, db.Shop.Count(new EntityQuery("Customer", "name", "Clone")));

        // Removing the delegator drops its schema and unregisters its name.
        EntityDelegator.Remove(clone.Name);
        Assert.Equal(0, Rows(db.Shop, "information_schema.schemata", "schema_name", "test_shop_gone"));
        Assert.Null(EntityDelegator.GetDelegator(clone.Name));
    }

    [Fact]
    public void RecheckAddsTheColumnOfAnAddedField()
    {
        var aux = db.Service.GetDelegator("Aux");
        // The field is added only to the in-memory model; Recheck then adds the matching column.
        aux.EntityModels["Thing"].Field.Add(new Field { Name = "added", Type = "integer" });
        db.Service.Recheck("Aux");

        var thing = aux.Create("Thing", new Dictionary<string, object> { ["name"] = "t", ["added"] = 7 });
        Assert.Equal(7, aux.FindById("Thing", thing.EntityID)["added"]);
        // Aux uses an id column, so the id field equals EntityID.
        Assert.Equal(thing.EntityID, thing["id"]);
    }

    [Fact]
    public void CheckDataSourceRemovesTablesOrRunsInTheBackground()
    {
        var aux = db.Service.GetDelegator("Aux");
        aux.Create("Thing", new Dictionary<string, object> { ["name"] = "kept?" });
        // With these flags, the check empties the Thing table right away.
        EntityDelegator.CheckDataSource(aux.Name, true, false);
        Assert.Equal(0, aux.Count(new EntityQuery("Thing")));

        aux.ExecuteNative("DROP SCHEMA test_aux CASCADE");
        EntityDelegator.CheckDataSource(aux.Name, false);
        // The store procedures, one a table, are the last things that the check makes.
        var tables = aux.EntityModels.Count(m => !m.IsView && !m.Common);
        // Polls every 50 ms for up to 200 tries, about ten seconds, until there are as many
        // routines as the table models counted above.
        for (var i = 0; i < 200 && Rows(aux, "information_schema.routines", "routine_schema", "test_aux") < tables; i++) Thread.Sleep(50);
        Assert.Equal(0, aux.Count(new EntityQuery("Thing")));
    }

    [Fact]
    public void GroupModelsCanBeAddedUpdatedRemovedAndDeserialized()
    {
        var group = EntityDelegatorGroup.GetGroup("Second");
        var aux = db.Service.GetDelegator("Aux");
        var model = new EntityModel { Name = "Loose", Field = { new Field { Name = "id", Type = "idauto" } } };

        // Add, update and remove act on the Aux delegator only, each time replacing the instance
        // held under the model name.
        group.AddModel(model, "Aux");
        Assert.Same(model, aux.EntityModels["Loose"]);
        var updated = new EntityModel { Name = "Loose", Field = model.Field };
        group.UpdateModel(updated, "Aux");
        Assert.Same(updated, aux.EntityModels["Loose"]);
        group.RemoveModel("Aux", "Loose");
        Assert.DoesNotContain("Loose", aux.ModelsNames);

        var common = new EntityModel { Name = "Everywhere", Field = model.Field };
        group.AddCommonModel(common);
        Assert.True(aux.EntityModels["Everywhere"].Common);
        // A common model keeps its place: adding a model with the same name to Aux leaves the
        // common instance in use.
        group.AddModel(new EntityModel { Name = "Everywhere" }, "Aux");
        Assert.Same(common, aux.EntityModels["Everywhere"]);
        // Later is registered after the group exists, and a model added to it stays out of Aux.
        group.RegisterDelegator("Later", "later");
        group.AddModel(new EntityModel { Name = "OnlyLater" }, "Later");
        Assert.DoesNotContain("OnlyLater", aux.ModelsNames);

        // Deserialize loads extra.json into the group passed by ref, which brings the common
        // Shared model into Aux.
        EntityDelegatorGroup.Deserialize(Path.Combine(AppContext.BaseDirectory, "models/extra.json"), ref group);
        Assert.True(aux.EntityModels["Shared"].Common);
        Assert.Throws<KeyNotFoundException>(() => EntityDelegatorGroup.GetGroup("Missing"));
    }

    [Fact]
    public void ShowSqlLogsEachQueryWithItsParameters()
    {
        // The log is shared by all tests, so it is cleared before reading what this query writes.
        db.Log.GetStringBuilder().Clear();
        db.Shop.FindValues(new EntityQuery("Customer", "name", "Nobody"));

        var log = db.Log.ToString();
        // Condition values go out as named parameters such as c_0_0, listed with their values
        // after the SQL.
        Assert.Contains("SELECT  t0.* FROM test_shop.Customer t0 WHERE (t0.\"name\" = @c_0_0 )", log);
        Assert.Contains("Parameters" + Environment.NewLine + "c_0_0: Nobody", log);

        var note = db.Shop.Create("Note", new Dictionary<string, object> { ["body"] = "logged" });
        db.Shop.Remove("Note", note.EntityID);
        log = db.Log.ToString();
        // Creating a note runs the Note_update procedure with parameters prefixed p_.
        Assert.Contains("test_shop.Note_update" + Environment.NewLine + "Parameters", log);
        Assert.Contains("p_body: logged", log);
        Assert.Contains("DELETE FROM test_shop.Note WHERE _identifier = @id" + Environment.NewLine + "Parameters" + Environment.NewLine + "id: " + note.EntityID, log);

        // ShowSql is a static switch; the finally block turns it back on so later tests still log.
        DataAccess.ShowSql = false;
        try
        {
            db.Log.GetStringBuilder().Clear();
            db.Shop.Remove("Note", db.Shop.Create("Note", new Dictionary<string, object>()).EntityID);
            Assert.Empty(db.Log.ToString());
        }
        finally { DataAccess.ShowSql = true; }
    }

    [Fact]
    public void UnknownDataSourceOrDataAccessFailsAtLoad()
    {
        EntityOptions Options(string source, string access) => new()
        {
            ShowSql = true,
            Groups = new() { new EntityGroupOptions { Name = "Bad", DataSource = source, Models = new() } },
            DataSources = new() { new DataSourceOptions { Name = "Known", DataAccess = access } }
        };
        var builder = new PostgreSqlDataAccessBuilder();

        Assert.Throws<NullReferenceException>(() => new EntityService(Microsoft.Extensions.Options.Options.Create(Options("Other", "PostgreSql")), builder));
        // An unknown data access name fails while the service is built, and the exception message
        // names it.
        var e = Assert.Throws<KeyNotFoundException>(() => new EntityService(Microsoft.Extensions.Options.Options.Create(Options("Known", "Oracle")), builder));
        Assert.Contains("Oracle", e.Message);
    }
}
