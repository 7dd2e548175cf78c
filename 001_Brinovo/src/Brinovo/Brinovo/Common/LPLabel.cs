/*
 * Derives from the Xamarin.Forms Label without adding any members of its own.
 */
using Xamarin.Forms;

namespace Common
{
    public class LPLabel : Xamarin.Forms.Label
    {
    }
}
