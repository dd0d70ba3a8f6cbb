using TalroLia.Entity.Types;
using Xunit;

namespace TalroLia.Entity.Api.Tests;

[Collection("db")]
public class SmokeTests(EntityFixture db)
{
    [Fact]
    public void Loads()
    {
        Assert.NotNull(db.Fingerprint);
        var c = db.Customer("S1", "Smoke");
        Assert.Equal("Smoke", db.Shop.FindById("Customer", c.EntityID)["name"]);
    }
}
