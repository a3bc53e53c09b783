/*
 * Declares the three verdicts WindowIdentityPolicy.Decide returns for an editor window.
 */
namespace RandomLevel.Core
{
    /// <summary>The verdict of <see cref="WindowIdentityPolicy.Decide"/> on an open editor window.</summary>
    public enum WindowIdentity
    {
        Match,
        Mismatch,
        Undecided
    }
}
