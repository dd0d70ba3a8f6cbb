/*
 * Covers the entity lifecycle on TestShop customers and notes: creating singly, in batches and
 * asynchronously, then finding, storing, reloading and removing. One test checks that StoreAll
 * writes only dirty entities. Each test uses its own city or code prefix and removes its rows at
 * the end.
 */
using System.Collections.ObjectModel;
using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

[Collection("db")]
public class EntityTests(EntityFixture db)
{
    /// <summary>
    /// Ordering by code keeps the name and age sequences in the asserts stable.
    /// </summary>
    private EntityCollection InCity(string city) => db.Shop.FindValues(new EntityQuery("Customer", "city", city).AddOrderBy("code"));

    [Fact]
    public void CreateFindReloadAndRemoveEntities()
    {
        var shop = db.Shop;
        Assert.Throws<KeyNotFoundException>(() => shop.MakeEntityValue("Nothing"));
        var ann = db.Customer("E1", "Ann", "Entity");
        var created = shop.Create(new Collection<string> { "Customer", "Customer" }, new Collection<Dictionary<string, object>>
        {
            new() { ["code"] = "E2", ["name"] = "Bob", ["city"] = "Entity" },
            new() { ["code"] = "E3", ["name"] = "Cid", ["city"] = "Entity" }
        });
        shop.CreateAsync("Customer", new Dictionary<string, object> { ["code"] = "E4", ["name"] = "Dan", ["city"] = "Entity" });
        // One model name with no value dictionary is rejected, because the two collections must
        // pair up.
        Assert.Throws<ArgumentException>(() => shop.Create(new Collection<string> { "Customer" }, new Collection<Dictionary<string, object>>()));

        Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan" }, InCity("Entity").Select(e => e["name"]));
        Assert.True(ann.IsCreated && !ann.IsDirty && created.All(e => e.IsCreated));
        var found = shop.FindById("Customer", ann.EntityID);
        // Age 30 comes from the fixture helper's default, and vip, never set, reads back as false.
        Assert.Equal(("E1", 30, false), (found["code"], found["age"], found["vip"]));
        Assert.Null(shop.FindById("Customer", Guid.NewGuid()));

        ann["age"] = 31;
        shop.Store(ann);
        // Reload refreshes the separately fetched instance from storage, picking up the age stored
        // through ann.
        found.Reload(shop);
        Assert.Equal(31, found["age"]);

        shop.Remove("Customer", ann.EntityID);
        shop.RemoveAll(InCity("Entity"));
        Assert.Empty(InCity("Entity"));
    }

    [Fact]
    public void StoreAllWritesOnlyDirtyEntities()
    {
        var both = new EntityCollection("Customer");
        foreach (var code in new[] { "D1", "D2" })
            both.Add(db.Shop.MakeEntityValue("Customer", new() { ["code"] = code, ["name"] = code, ["city"] = "Dirty" }));
        db.Shop.StoreAll(both);
        // D2 is changed directly in the database while its in-memory entity stays clean; only D1
        // is then made dirty.
        db.Shop.UpdateFields(new EntityQuery("Customer", "code", "D2"), new[] { "age" }, new object[] { 50 });
        both[0]["age"] = 40;

        // The second StoreAll writes D1 only, so D2 keeps 50 instead of being overwritten with its
        // stale copy, and the ages read 40 and 50.
        db.Shop.StoreAll(both);
        Assert.Equal(new object[] { 40, 50 }, InCity("Dirty").Select(e => e["age"]));
        db.Shop.RemoveAll(both);
        Assert.Empty(InCity("Dirty"));
    }

    [Fact]
    public void CreateGivesBackTheAutoIncrementedValue()
    {
        db.Customer("A1", "Auto", "Auto");
        var first = db.Shop.Create("Purchase", new Dictionary<string, object> { ["customer"] = "A1", ["amount"] = 1m });
        var second = db.Shop.Create("Purchase", new Dictionary<string, object> { ["customer"] = "A1", ["amount"] = 2m });

        Assert.IsType<int>(first["number"]);
        Assert.Equal((int)first["number"] + 1, second["number"]);
        // Removing the customer also removes its purchases, as the zero count below shows.
        db.Shop.Remove(new EntityQuery("Customer", "code", "A1"));
        Assert.Equal(0, db.Shop.Count(new EntityQuery("Purchase", "customer", "A1")));
    }

    [Fact]
    public void StoreWithoutOnConflictInsertsThenUpdates()
    {
        var note = db.Shop.Create("Note", new Dictionary<string, object> { ["body"] = "first" });
        Assert.IsType<DateTime>(note["stamp"]);
        note["body"] = "second";
        db.Shop.Store(note);

        Assert.Equal("second", Assert.Single(db.Shop.FindValues(new EntityQuery("Note", EntityQuery.IdentifierKey, note.EntityID)))["body"]);
    }
}
