/*
 * Lets callers with the ManageSettings permission read and change the global screenshot settings
 * through the admin UI API. Both actions assert ManageSettings on the current token before they
 * use any settings. Under OpenIdConnect authentication, the read returns only the enabled flag. In
 * that mode the save changes nothing and still completes normally. Changes are written through a
 * global-scope updater and committed inside its using block.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The read takes a fresh snapshot from GlobalAppSettings on each request. The save checks
        // the authentication type on the injected snapshot instead.
        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        var screenshotsSettings = settingsSnapshot.GetScreenshotsSettings();

        if (settingsSnapshot.AuthenticationType() == "OpenIdConnect")
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
            };
        
        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir,
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
                {
                    // A default path is stored as null, so any submitted path is dropped when
                    // isPathDefault is true. daysLimitValue may be null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(screenshotsEnabled, isPathDefault ? null : path, null, daysLimitValue, true));

                    await updater.CommitAsync();
                }
            }
            else
            {
                // Disabling changes only the enabled flag. The stored folder and retention days
                // stay in place for a later re-enable.
                using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
                {
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync();
                }
            }
        }
    }
}
