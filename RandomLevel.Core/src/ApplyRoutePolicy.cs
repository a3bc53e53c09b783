/*
 * Maps the lobby flag to an apply route and judges a probe of the game against that route. The
 * change route trusts only whether the active expedition matches, and the preview route trusts
 * only the window outcome. EarlySuccess and Confirms apply the same test: one to the first probe
 * of an apply, the other to a re-probe of a pick that was already applied.
 */
namespace RandomLevel.Core;

/// <summary>What the game did with one hook call.</summary>
public readonly struct RouteProbe
{
    public readonly bool ActiveMatches;
    public readonly bool WindowMatches;

    public RouteProbe(bool activeMatches, bool windowMatches)
    {
        ActiveMatches = activeMatches;
        WindowMatches = windowMatches;
    }

    public override string ToString() => "active=" + ActiveMatches + " window=" + WindowMatches;
}

/// <summary>
/// When an apply may stop early and report success, and when to ask again.
///
/// In lobby a window-only answer is not enough: the change route only counts as done
/// once the active expedition names the target. Outside a lobby the preview route is
/// judged by the window outcome.
/// </summary>
public static class ApplyRoutePolicy
{
    /// <summary>
    /// True yields Change and false yields Preview. The route then decides which of the two probe
    /// fields EarlySuccess and Confirms read; the other field is ignored.
    /// </summary>
    public static ApplyRoute For(bool inLobby) =>
        inLobby ? ApplyRoute.Change : ApplyRoute.Preview;

    /// <summary>The first probe of an apply may stop here and call it done.</summary>
    public static bool EarlySuccess(ApplyRoute route, RouteProbe probe) =>
        route == ApplyRoute.Change ? probe.ActiveMatches : probe.WindowMatches;

    /// <summary>Re-probing an already-applied pick may stop here and call it done.</summary>
    public static bool Confirms(ApplyRoute route, RouteProbe probe) =>
        route == ApplyRoute.Change ? probe.ActiveMatches : probe.WindowMatches;
}
