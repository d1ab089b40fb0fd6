/*
 * Serves the tracker deployment settings and checks client log-on accounts before they go into
 * that file. Every action first asserts SetupPosting on the caller's token. GET returns the stored
 * deployment content, and POST returns it as a downloadable JSON attachment with defaults filled
 * in. checkUser checks a user name against the ManicTime user database or Windows accounts,
 * depending on the configured authentication type. Each call takes a fresh settings snapshot, so
 * nothing is kept between requests.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.ClientSettings.Snapshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;

    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.SetupPosting);
 
        var deploymentFileDto = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());

        // just in case somebody adds needed global vars
        LicenseSettingsChecker.CheckGlobalVars(deploymentFileDto, true);
        
        return deploymentFileDto;
    }

    [Authorize]
    [HttpGet("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.SetupPosting);

        if (!string.IsNullOrEmpty(clientUsername))
        {
            try
            {
                // Any authentication type other than ManicTime falls through to the Windows check
                // below.
                var mtAuth = this._globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime";
                if (mtAuth)
                {
                    // The user name is lower-cased before it is used as the lookup key.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                    if (users.Length == 0)
                        return ClientValidStatus.Invalid;

                    // A user with a LockSecret counts as locked. If more than one unlocked user
                    // matches, SingleOrDefault throws, and the catch logs it and returns Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);

                    return user == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
                }

                // Windows auth
                var split = clientUsername.Split('\\');

                if (split.Length != 2)
                    return ClientValidStatus.Invalid;

                // When no new password is being supplied, the password stored in the deployment
                // content's Server section is checked instead. It is null if that section is
                // missing.
                if (!updateClientPassword)
                {
                    var deploymentFileDto = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
                    LicenseSettingsChecker.CheckGlobalVars(deploymentFileDto, false);

                    clientPassword = deploymentFileDto?.Server?.Password;
                }

                return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                // Errors are logged and fall through to Invalid rather than reaching the caller.
                _logger.LogError(e, "Error checking user {user}", clientUsername);
            }
        }

        // An empty or null user name is Invalid without any lookup.
        return ClientValidStatus.Invalid;
    }
    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.SetupPosting);

        Response.ContentType = MediaTypes.ApplicationJson;

        // This header makes browsers save the response as ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        
        // Missing content, a missing server section and a missing URL are each filled in, so the
        // file always names a server. The URL defaults to the request's own scheme and host,
        // including any port.
        var deploymentFileDto = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot()) ?? new DeploymentFileDto();

        deploymentFileDto.Server ??= new ClientSettingsServerDto();

        deploymentFileDto.Server.Url ??= $"{Request.Scheme}://{Request.Host}";

        deploymentFileDto._override = "forbid"; // never override the hidden settings like password

        // Null fields are omitted and names are written in indented camelCase, so the file carries
        // only the values that are set.
        return Json(deploymentFileDto, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore ,
            ContractResolver = new CamelCasePropertyNamesContractResolver ()
        });        
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string pass)
    {
        // A domain equal to this machine's name, compared without case, checks local machine
        // accounts. Any other value is used as a domain context.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        
        try
        {
            using var context = new PrincipalContext(contextType, domain);
        
            // Connection or lookup failures are caught below and reported as false, the same as
            // wrong credentials.
            return context.ValidateCredentials(user, pass);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", user);
            return false;
        }
    }
}
