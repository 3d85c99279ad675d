/*
 * Adds an extension that registers VirtualTranManager as the single shared IVirtualTranManager in
 * the Autofac container, returning the host so registrations can be chained.
 */
using Autofac;
using CyroTo.DependencyInjection;
using CyroTo.VirtualPort.Abstractions;

namespace CyroTo.VirtualPort
{
    public static class AutofacContainerHostExtension
    {
        public static AutofacContainerHost RegisterTranManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
                {
                    containerBuilder.RegisterType<VirtualTranManager>().As<IVirtualTranManager>()
                        .SingleInstance();
                });

            return autofacContainerHost;
        }

    }
}
