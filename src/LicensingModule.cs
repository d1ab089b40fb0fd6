/*
 * Registers FileLicenseProvider, and LicenseService as LicenseClient, as single instances, so the
 * provider's shared state is reused.
 */
using Autofac;

internal class LicensingModule : Module
{
    #region Methods

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseService>().As<LicenseClient>().SingleInstance();
    }

    #endregion // Methods
}
