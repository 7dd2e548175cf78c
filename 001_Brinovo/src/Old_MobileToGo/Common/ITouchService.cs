/*
 * Subscribes a Xamarin.Forms VisualElement to touch handling and returns a TouchHandler for it.
 */
using Xamarin.Forms;

namespace Common
{
    public interface ITouchService
    {
        TouchHandler Subscribe(VisualElement element);
    }
}
