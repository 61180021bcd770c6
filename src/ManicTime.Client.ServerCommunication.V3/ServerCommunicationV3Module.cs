/*
 * Registers the V3 HTTP client factory and the server headers with Autofac as single instances,
 * each resolved by its concrete type.
 */
using Autofac;

namespace ManicTime.Client.ServerCommunication.V3
{
    public class ServerCommunicationV3Module : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerHttpClientFactoryV3>().SingleInstance();
            builder.RegisterType<ServerHttpHeaders>().SingleInstance();
        }
    }
}
