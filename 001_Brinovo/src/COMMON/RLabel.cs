/*
 * Derives from Label and adds no members or behavior of its own.
 */
using Xamarin.Forms;

namespace Common
{
    public class RLabel : Label
    {
        public RLabel()
        {
        }
    }
}
