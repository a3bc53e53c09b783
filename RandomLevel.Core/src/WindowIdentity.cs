/*
 * Declares the three verdicts WindowIdentityPolicy.Decide returns for an expedition window.
 */
namespace RandomLevel.Core
{
    /// <summary>The verdict of <see cref="WindowIdentityPolicy.Decide"/> on an open expedition window.</summary>
    public enum WindowIdentity
    {
        Match,
        Mismatch,
        Undecided
    }
}
