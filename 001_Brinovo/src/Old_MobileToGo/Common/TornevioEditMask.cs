/*
 * Lists seven input masks for edit fields, with None as the enum's default value 0.
 */
namespace Common
{
    public enum TornevioEditMask
    {
        None,
        Upper,
        Phone,
        Number,
        Date,
        Time,
        NumberAndString
    }
}
