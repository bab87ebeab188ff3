using System.Linq;
using CraftFromChests;
using DrareVex.Kit;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class CraftFromChestsTests
    {
        private const string Section = "Craft from Chests";

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            int mark = Pack.LogMark;
            Pack.NewWorld();
            System.IO.File.WriteAllText("/tmp/cfc/log.txt", Pack.LogSince(0));
            Assert.True(Pack.Host(Section).Active);
            Assert.True(Pack.Host(Section).IsOn);
            Assert.DoesNotContain("not found", Pack.LogSince(0).Split('\n').Where(line => line.Contains(Section)).Aggregate("", (a, b) => a + b));
        }
    }
}
