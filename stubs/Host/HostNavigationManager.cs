// Stand-in for the phone (its screens) for running Selbevio in a terminal; not the product's code.
// The phone's navigation: a stack of screens in the terminal host.
using System;
using System.Collections.Generic;

using Selbevio.Data;
using Selbevio.UI;

namespace Selbevio.Host
{
    public class HostNavigationManager : NavigationManagerImplementationBase
    {
        readonly ConsoleHost host;

        public HostNavigationManager (ConsoleHost host)
        {
            this.host = host;
        }

        // Pushes the screen of viewType: a generic view, the presenter the app's table makes, and the screen's parts.
        // Prints "== ISourceListView (type=a, key=a1)".
        public override void Navigate (Type viewType, ObjectModel item, IDictionary<string, string> extras)
        {
            host.ShowScreen (viewType, item, extras, null);
        }

        // Prints "open https://...".
        public override void NavigateToExternalUri (Uri uri)
        {
            host.OpenExternal (uri);
        }
    }
}
