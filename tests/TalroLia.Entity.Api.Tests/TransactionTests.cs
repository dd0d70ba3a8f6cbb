/*
 * Tests check the entity store's transaction API on the shared fixture. Writes made with a
 * transaction handle stay visible only through that handle until commit. Rollbacks, failed writes
 * and age-based cleanup discard them. Listeners and activity tracking report each transaction's
 * end, and registered callbacks receive model stamps after changes. Most tests keep their rows
 * apart by a distinct city value, so counts through InCity stay independent of each other.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

[Collection("db")]
public class TransactionTests(EntityFixture db)
{
    /// <summary>
    /// Results come ordered by code, which the sequence assertions below rely on (T1, T2, T3).
    /// </summary>
    private static EntityQuery InCity(string city) => new EntityQuery("Customer", "city", city).AddOrderBy("code");

    /// <summary>
    /// The name is filled with the code, so the two always match here.
    /// </summary>
    private static Dictionary<string, object> Values(string code, string city, int age) =>
        new() { ["code"] = code, ["name"] = code, ["city"] = city, ["age"] = age };

    [Fact]
    public void EveryOverloadRunsInsideTheTransaction()
    {
        var shop = db.Shop;
        // Every call below passes this handle, which keeps each write inside the open transaction.
        var t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        var t1 = shop.Create("Customer", Values("T1", "Trans", 10), t);
        shop.Create(new Collection<string> { "Customer" }, new Collection<Dictionary<string, object>> { Values("T2", "Trans", 20) }, t);
        shop.CreateAsync("Customer", Values("T3", "Trans", 30), t);
        var t4 = shop.MakeEntityValue("Customer", Values("T4", "Trans", 40));
        shop.Store(t4, t);
        shop.StoreAll(new EntityCollection("Customer") { shop.MakeEntityValue("Customer", Values("T5", "Trans", 50)) }, t);

        // Five rows are seen through the handle and none without it, so uncommitted writes stay
        // hidden from other readers.
        Assert.Equal(5, shop.Count(InCity("Trans"), t));
        Assert.Equal(0, shop.Count(InCity("Trans")));
        Assert.Equal("T1", shop.FindById("Customer", t1.EntityID, t)["code"]);
        Assert.Equal("T4", shop.SingleOrDefault(new EntityQuery("Customer", "age", 40), t)["code"]);
        // Five rows match, and the assertion expects the first in code order, T1 with age 10.
        Assert.Equal(10, shop.SingleOrDefault(InCity("Trans"), "age", t));
        // Ages 10..50 give max 50, min 10 and sum 10+20+30+40+50 = 150, returned as a long.
        Assert.Equal((50, 10, 150L), (shop.Max(InCity("Trans"), "age", t), shop.Min(InCity("Trans"), "age", t), shop.Sum(InCity("Trans"), "age", t)));
        // T1 goes 10→11 and T2 is set to 22. T4 and T5 are then removed, leaving ages 11, 22 and
        // 30.
        shop.Update(new EntityQuery("Customer", "code", "T1"), new UpdateFunction(UpdateFunctionType.Increment, "age", 1), t);
        shop.UpdateFields(new EntityQuery("Customer", "code", "T2"), new[] { "age" }, new object[] { 22 }, t);
        shop.Remove("Customer", t4.EntityID, t);
        shop.Remove(new EntityQuery("Customer", "code", "T5"), t);
        Assert.Equal(new object[] { 11, 22, 30 }, shop.FindFields(InCity("Trans"), new[] { "age" }, t).Select(r => r[0]));
        Assert.Equal(new object[] { "T1", "T2", "T3" }, shop.FindValues(InCity("Trans"), t).Select(e => e["code"]));
        // The remaining ages sum to 11+22+30 = 63, read from the first cell of the first result
        // row.
        Assert.Equal(63L, shop.Function(new EntityQuery("Customer", "city", "Trans"), null, new SimpleFunction(SimpleFunctionType.Sum, "age"), t)[0][0]);
        var names = InCity("Trans");
        names.Fields.Add("name");
        Assert.Equal(3, shop.ExecuteQuery(names, t).Count);
        // Removing T3 here leaves only T1 and T2 after commit.
        shop.RemoveAll(shop.FindValues(new EntityQuery("Customer", "code", "T3"), t), t);
        // Reloading through the handle reads the uncommitted increment, 11.
        t1.Reload(shop, t);
        Assert.Equal(11, t1["age"]);

        // Commit succeeds once and ends the handle. A second commit returns false, reads with the
        // dead handle give an empty list, and Count gives -1.
        Assert.True(shop.Commit(t));
        Assert.Equal(new object[] { "T1", "T2" }, shop.FindValues(InCity("Trans")).Select(e => e["code"]));
        Assert.False(shop.ExistsTransaction(t));
        Assert.False(shop.Commit(t));
        Assert.Empty(shop.FindValues(InCity("Trans"), t));
        Assert.Equal(-1, shop.Count(InCity("Trans"), t));
    }

    [Fact]
    public void RollbackAndFailuresLeaveNothingBehind()
    {
        var shop = db.Shop;
        var t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        Assert.True(shop.ExistsTransaction(t));
        shop.Create("Customer", Values("R1", "Rolled", 1), t);
        shop.Rollback(t);
        Assert.Equal(0, shop.Count(InCity("Rolled")));

        t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        shop.Create("Customer", Values("R2", "Rolled", 1), t);
        // Creating R2 a second time in the same transaction throws. The failure ends the
        // transaction itself, so the first R2 is discarded too.
        Assert.ThrowsAny<Exception>(() => shop.Create("Customer", Values("R2", "Rolled", 2), t));
        Assert.False(shop.ExistsTransaction(t));
        Assert.Equal(0, shop.Count(InCity("Rolled")));
    }

    [Fact]
    public void ListenersActivityAndOpenTransactions()
    {
        var shop = db.Shop;
        var once = new List<bool>();
        var all = new List<(int, bool)>();
        // This listener hears every transaction end; the one registered with t hears only that
        // transaction.
        shop.RegisterListener((_, e) => all.Add((e.TransactionId, e.Result)));
        var t = shop.BeginTransaction(IsolationLevel.Serializable);
        shop.RegisterListener(t, (_, e) => once.Add(e.Result));
        shop.FindValues(InCity("Listen"), t);

        Assert.InRange(shop.LastActivity(t), DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
        // Open transactions are listed as tuples; the fourth item holds text naming the last
        // operation, here the FindValues on Customer.
        var open = Assert.Single(EntityDelegatorGroup.GetTransactions(), x => x.Item1 == t && x.Item2 == "Main");
        Assert.Contains("FindValues: Customer", open.Item4);
        Assert.True(shop.Commit(t));
        var t2 = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        shop.Rollback(t2);

        Assert.Equal(new[] { true }, once);
        // The shared listener may also hold events from other transactions, so only t and t2 are
        // compared: commit reports true, rollback false.
        Assert.Equal(new[] { (t, true), (t2, false) }, all.Where(x => x.Item1 == t || x.Item1 == t2));
        // Once a transaction has ended, its last activity reads as the minimum value.
        Assert.Equal(DateTimeOffset.MinValue, shop.LastActivity(t));
    }

    [Fact]
    public void StaleTransactionsAreRolledBackAfterTheirMinutes()
    {
        var shop = db.Shop;
        var t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        shop.Create("Customer", Values("S1", "Stale", 1), t);

        // Five minutes is longer than this transaction has existed, so nothing is rolled back.
        // After the short sleep, a zero-minute limit catches it and discards S1.
        Assert.False(EntityDelegator.Rollback(Guid.Empty, shop.Name, 5));
        Assert.True(shop.ExistsTransaction(t));
        Thread.Sleep(50);
        Assert.True(EntityDelegator.Rollback(Guid.Empty, shop.Name, 0));
        Assert.False(shop.ExistsTransaction(t));
        Assert.Equal(0, shop.Count(InCity("Stale")));
        // A null store name rolls nothing back.
        Assert.False(EntityDelegator.Rollback(Guid.Empty, null, 0));
    }

    /// <summary>
    /// Notifications are queued and polled, because the test waits for them instead of expecting
    /// them at once.
    /// </summary>
    private sealed class Callback : IDelegatorCallback
    {
        public readonly ConcurrentQueue<(string[] models, DateTime stamp)> Calls = new();

        public void NotifyModelStamp(string[] models, DateTime stamp) => Calls.Enqueue((models, stamp));

        /// <summary>
        /// Polls up to 200 times at 10 ms, about two seconds. Returns the first call naming the
        /// model, or default with null models if none arrives.
        /// </summary>
        public (string[] models, DateTime stamp) WaitFor(string model)
        {
            for (var i = 0; i < 200; i++, Thread.Sleep(10))
            {
                var found = Calls.FirstOrDefault(c => c.models.Contains(model));
                if (found.models != null) return found;
            }
            return default;
        }
    }

    [Fact]
    public void ChangesNotifyCallbacksAndStampModels()
    {
        var shop = db.Shop;
        var callback = new Callback();
        shop.Register(callback);
        var crud = new List<CRUDEventArgs>();
        shop.CRUD += (_, e) => crud.Add(e);

        // Log writes produce no stamp callback, as checked below.
        shop.Create("Log", new Dictionary<string, object> { ["message"] = "ignored" });
        var customer = db.Customer("N1", "Nat", "Notify");
        var (models, stamp) = callback.WaitFor("Customer");
        // A Customer change also stamps CustomerTotals, and both models share one stamp value.
        Assert.Equal(new[] { "CustomerTotals", "Customer" }, models);
        Assert.Equal(stamp, shop.GetModelStamp("Customer"));
        Assert.Equal(stamp, shop.GetModelStamp("CustomerTotals"));
        Assert.DoesNotContain(callback.Calls, c => c.models.Contains("Log"));
        // Writes outside a transaction report id -1. Single-entity writes carry that entity, while
        // StoreAll passes its collection itself.
        Assert.Equal(-1, crud.Last().TransactionId);
        Assert.Same(customer, crud.Last().Entities.Single());
        var batch = new EntityCollection("Log") { shop.MakeEntityValue("Log") };
        shop.StoreAll(batch);
        Assert.Same(batch, crud.Last().Entities);

        var t = shop.BeginTransaction(IsolationLevel.ReadCommitted);
        // Inside the transaction no callback fires. After commit, one call lists ProductKinds,
        // Kind, CustomerTotals and Customer.
        shop.UpdateFields(new EntityQuery("Kind", "title", "none"), new[] { "title" }, new object[] { "x" }, t);
        shop.Store(customer, t);
        Assert.Equal(t, crud.Last().TransactionId);
        shop.StoreAll(batch, t);
        Assert.Same(batch, crud.Last().Entities);
        Assert.DoesNotContain(callback.Calls, c => c.models.Contains("Kind"));
        shop.Commit(t);
        Assert.Equal(new[] { "ProductKinds", "Kind", "CustomerTotals", "Customer" }, callback.WaitFor("Kind").models);

        // Stamps Purchase, and CustomerTotals with it, without any write.
        EntityDelegator.UpdateModelStamp(shop.Name, new[] { "Purchase" });
        Assert.Equal(new[] { "CustomerTotals", "Purchase" }, callback.WaitFor("Purchase").models);
        // An unknown model name throws instead of returning a default stamp.
        Assert.Throws<KeyNotFoundException>(() => shop.GetModelStamp("Nothing"));
    }
}
