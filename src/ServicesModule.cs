/*
 * Registers the license status provider and license updater as single shared instances.
 */
using Autofac;

public class ServicesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LicenseStatusProvider>().SingleInstance();
		builder.RegisterType<LicenseUpdater>().SingleInstance();
	}
}
