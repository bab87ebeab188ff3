using System;
using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>Carries planned grants into a station, one thing at a time.</summary>
    internal static class CookCarry
    {
        /// <summary>Takes and adds each grant's things one by one, stopping a grant when nothing more can be taken and all grants when there is no free slot; what was carried is returned per grant.</summary>
        internal static List<Given> Out(IList<Grant> grants, Func<bool> hasFreeSlot, Func<string, bool> takeOne, Action<Grant> addOne)
        {
            var given = new List<Given>();
            var stopped = false;
            foreach (var grant in grants)
            {
                // Once no slot is free, later grants are not started at all.
                if (stopped) break;
                var taken = 0;
                try
                {
                    while (taken < grant.Amount)
                    {
                        if (!hasFreeSlot()) { stopped = true; break; }
                        if (!takeOne(grant.Input)) break;
                        taken++;
                        addOne(grant);
                    }
                }
                finally { if (taken > 0) given.Add(new Given { Grant = grant, Amount = taken, Products = grant.ProductsOf(taken) }); }
            }
            return given;
        }
    }
}
