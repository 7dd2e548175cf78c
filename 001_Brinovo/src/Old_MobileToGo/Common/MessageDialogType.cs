/*
 * Names four message dialog kinds, Error through Question, numbered 0 to 3.
 */
namespace Common
{
    public enum MessageDialogType
    {
        Error,
        Warning,
        Info,
        Question
    }
}
