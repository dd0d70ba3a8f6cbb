/*
 * Checks a delegator's attribute calls against the shared database fixture. Each test first makes
 * a kind or shape that declares attribute names with an orderIndex, then an entity of it. It then
 * sets values and reads them back through each FindAttr overload, a view and a transaction. Each
 * test uses its own product code, so rows left in the shared Shop data stay apart.
 */
using System.Data;
using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

/// <summary>
/// Classes in the same xUnit collection never run in parallel with each other.
/// </summary>
[Collection("db")]
public class AttrTests(EntityFixture db)
{
    /// <summary>
    /// Makes a Kind with one KindAttr row per attribute name and order, then a Product of that
    /// kind, and returns the Product.
    /// </summary>
    private IEntity Product(string code, params (string name, int order)[] attributes)
    {
        // The id is set here because each KindAttr row stores it as its own "id", which ties that
        // declared name to this kind.
        var kind = db.Shop.Create("Kind", new Dictionary<string, object> { ["id"] = Guid.NewGuid(), ["title"] = code });
        foreach (var (name, order) in attributes)
            db.Shop.Create("KindAttr", new Dictionary<string, object> { ["attrName"] = name, ["orderIndex"] = order, ["id"] = kind["id"] });
        return db.Shop.Create("Product", new Dictionary<string, object> { ["code"] = code, ["name"] = code, ["kind"] = kind["id"] });
    }

    /// <summary>
    /// Shop attribute rows keep the product's code rather than its id, so counting by code counts
    /// that product's stored values.
    /// </summary>
    private int Rows(string code) => db.Shop.Count(new EntityQuery("ProductAttr", "code", code));

    [Fact]
    public void AttributesAreStoredFoundAndRemoved()
    {
        var shop = db.Shop;
        var id = Product("P1", ("color", 2), ("size", 1)).EntityID;
        // Before any value is set, the list already holds each declared name with an empty value,
        // sorted by orderIndex: size (1) before color (2).
        Assert.Equal(new[] { "size:", "color:" }, shop.FindAttrs("Product", id).Select(a => a.Key + ":" + a.Value));

        shop.UpdateAttrValue(id, "Product", "color", "red");
        shop.UpdateAttrValue(id, "Product", "color", "blue");
        var byCode = new EntityQuery("Product", "code", "P1");
        Assert.Equal("blue", shop.FindAttrValue(id, "Product", "color"));
        Assert.Equal("blue", shop.FindAttrValue(new[] { id }, "Product", "color")[id]);
        Assert.Equal("blue", shop.FindAttrs(new[] { id }, "Product")[id]["color"]);
        Assert.Equal("blue", shop.FindAttrs(byCode)["color"]);
        Assert.Equal("blue", shop.FindAttrSingleValue(byCode, "color"));
        Assert.Equal("", shop.FindAttrValue(id, "Product", "size"));
        Assert.Equal(1, Rows("P1"));
        // size, which has no stored value, still appears, with a null attr.attrValue, before
        // color.
        var view = shop.FindValues(new EntityQuery("ProductAttrView", "m." + EntityQuery.IdentifierKey, id).AddOrderBy("type.orderIndex"));
        Assert.Equal(new object[] { null, "blue" }, view.Select(e => e["attr.attrValue"]));

        shop.UpdateAttrValue(id, "Product", "color", " ");
        Assert.Equal(0, Rows("P1"));
        Assert.Equal("", shop.FindAttrValue(id, "Product", "color"));
    }

    [Fact]
    public void AttributeValuesAreFoundInAGroupWithIds()
    {
        // In the Aux delegator, ShapeAttr rows point at their shape through parentId, and Tile is
        // looked up by its "id" field.
        var aux = db.Service.GetDelegator("Aux");
        var shape = aux.Create("Shape", new Dictionary<string, object> { ["title"] = "square" });
        foreach (var (name, order) in new[] { ("side", 1), ("color", 2) })
            aux.Create("ShapeAttr", new Dictionary<string, object> { ["parentId"] = shape.EntityID, ["attrName"] = name, ["orderIndex"] = order });
        var id = aux.Create("Tile", new Dictionary<string, object> { ["shape"] = shape.EntityID }).EntityID;

        aux.UpdateAttrValue(id, "Tile", "color", "red");
        Assert.Equal("red", aux.FindAttrValue(id, "Tile", "color"));
        Assert.Equal("red", aux.FindAttrValue(new[] { id }, "Tile", "color")[id]);
        Assert.Equal("red", aux.FindAttrSingleValue(new EntityQuery("Tile", "id", id), "color"));
        Assert.Equal("", aux.FindAttrValue(id, "Tile", "side"));
    }

    [Fact]
    public void UnknownEntitiesGiveNullOrAnEmptyCollection()
    {
        Assert.Null(db.Shop.FindAttrs("Product", Guid.NewGuid()));
        var none = db.Shop.FindAttrs(new EntityQuery("Product", "code", "none"));
        Assert.Equal((Guid.Empty, 0), (none.Id, none.Count));
        Assert.Null(db.Shop.FindAttrSingleValue(new EntityQuery("Product", "code", "none"), "color"));
    }

    [Fact]
    public void AttributesChangeInsideATransaction()
    {
        var shop = db.Shop;
        var id = Product("P2", ("weight", 1)).EntityID;
        var trans = shop.BeginTransaction(IsolationLevel.ReadCommitted);

        shop.UpdateAttrValue(id, "Product", "weight", "3kg", trans);
        Assert.Equal("3kg", shop.FindAttrValue(id, "Product", "weight", trans));
        Assert.Equal("3kg", shop.FindAttrs("Product", id, trans)["weight"]);
        // Under ReadCommitted, the uncommitted value is not seen outside the transaction.
        Assert.Equal("", shop.FindAttrValue(id, "Product", "weight"));
        Assert.True(shop.Commit(trans));
        Assert.Equal("3kg", shop.FindAttrSingleValue(new EntityQuery("Product", "code", "P2"), "weight"));
    }
}
