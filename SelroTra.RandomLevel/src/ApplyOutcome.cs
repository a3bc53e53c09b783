// ReSharper disable InconsistentNaming
namespace SelroTra.RandomLevel;

enum ApplyOutcome
{
    /// <summary>
    /// Listed first, so it has value zero and is what a default ApplyOutcome holds.
    /// </summary>
    Refused,
    NotYet,
    Pending,
    Applied,
}
