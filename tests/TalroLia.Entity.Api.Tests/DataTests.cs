/*
 * Exercises bulk loading, views, materialized-view maintenance and raw PostgreSQL calls through
 * the shared TestShop delegator. Rows and Row build EntityDataCollection inputs whose values are
 * strings, so the loader's per-field type conversion is what gets tested. All tests share one
 * database, so each test uses its own customer codes and city values to keep its counts
 * independent of the others.
 */
using System.Data;
using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

[Collection("db")]
public class DataTests(EntityFixture db)
{
    /// <summary>
    /// Builds one untyped row for the named model; a field name given twice would make ToDictionary
    /// throw.
    /// </summary>
    private static EntityData Row(string model, params (string field, object value)[] values) =>
        new() { Model = model, Values = values.ToDictionary(v => v.field, v => v.value) };

    private static EntityDataCollection Rows(params EntityData[] rows)
    {
        var data = new EntityDataCollection();
        foreach (var row in rows) data.EntityData.Add(row);
        return data;
    }

    [Fact]
    public void LoadEntityDataConvertsAndStoresEachModel()
    {
        // Every value is a string, and the loader converts each one to its field's type: "33"
        // becomes Int32 33, "true" becomes a bool and "2000-01-02" becomes a DateTime, as the
        // asserts below check.
        var loaded = db.Shop.LoadEntityData(Rows(
            Row("Customer", ("code", "L1"), ("name", "Lou"), ("city", "Load"), ("age", "33"), ("vip", "true"), ("born", "2000-01-02")),
            Row("Purchase", ("customer", "L1"), ("amount", "9.5"), ("quantity", "2"))));

        Assert.True(loaded);
        var lou = db.Shop.SingleOrDefault(new EntityQuery("Customer", "code", "L1"));
        Assert.Equal((33, true, new DateTime(2000, 1, 2)), (lou["age"], lou["vip"], lou["born"]));
        Assert.Equal(9.5m, db.Shop.SingleOrDefault(new EntityQuery("Purchase", "customer", "L1"), "amount"));
        Assert.Equal("Int32", db.Shop.GetFieldsWithType("Customer")["age"].NetType);
    }

    [Fact]
    public void RowsThatFailAreCountedOut()
    {
        // A purchase pointing at the unknown customer "nobody" cannot be stored, and
        // LoadEntityData reports this as false instead of throwing.
        Assert.False(db.Shop.LoadEntityData(Rows(Row("Purchase", ("customer", "nobody"), ("amount", "1")))));

        // L3 repeats L2's name and city, the pair covered by the Customer_Name_City constraint, so
        // only two of the three rows are counted as stored.
        var stored = db.Shop.LoadValidEntityData(Rows(
            Row("Customer", ("code", "L2"), ("name", "Liv"), ("city", "Valid")),
            Row("Customer", ("code", "L3"), ("name", "Liv"), ("city", "Valid")),
            Row("Customer", ("code", "L4"), ("name", "Lea"), ("city", "Valid"))));
        Assert.Equal(2, stored);
        Assert.Equal(2, db.Shop.Count(new EntityQuery("Customer", "city", "Valid")));
        // A value that cannot be converted, such as age "old", raises FormatException instead of
        // being counted out like a rejected row.
        Assert.Throws<FormatException>(() => db.Shop.LoadValidEntityData(Rows(Row("Customer", ("code", "L5"), ("age", "old")))));
    }

    [Fact]
    public void ViewsAreReadLikeTablesAndRemoveThroughTheirMember()
    {
        var shop = db.Shop;
        db.Customer("V1", "Vic", "View");
        db.Customer("V2", "Val", "View");
        db.Customer("V3", "Vera", "View");
        foreach (var amount in new[] { 4m, 6m })
            shop.Create("Purchase", new Dictionary<string, object> { ["customer"] = "V1", ["amount"] = amount });
        // View fields carry the prefix of their member, c or p, while the computed label field has
        // none.
        var views = new EntityQuery("CustomerTotals").AddCondition("c.code", ConditionOperator.StartsWith, "V");

        var rows = shop.FindValues(views);
        Assert.Equal(new[] { "Val", "Vera", "Vic" }, rows.Select(e => e["c.name"]));
        var vic = rows[2];
        // Vic's two purchases of 4 and 6 sum to 10, with a count of 2 that comes back as a long;
        // Val and Vera still appear without purchases.
        Assert.Equal((10m, 2L, "Vic (View)"), (vic["p.total"], vic["p.purchases"], vic["label"]));
        Assert.Equal(new object[] { 10m }, shop.FindFields(new EntityQuery("CustomerTotals", "c.code", "V1"), new[] { "p.total" }).Single());
        Assert.Equal(3, shop.Count(views));

        // Removing a view row deletes its customer member, so the view count drops, and after
        // RemoveAll no View customer is left.
        shop.Remove("CustomerTotals", vic.EntityID);
        Assert.Equal(2, shop.Count(views));
        shop.RemoveAll(shop.FindValues(views));
        Assert.Equal(0, shop.Count(new EntityQuery("Customer", "city", "View")));
    }

    [Fact]
    public void MaintenanceRefreshesMaterializedViews()
    {
        var kind = db.Shop.Create("Kind", new Dictionary<string, object> { ["id"] = Guid.NewGuid(), ["title"] = "Tool" });
        db.Shop.Create("Product", new Dictionary<string, object> { ["code"] = "M1", ["kind"] = kind["id"] });
        var view = new EntityQuery("ProductKinds", "p.code", "M1");
        // The materialized view holds no M1 row until Maintenance refreshes it.
        Assert.Equal(0, db.Shop.Count(view, "k.title"));

        db.Shop.Maintenance();
        Assert.Equal("Tool", Assert.Single(db.Shop.FindFields(view, new[] { "k.title" }))[0]);
    }

    [Fact]
    public void NativeCallsReachPostgreSql()
    {
        var shop = db.Shop;
        shop.ExecuteNative("CREATE OR REPLACE FUNCTION test_shop.twice(n integer, label text) RETURNS TABLE (doubled integer, label text) " +
                           "LANGUAGE sql AS $$ SELECT n * 2, label $$");
        shop.ExecuteNative("CREATE OR REPLACE PROCEDURE test_shop.note(body text) LANGUAGE sql " +
                           "AS $$ INSERT INTO test_shop.note (_identifier, body) VALUES (gen_random_uuid(), body) $$");

        Assert.Matches(@"^\d+\.\d+", shop.Version());
        var twice = shop.ExecuteProcedure("test_shop.twice", new[] { "n", "label" }, new object[] { 21, "x" });
        Assert.Equal((42, "x"), (twice.Rows[0]["doubled"], twice.Rows[0]["label"]));
        // With the extra true argument, the procedure call is expected to return null instead of a
        // table.
        Assert.Null(shop.ExecuteProcedure("test_shop.note", new[] { "body" }, new object[] { "native" }, true));
        var t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        shop.ExecuteProcedure("test_shop.note", new[] { "body" }, new object[] { "rolled back" }, true, t);
        // Inside the transaction the inserted note is visible; after Rollback, GetTable runs
        // outside the transaction and no longer finds it.
        Assert.Equal(1, shop.Count(new EntityQuery("Note", "body", "rolled back"), t));
        shop.Rollback(t);
        Assert.Empty(shop.GetTable("test_shop.note", new[] { "body" }, new object[] { "rolled back" }).Rows);
        Assert.Single(shop.GetTable("test_shop.note", new[] { "body" }, new object[] { "native" }).Rows);

        // GetConstraint lists the columns of a named constraint, whether it is a unique pair, a
        // foreign key or the primary key.
        Assert.Equal(new[] { "name", "city" }, shop.GetConstraint("Customer_Name_City"));
        Assert.Equal(new[] { "customer" }, shop.GetConstraint("Customer_Purchase"));
        Assert.Equal(new[] { "code" }, shop.GetConstraint("customer_pkey"));
    }
}
