namespace DeterministicCore;

/// <summary>
/// Provides utility methods for generating deterministic hash values.
/// </summary>
public class HashHelper
{
    /// <summary>
    /// Combines two integers into a single integer.
    /// This is useful for creating a hash value from two integers.
    /// </summary>
    public static int Combine(int i, int m)
    {
        // The result depends only on i and m, and is not symmetric. For example Combine(0, 0) is
        // 16337.
        int hash = 17;
        hash = hash * 31 + i;
        hash = hash * 31 + m;
        return hash;
    }

}
