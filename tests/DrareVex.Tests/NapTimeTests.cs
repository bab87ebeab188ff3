using System.Linq;
using NapTime;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class NapTimeTests
    {
        private const string Section = "Nap Time";

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            System.IO.File.WriteAllText("/tmp/cfc/nt.txt", Pack.LogSince(0));
            Assert.True(Pack.Host(Section).Active);
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }
    }
}
