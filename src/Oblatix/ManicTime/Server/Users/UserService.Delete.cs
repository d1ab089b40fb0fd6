/*
 * Marks a user as deleted and clears data tied to that user. Delete loads the user and saves a
 * deleted copy. It then passes that saved copy to RemoveAllUserReferencesAsync. Private helpers
 * remove the user's custom work-time entries from the app settings and delete timelines owned by
 * the user.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Settings;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        #region Public methods

        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                // SingleOrDefault gives null when no user matches the id and throws if the query
                // returns more than one.
                var userForDeletion = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                // A missing or already-deleted user is skipped, so repeated calls do nothing.
                if (userForDeletion != null && !userForDeletion.Deleted)
                {
                    // The saved copy returned by the database, not the local one, is handed on for
                    // reference removal.
                    userForDeletion = await _userDatabase.SaveAsync(userForDeletion.Delete(), cancellationToken).ConfigureAwait(false);
                    await RemoveAllUserReferencesAsync(userForDeletion, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        #endregion

        #region Private methods

        private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot(null, false);
            // Tenant-scoped settings are used only when OpenIdConnect authentication and
            // multitenancy are both on; otherwise the global scope is edited.
            var useTenantScope = SharedGlobalAppSettingsExtensions.AuthenticationType(snapshot) == "OpenIdConnect"
                && MultitenancySettingsExtensions.MultitenancyEnabled(snapshot);

            // Getting the updater ignores the caller's token; only the commit can be cancelled.
            using (var globalAppSettings = useTenantScope
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
            {
                var customWorkTimeSettings = globalAppSettings.GetWorkTimeCustomWorkTime();
                var toRemove = customWorkTimeSettings.Where(x => x.UserId == userId).ToArray();

                // Settings are committed only when at least one entry for this user was found.
                if (toRemove.Any())
                {
                    customWorkTimeSettings.RemoveRange(toRemove);
                    globalAppSettings.SetWorkTimeCustomWorkTime(customWorkTimeSettings);
                    await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Timelines with no user are excluded, because the null-conditional yields null, which
            // never equals an int id.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.User?.UserId == userId);
            foreach (var timeline in timelines)
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        #endregion
    }
}
