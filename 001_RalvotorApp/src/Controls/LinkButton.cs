using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Controls
{
    /// <summary>
    /// A Button that reads as a link: the app's link style and a hand pointer.
    /// </summary>
    public sealed class LinkButton : Button
    {
        public LinkButton()
        {
            // This throws if the app resources have no "LinkButtonStyle", so that resource has to
            // be loaded before any LinkButton is created.
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["LinkButtonStyle"];
            // ProtectedCursor can only be set from inside a UIElement subclass, which is why this
            // has to be a subclass.
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }
    }
}
