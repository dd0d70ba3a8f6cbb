/*
 * Runs the query API against a fixed seed of five customers and three purchases. It checks each
 * condition operator, the text-matching flags, OR groups, links, set operations, paging,
 * projections, aggregates, functions, the lower-level Query type and bulk updates. Customers
 * restricts to codes starting with Q and orders by code, so each expected result is a fixed
 * comma-joined list of codes. The seed is Q1 Ann Lee, Paris, 30, vip; Q2 bob-ray, Paris, 40; Q3
 * Cid, Rome, 25; Q4 Dee, Oslo, 35; and Q5 Eve, no city, 50. Q1 bought 10 and 20, and Q2 bought 5.
 */
using System.Collections.ObjectModel;
using TalroLia.Entity.Types;
using Xunit;
using Op = TalroLia.Entity.Types.ConditionOperator;

namespace TalroLia.Entity.Api.Tests;

/// <summary>
/// Queries on customers Q1..Q5 and their purchases, made once.
/// </summary>
[Collection("db")]
public class QueryTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this static flag limits seeding to once per
    /// process.
    /// </summary>
    private static bool seeded;
    private readonly IEntityDelegator shop;

    public QueryTests(EntityFixture db)
    {
        shop = db.Shop;
        if (seeded) return;
        seeded = true;
        // Let sets and stores the vip flag on the freshly created entity in one expression.
        db.Customer("Q1", "Ann Lee", "Paris", 30).Let(c => { c["vip"] = true; shop.Store(c); });
        db.Customer("Q2", "bob-ray", "Paris", 40);
        db.Customer("Q3", "Cid", "Rome", 25);
        db.Customer("Q4", "Dee", "Oslo", 35);
        db.Customer("Q5", "Eve", null, 50);
        foreach (var (customer, amount) in new[] { ("Q1", 10m), ("Q1", 20m), ("Q2", 5m) })
            shop.Create("Purchase", new Dictionary<string, object> { ["customer"] = customer, ["amount"] = amount, ["quantity"] = 1 });
    }

    private static EntityQuery Customers() => new EntityQuery("Customer").AddCondition("code", Op.StartsWith, "Q").AddOrderBy("code");

    /// <summary>
    /// Unlike Customers, this query has no order; tests that need one add it.
    /// </summary>
    private static EntityQuery Purchases() => new EntityQuery("Purchase").AddCondition("customer", Op.StartsWith, "Q");

    private string Codes(EntityQuery query) => string.Join(",", shop.FindValues(query).Select(e => e["code"]));

    private string Where(string field, Op op, object value, bool matchCase = true, bool ignoreSpecial = false) =>
        Codes(Customers().AddCondition(field, op, value, matchCase, ignoreSpecial));

    [Fact]
    public void ConditionsOfEachOperator()
    {
        Assert.Equal("Q1,Q2", Where("city", Op.Equal, "Paris"));
        // Q5's null city is excluded by NotEqual Paris; Equal with null selects it, and NotEqual
        // with null leaves it out.
        Assert.Equal("Q3,Q4", Where("city", Op.NotEqual, "Paris"));
        Assert.Equal("Q5", Where("city", Op.Equal, null));
        Assert.Equal("Q1,Q2,Q3,Q4", Where("city", Op.NotEqual, null));
        Assert.Equal("Q2,Q4,Q5", Where("age", Op.Greater, 30));
        // The string "30" is compared against the integer age, and the match includes the
        // 30-year-old Q1.
        Assert.Equal("Q1,Q2,Q4,Q5", Where("age", Op.GreaterOrEqual, "30"));
        Assert.Equal("Q3", Where("age", Op.Less, 30));
        Assert.Equal("Q1,Q3", Where("age", Op.LessOrEqual, 30));
        // Like is case-sensitive here: Ann Lee, Dee and Eve contain a lowercase e, while bob-ray
        // and Cid do not.
        Assert.Equal("Q1,Q4,Q5", Where("name", Op.Like, "%e%"));
        Assert.Equal("Q2,Q3", Where("name", Op.NotLike, "%e%"));
        Assert.Equal("Q2", Where("name", Op.EndsWith, "ray"));
        Assert.Equal("Q1", Where("name", Op.Contains, "n L"));
        Assert.Equal("Q1,Q2,Q4", Where("city", Op.In, new[] { "Paris", "Oslo" }));
        Assert.Equal("Q3", Where("city", Op.NotIn, new[] { "Paris", "Oslo" }));
        // An empty In list matches no row.
        Assert.Equal("", Where("city", Op.In, Array.Empty<string>()));
        Assert.Equal("Q1", Where("vip", Op.Equal, true));
    }

    [Fact]
    public void MatchCaseAndIgnoreSpecialCompareText()
    {
        // Matching is case-sensitive by default, so BO misses bob-ray until matchCase is false.
        Assert.Equal("", Where("name", Op.StartsWith, "BO"));
        Assert.Equal("Q2", Where("name", Op.StartsWith, "BO", matchCase: false));
        Assert.Equal("Q1", Where("name", Op.Equal, "ANN LEE", matchCase: false));
        // With ignoreSpecial, special characters are left out of the comparison, so bobray equals
        // bob-ray; with both flags, Bob.R is still a prefix of it.
        Assert.Equal("Q2", Where("name", Op.Equal, "bobray", ignoreSpecial: true));
        Assert.Equal("Q2", Where("name", Op.StartsWith, "Bob.R", false, true));
        // Contains takes a % in the value literally, not as a wildcard.
        Assert.Equal("", Where("name", Op.Contains, "%"));
    }

    [Fact]
    public void ConditionGroupsJoinWithOr()
    {
        var query = Customers();
        var or = new EntityConditionGroup { UseOr = true };
        or.Conditions.Add(new EntityCondition("city", Op.Equal, "Rome"));
        var nested = new EntityConditionGroup();
        nested.Conditions.Add(new EntityCondition("age", Op.GreaterOrEqual, 40));
        nested.Conditions.Add(new EntityCondition("city", Op.Equal, "Paris"));
        or.Groups.Add(nested);
        // The query reads as codes starting with Q AND (city Rome OR (age at least 40 AND city
        // Paris)), since a new group defaults to AND. Q3 matches by Rome, and Q2 by Paris and 40.
        query.ConditionGroups.Groups.Add(or);

        Assert.Equal("Q2,Q3", Codes(query));
    }

    [Fact]
    public void LinksAndByOfFieldsFilterOnRelatedModels()
    {
        // Keeps customers whose code appears as the customer of a purchase over 15; only Q1's
        // purchase of 20 qualifies.
        var bigBuyers = Customers().AddLink("code", "customer", new EntityQuery("Purchase").AddCondition("amount", Op.Greater, 15));
        Assert.Equal("Q1", Codes(bigBuyers));

        // customer::name follows the customer reference to that customer's name, and using it adds
        // one link to the query.
        var ofBob = Purchases().AddCondition("customer::name", Op.Equal, "bob-ray");
        Assert.Equal(5m, Assert.Single(shop.FindValues(ofBob))["amount"]);
        Assert.Single(ofBob.Links);
        Assert.Equal(new object[] { 5m }, shop.FindFields(Purchases().AddCondition("customer::name", Op.Equal, "bob-ray"), new[] { "amount" }).Select(r => r[0]));
    }

    [Fact]
    public void SetOperationsCombineQueries()
    {
        EntityQuery Paris() => Customers().AddCondition("city", Op.Equal, "Paris");
        EntityQuery With(SetOp op, EntityQuery other)
        {
            var q = Paris();
            q.SetOps.Add(Tuple.Create(other, op));
            return q;
        }

        // Paris gives Q1 and Q2. The union with Rome adds Q3, intersecting with age over 30 drops
        // Q1 at exactly 30, and the except on vip drops Q1.
        Assert.Equal("Q1,Q2,Q3", Codes(With(SetOp.Union, Customers().AddCondition("city", Op.Equal, "Rome"))));
        Assert.Equal("Q2", Codes(With(SetOp.Intersect, Customers().AddCondition("age", Op.Greater, 30))));
        Assert.Equal("Q2", Codes(With(SetOp.Except, Customers().AddCondition("vip", Op.Equal, true))));
        var fields = With(SetOp.Union, Customers().AddCondition("city", Op.Equal, "Oslo"));
        // The union with Oslo gives Q1, Q2 and Q4; the limit applies to the combined result and
        // keeps the first two.
        fields.Limit = 2;
        Assert.Equal(new[] { "Q1", "Q2" }, shop.FindFields(fields, new[] { "code" }).Select(r => r[0]));
    }

    [Fact]
    public void OrderLimitOffsetAndDistinct()
    {
        // true orders age descending: 50, 40, 35, 30, 25 for Q5, Q2, Q4, Q1, Q3. Skipping one row
        // and taking two gives Q2 and Q4.
        var query = new EntityQuery("Customer").AddCondition("code", Op.StartsWith, "Q").AddOrderBy("age", true);
        query.Limit = 2;
        query.Offset = 1;
        Assert.Equal("Q2,Q4", Codes(query));

        var cities = new EntityQuery("Customer").AddCondition("code", Op.StartsWith, "Q").AddOrderBy("city");
        cities.Distinct = true;
        // Distinct leaves four cities, and the null city sorts last in ascending order, as
        // PostgreSQL does by default.
        Assert.Equal(new object[] { "Oslo", "Paris", "Rome", null }, shop.FindFields(cities, new[] { "city" }).Select(r => r[0]));
    }

    [Fact]
    public void ProjectionLinksBringRelatedFieldsUnderTheirPrefix()
    {
        EntityQuery WithBuyer()
        {
            var buyer = new EntityQuery("Customer");
            buyer.Fields.Add("name");
            var q = Purchases().AddOrderBy("amount");
            // The left outer link brings the buyer's name in under the buyer prefix, both as a
            // FindFields column and as a FindValues key.
            q.Links.Add(new Link("customer", "code", buyer) { Prefix = "buyer", Join = ViewLinkJoin.LeftOuter });
            return q;
        }

        var rows = shop.FindFields(WithBuyer(), new[] { "buyer.name", "customer" });
        // Ordered by amount, Q2's 5 comes before Q1's 10 and 20.
        Assert.Equal(new[] { "bob-ray:Q2", "Ann Lee:Q1", "Ann Lee:Q1" }, rows.Select(r => string.Join(":", r)));
        Assert.Equal("bob-ray", shop.FindValues(WithBuyer())[0]["buyer.name"]);
    }

    [Fact]
    public void SingleValuesAndAggregates()
    {
        var paris = Customers().AddCondition("city", Op.Equal, "Paris");
        // With Q1 and Q2 in Paris, SingleOrDefault returns the first by code, and given a field
        // name it returns just that value.
        Assert.Equal("Q1", shop.SingleOrDefault(paris)["code"]);
        Assert.Equal("Ann Lee", shop.SingleOrDefault(paris, "name"));
        Assert.Null(shop.SingleOrDefault(Customers().AddCondition("code", Op.Equal, "none")));
        // The calls leave the caller's query unchanged: it still has one order clause and a Limit
        // of 0.
        Assert.Single(paris.OrderBy);
        Assert.Equal(0u, paris.Limit);

        Assert.Equal(5, shop.Count(Customers()));
        // Counting a field skips Q5's null city; the ages 30, 40, 25, 35 and 50 sum to 180,
        // returned as a long.
        Assert.Equal(4, shop.Count(Customers(), "city"));
        Assert.Equal(50, shop.Max(Customers(), "age"));
        Assert.Equal(25, shop.Min(Customers(), "age"));
        Assert.Equal(180L, shop.Sum(Customers(), "age"));
    }

    [Fact]
    public void FunctionsGroupByTheirFields()
    {
        var query = Purchases().AddOrderBy("customer");
        var sums = shop.Function(query, new[] { "customer", "" }, new Collection<SimpleFunction>
        {
            new(SimpleFunctionType.Sum, "amount"), new(SimpleFunctionType.Count)
        });
        // Grouped by customer, Q1 sums 10 and 20 to 30 over 2 purchases, and Q2 has 5 over 1.
        Assert.Equal(new[] { "Q1:30:2", "Q2:5:1" }, sums.Select(r => $"{r[0]}:{r[1]:0}:{r[2]}"));
        // With no grouping fields, whether null or empty, one row holds the overall maximum of 20,
        // also inside a transaction.
        Assert.Equal(20m, Assert.Single(shop.Function(Purchases(), null, new SimpleFunction(SimpleFunctionType.Max, "amount")))[0]);
        var t = shop.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        Assert.Equal(20m, Assert.Single(shop.Function(Purchases(), Array.Empty<string>(), new SimpleFunction(SimpleFunctionType.Max, "amount"), t))[0]);
        Assert.True(shop.Commit(t));
    }

    [Fact]
    public void ExecuteQuerySelectsFieldsAndFunctionsOfLinkedQueries()
    {
        var purchases = new EntityQuery("Purchase");
        var customers = Customers().AddLink("code", "customer", purchases);
        // The Query combines the linked customer and purchase queries: it takes name from one and
        // the summed amount from the other, orders by name descending and keeps two rows.
        var query = new Query(customers) { Limit = 2 };
        query.Fields.Add(Tuple.Create(customers.Id, new[] { "name" }));
        query.Functions.Add(Tuple.Create(purchases.Id, new SimpleFunction(SimpleFunctionType.Sum, "amount")));
        query.OrderBy.Add(Tuple.Create(customers.Id, "name", true));
        Assert.Equal(new[] { "bob-ray:5", "Ann Lee:30" }, shop.ExecuteQuery(query).Select(r => $"{r[0]}:{r[1]:0}"));

        var names = Customers().AddCondition("city", Op.Equal, "Paris");
        names.Fields.Add("name");
        // An EntityQuery with its own field list can be run directly and returns only those
        // fields.
        Assert.Equal(new[] { "Ann Lee", "bob-ray" }, shop.ExecuteQuery(names).Select(r => r[0]));

        var all = new EntityQuery("Purchase");
        var byCustomer = new Query(all);
        byCustomer.Fields.Add(Tuple.Create(all.Id, new[] { "customer", "" }));
        byCustomer.Functions.Add(Tuple.Create(all.Id, new SimpleFunction(SimpleFunctionType.Sum, "amount")));
        byCustomer.OrderBy.Add(Tuple.Create(all.Id, "customer", false));
        var sums = shop.ExecuteQuery(byCustomer).Select(r => $"{r[0]}:{r[1]:0}").ToList();
        // Other tests share the Purchase table, so the test checks only that Q2 follows Q1
        // directly in ascending customer order.
        Assert.Equal(sums.IndexOf("Q1:30") + 1, sums.IndexOf("Q2:5"));

        var count = new Query(new EntityQuery("Purchase"));
        count.Functions.Add(Tuple.Create(count.EntityQuery.Id, new SimpleFunction(SimpleFunctionType.Count)));
        Assert.Equal(shop.Count(new EntityQuery("Purchase")), Convert.ToInt32(Assert.Single(shop.ExecuteQuery(count))[0]));
    }

    [Fact]
    public void UpdatesRemovesAndUpdateFieldsChangeTheRows()
    {
        shop.Create(new Collection<string> { "Customer", "Customer" }, new Collection<Dictionary<string, object>>
        {
            new() { ["code"] = "U1", ["name"] = "Ugo", ["city"] = "Bulk", ["age"] = 10 },
            new() { ["code"] = "U2", ["name"] = "Uma", ["city"] = "Bulk", ["age"] = 20 }
        });
        var bulk = new EntityQuery("Customer", "city", "Bulk");
        object[] Ages() => shop.FindFields(new EntityQuery("Customer", "city", "Bulk").AddOrderBy("code"), new[] { "age" }).Select(r => r[0]).ToArray();

        // Increment adds 5 to every Bulk row: 10 becomes 15, and 20 becomes 25.
        shop.Update(bulk, new UpdateFunction(UpdateFunctionType.Increment, "age", 5));
        Assert.Equal(new object[] { 15, 25 }, Ages());
        shop.Update(new EntityQuery("Customer", "code", "U1"), new Collection<UpdateFunction>
        {
            new(UpdateFunctionType.Decrement, "age", 3), new(UpdateFunctionType.Set, "name", "Ugolin"), new(UpdateFunctionType.Now, "born")
        });
        // Several functions apply in one update: U1's age drops from 15 to 12, it is renamed, and
        // born is set to the current time.
        Assert.Equal(new object[] { 12, 25 }, Ages());
        var ugo = shop.SingleOrDefault(new EntityQuery("Customer", "code", "U1"));
        Assert.Equal("Ugolin", ugo["name"]);
        // A ten-minute window around local time allows for any gap between the test clock and the
        // database clock.
        Assert.InRange((DateTime)ugo["born"], DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
        shop.UpdateFields(bulk, new[] { "age", "vip" }, new object[] { 7, true });
        Assert.Equal(new object[] { 7, 7 }, Ages());

        foreach (var code in new[] { "U1", "U2" })
            shop.Create("Purchase", new Dictionary<string, object> { ["customer"] = code, ["amount"] = 1m, ["quantity"] = 1 });
        object[] Quantities() => shop.FindFields(new EntityQuery("Purchase").AddCondition("customer", Op.StartsWith, "U").AddOrderBy("customer"), new[] { "quantity" }).Select(r => r[0]).ToArray();
        var ofUma = new EntityQuery("Purchase").AddCondition("customer::name", Op.Equal, "Uma");
        // The update follows customer::name to Uma, so only U2's purchase goes from 1 to 5.
        shop.Update(ofUma, new UpdateFunction(UpdateFunctionType.Increment, "quantity", 4));
        Assert.Equal(new object[] { 1, 5 }, Quantities());
        // For UpdateFields, an explicit link to Customer by name does the same job, setting U2's
        // quantity to 8.
        shop.UpdateFields(new EntityQuery("Purchase").AddLink("customer", "code", new EntityQuery("Customer", "name", "Uma")), new[] { "quantity" }, new object[] { 8 });
        Assert.Equal(new object[] { 1, 8 }, Quantities());
        // Remove with the linked condition deletes only U2's purchase.
        shop.Remove(ofUma);
        Assert.Equal(new object[] { 1 }, Quantities());

        // Removing U2 by code leaves only U1 with age 7; removing by city then clears the rest.
        shop.Remove(new EntityQuery("Customer", "code", "U2"));
        Assert.Equal(new object[] { 7 }, Ages());
        shop.Remove(bulk);
        Assert.Empty(Ages());
    }
}

/// <summary>
/// Let runs an action on a value, so setup can be chained onto a just-created entity.
/// </summary>
internal static class TestExtensions
{
    public static void Let<T>(this T value, Action<T> action) => action(value);
}
