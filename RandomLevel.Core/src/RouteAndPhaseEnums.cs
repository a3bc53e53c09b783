/*
 * Declares the apply route, game phase and switch route enums; Refuse is SwitchRoute's zero
 * default.
 */
namespace RandomLevel.Core
{
    public enum ApplyRoute
    {
        Preview,
        Change
    }

    public enum GamePhase
    {
        Other,
        Menu,
        Lobby,
        DropTransition,
        InLevel,
        PostLevel,
        Offline
    }

    public enum SwitchRoute
    {
        Refuse = 0,
        SameRundownChange = 1,
        ExplicitTargetBlock = 2
    }
}
