using System.Linq;
using DrareVex.Kit;
using TopperUpper;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class TopperUpperTests
    {
        [Fact]
        public void AfterTheStartTopperUpperIsActiveWithNoPartMissing()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host("Topper-Upper");
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Topper-Upper 0.8.2 is ready.", log);
            Assert.DoesNotContain("[Warning:Topper-Upper]", log);
            Assert.DoesNotContain("[Error:Topper-Upper]", log);
        }
    }
}
