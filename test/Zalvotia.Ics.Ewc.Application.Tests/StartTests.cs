using System.Threading.Tasks;
using Xunit;
using Zalvotia.Ics.Ewc.Clients;

namespace Zalvotia.Ics.Ewc;

public class StartTests : EwcTestBase
{
    [Fact]
    public async Task Starts()
    {
        Login("Ewc.Default");
        Assert.Empty(await Get<IEwcClientAppService>().GetAllListAsync());
    }
}
