/*
 * Adds Active Directory support to an Autofac container during startup.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
	public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
	{
		// Off Windows this method registers nothing; on Windows one shared instance serves every
		// resolve.
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<global::Oblatix.ManicTime.Server.ActiveDirectory.WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
		}
		return builder;
	}
}
