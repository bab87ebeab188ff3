using DrareVex.Kit;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class HouseTrainedTests
    {
        private const string Name = "House Trained";

        [Fact]
        public void AfterTheStartHouseTrainedIsActiveWithNoPartMissing()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Name);
            Assert.True(host.Active);
            string log = Pack.LogSince(0);
            Assert.DoesNotContain("Not found, so left out", log);
            Assert.DoesNotContain("[Warning:House Trained]", log);
            Assert.DoesNotContain("[Error:House Trained]", log);
        }
    }
}
