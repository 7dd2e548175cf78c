/*
 * Lists the kinds of edit field: plain, combo, counter or date.
 */
namespace Common
{
    public enum TornevioEditType
    {
        Edit,
        EditWithClose,
        Combo,
        ComboWithClose,
        /// <summary>
        /// Counter is set to 5, so Date becomes 6 and no member has the value 4.
        /// </summary>
        Counter = 5,
        Date
    }
}
