using System.Linq;
using QuickFix;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class QuickFixTests
    {
        private const string Section = "Quick Fix";

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            System.IO.File.WriteAllText("/tmp/cfc/qf.txt", Pack.LogSince(0));
            Assert.True(Pack.Host(Section).Active);
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }
    }
}
