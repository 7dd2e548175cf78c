/*
 * Enumerates thirteen button types, from Blue at 0 to Orange at 12, in plain, dot, menu and small
 * variants.
 */
namespace Common
{
    public enum TornevioButtonType
    {
        Blue,
        Gray,
        Dot,
        Disabled,
        DotPopup,
        MenuActive,
        MenuInactive,
        MenuDot,
        BlueSmall,
        GraySmall,
        GrayBlueSmall,
        DisabledSmall,
        Orange
    }
}
