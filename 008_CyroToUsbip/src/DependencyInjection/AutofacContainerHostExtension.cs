/*
 * Adds the usbip registration to an Autofac host and returns the same host, so registration calls
 * can be chained.
 */
using Autofac;
using CyroTo.DependencyInjection;
using CyroTo.Usbip.Abstractions;
using CyroTo.Usbip.Utils;

namespace CyroTo.Usbip.DependencyInjection
{
    public static class AutofacContainerHostExtension
    {
        public static AutofacContainerHost RegisterUsbip(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
            {
                // SingleInstance gives every resolver one UsbipManager, so all of them share its
                // coordinator and its table of attach processes.
                containerBuilder.RegisterType<UsbipManager>()
                .As<IUsbipManager>().SingleInstance();
            });
            
            return autofacContainerHost;
        }
    }
}
