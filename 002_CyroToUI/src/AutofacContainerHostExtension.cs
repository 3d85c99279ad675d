/*
 * Adds a chainable step to the Autofac container host that registers the progress dialog and
 * event-based log dialog types, then returns the same host for further calls.
 */
using Autofac;
using CyroTo.DependencyInjection;
using CyroTo.UI.Wpf.Controls.Dialogs;

namespace CyroTo.UI
{
    public static class AutofacContainerHostExtension
    {
        public static AutofacContainerHost UseCoreUI(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register((containerBuilder) =>
            {
                containerBuilder.RegisterType<ProgressDialog>();
                containerBuilder.RegisterType<EventBasedLogDialog>();
            });
            return autofacContainerHost;
        }
    }
}
