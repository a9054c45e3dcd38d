/*
 * Lists the possible outcomes of trying to take the single-instance slot.
 */
namespace SydaLor
{
    /// <summary>单实例占位的结果。</summary>
    internal enum AcquireResult
    {
        First = 0,
        BlockedByExisting = 1,
        TookOverStale = 2,
    }
}
