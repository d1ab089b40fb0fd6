/*
 * Carries the data that identifies one screenshot when user data is moved: user, environment,
 * capture time and sequence number. It is built through the static Create factory, which copies
 * each argument into the matching property.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string? OpenIdConnectUserId { get; set; }
        public string? EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        /// <summary>
        /// The capitalised parameter name only shadows the property inside the initializer, where
        /// the left side still binds to the property and the right side to the argument.
        /// </summary>
        public static ScreenshotDocumentsResource Create(string? OpenIdConnectUserId,
            string? environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            return new ScreenshotDocumentsResource
            {
                OpenIdConnectUserId = OpenIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence
            };
        }
    }
}
