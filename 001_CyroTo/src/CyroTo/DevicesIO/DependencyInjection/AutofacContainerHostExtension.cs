/*
 * Extension methods that add device-management, MQTT and local UDP device services to an
 * AutofacContainerHost, each by passing a registration callback to the host's Register and
 * returning the same host so the calls can be chained. The callbacks decide component lifetimes,
 * and the MQTT variant also builds a MqttManagerOption from a caller-supplied delegate.
 */
using System;
using Autofac;
using CyroTo.Abstractions;
using CyroTo.CloudAPIs;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.Configurations;
using CyroTo.DevicesIO.Socket;
using CyroTo.Mqtt;

namespace CyroTo.DevicesIO.DependencyInjection
{
    public static class AutofacContainerHostExtension
    {

        public static AutofacContainerHost RegisterDeviceManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register((containerBuilder) =>
            {
                // CloudAPI gets Autofac's default per-dependency lifetime, while DeviceManager is
                // shared as one instance behind IDeviceManager.
                containerBuilder.RegisterType<CloudAPI>();
                containerBuilder.RegisterType<DeviceManager>()
                        .As<IDeviceManager>().SingleInstance();
            });
            return autofacContainerHost;
        }


        public static AutofacContainerHost RegisterMQTTManagement(this AutofacContainerHost autofacContainerHost, Action<Autofac.IComponentContext, MqttManagerOption> mqttManagerOptionBuilder)
        {
            autofacContainerHost.Register((containerBuilder) =>
            {
                containerBuilder.RegisterType<HubAPI>();
                containerBuilder.RegisterType<MqttManager>()
                    .As<IMqttManager>().SingleInstance();
                // The check sits inside the registration callback, so a null builder throws when
                // that callback runs, not on entry to this method.
                if (mqttManagerOptionBuilder == null)
                {
                    throw new System.ArgumentNullException(nameof(mqttManagerOptionBuilder));
                }
                // A lambda registration is per-dependency by default, so each resolve creates a
                // fresh option and runs the caller's builder with the current component context.
                containerBuilder.Register<MqttManagerOption>(c =>
                {
                    MqttManagerOption option = new MqttManagerOption();
                    mqttManagerOptionBuilder(c, option);
                    return option;
                }
                );

            });
            return autofacContainerHost;
        }

        public static AutofacContainerHost RegisterLocalDeviceManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register((containerBuilder) =>
            {
                // One UdpSocketDeviceManager instance serves every ISocketDeviceManager request.
                containerBuilder.RegisterType<UdpSocketDeviceManager>()
                        .As<ISocketDeviceManager>().SingleInstance();
            });
            return autofacContainerHost;
        }
    }
}
