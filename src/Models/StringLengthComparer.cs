/*
 * Orders strings by length alone, with null first; strings of equal length compare equal whatever
 * their content.
 */
using System.Collections.Generic;

namespace BrinoRex.Admin.Models;

public class StringLengthComparer : IComparer<string>
{
    public int Compare(string? x, string? y)
    {
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;
        return x.Length.CompareTo(y.Length);
    }
}
