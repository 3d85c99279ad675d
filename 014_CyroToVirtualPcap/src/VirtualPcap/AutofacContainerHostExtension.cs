/*
 * Adds the virtual capture manager to the app's Autofac container host and returns the host, so
 * registrations can be chained.
 */
using Autofac;
using CyroTo.DependencyInjection;
using CyroTo.VirtualPcap.Abstractions;

namespace CyroTo.VirtualPcap.VirtualPcap
{
    public static class AutofacContainerHostExtension
    {
        /// <summary>
        /// Registers VirtualPcapManager as the single IVirtualPcapManager.
        /// </summary>
        public static AutofacContainerHost RegisterVirtualManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
            {
                // SingleInstance makes each resolve return one shared VirtualPcapManager.
                containerBuilder.RegisterType<VirtualPcapManager>().As<IVirtualPcapManager>().SingleInstance();
            });
            return autofacContainerHost;
        }
    }
}
