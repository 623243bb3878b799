/*
 * Registers DeviceInfoReader with Autofac as the IDeviceInfoReader service, shared as one instance
 * for the whole container.
 */
using Autofac;
using Oblatix.CyveTor.Shared.DeviceInformation;

namespace Shared.Storage.DeviceInformation
{
    public class DeviceInformationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
        }
    }
}
