using System;
using System.Collections.Generic;

namespace UseCase;

/// <summary>
/// Breaking a list of rows up into columns, keeping each heading with the rows under it.
/// </summary>
internal static class Columns
{
    /// <summary>
    /// The rows into as few columns as they fit, with at most «mostRows» rows each (never fewer
    /// than 2), the columns as even as can be. A heading is not left as the last row of a column
    /// with its rows in the next.
    /// </summary>
    internal static List<List<Row>> Split(IList<Row> rows, int mostRows)
    {
        var columns = new List<List<Row>>();
        if (rows == null || rows.Count == 0)
        {
            return columns;
        }

        // A column needs room for a heading and one row, so fewer than 2 is raised to 2.
        mostRows = Math.Max(2, mostRows);
        // The fewest columns are tried first, each time from the even height up to the most
        // allowed; headings pushed on may need a taller column. For 10 rows at most 4: 3 columns,
        // 4 each first.
        for (int count = (rows.Count + mostRows - 1) / mostRows; count <= rows.Count; count++)
        {
            int each = (rows.Count + count - 1) / count;
            for (; each <= mostRows; each++)
            {
                columns = Fill(rows, each);
                if (columns.Count <= count)
                {
                    return columns;
                }
            }
        }

        // Reached only if no count fits, which leaves the plain fill at full height.
        return Fill(rows, mostRows);
    }

    /// <summary>
    /// As <see cref="Split"/>, but into at most «count» columns when «count» is above 0: the
    /// columns are then filled up to «mostRows», and what does not fit is summed up in a last row
    /// "and N more".
    /// </summary>
    internal static List<List<Row>> Take(IList<Row> rows, int count, int mostRows)
    {
        mostRows = Math.Max(2, mostRows);
        List<List<Row>> automatic = Split(rows, mostRows);
        if (count <= 0 || automatic.Count <= count)
        {
            return automatic;
        }

        List<List<Row>> filled = Fill(rows, mostRows);
        if (filled.Count <= count)
        {
            return filled;
        }

        int left = 0;
        // The rows of the columns past the count are summed by what each stands for, so a heading
        // with none adds 0.
        for (int i = count; i < filled.Count; i++)
        {
            foreach (Row overflow in filled[i])
            {
                left += overflow.Stands;
            }
        }

        filled.RemoveRange(count, filled.Count - count);
        List<Row> last = filled[count - 1];

        // Make room in the last column for the summing-up row, and drop a heading left there
        // without rows; what is taken off is counted in with the rest.
        while (last.Count > 1 && (last.Count >= mostRows ||
               (last[last.Count - 1].Heading && last[last.Count - 1].Stands == 0)))
        {
            left += last[last.Count - 1].Stands;
            last.RemoveAt(last.Count - 1);
        }

        last.Add(new Row($"and {left} more", false, left));
        return filled;
    }

    private static List<List<Row>> Fill(IList<Row> rows, int each)
    {
        var columns = new List<List<Row>>();
        var current = new List<Row>();
        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i];
            bool full = current.Count >= each;

            // A heading is not left as the last row of a column with its rows in the next.
            bool headless = row.Heading && current.Count == each - 1 && i + 1 < rows.Count &&
                            current.Count > 0;
            if (full || headless)
            {
                if (current.Count > 0)
                {
                    columns.Add(current);
                    current = new List<Row>();
                }
            }

            current.Add(row);
        }

        if (current.Count > 0)
        {
            columns.Add(current);
        }

        return columns;
    }
}
