/*
 * Clears leftover data in two maintenance passes over the stored users, each timed inside its own
 * profiler scope. The first loads users including those marked as deleted, keeps only the deleted
 * ones and strips their remaining references one user at a time. The second looks for users
 * holding a password-reset secret that is undated or older than one day. It saves each of those
 * users after the reset data is removed. Neither method returns anything, and both pass the
 * caller's cancellation token to every database call.
 */
using System;
using System.Linq;
using System.Net.Mail;
using Autofac;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Data.Download;
using Oblatix.ManicTime.Server.Data.Upload;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.DependencyInjection.Dependents.Controllers.WebSite.Plugins;
using Oblatix.ManicTime.Server.Ldap;
using Oblatix.ManicTime.Server.Projects;
using Oblatix.ManicTime.Server.Projects.GlobalSettings;
using Oblatix.ManicTime.Server.Projects.Intellisense;
using Oblatix.ManicTime.Server.Projects.RunOnce;
using Oblatix.ManicTime.Server.Projects.TagService;
using Oblatix.ManicTime.Server.Projects.TagService.Assignments;
using Oblatix.ManicTime.Server.Projects.TagService.Categories;
using Oblatix.ManicTime.Server.Projects.TagService.Rules;
using Oblatix.ManicTime.Server.Projects.TagService.Rules.Filtering;
using Oblatix.ManicTime.Server.Projects.TagService.Rules.RuleActions;
using Oblatix.ManicTime.Server.Projects.TagService.Tags;
using Oblatix.ManicTime.Server.Projects.Tags;
using Oblatix.ManicTime.Server.Projects.Tags.TagGroups;
using Oblatix.ManicTime.Server.Projects.UserGroups.Communication;
using Oblatix.ManicTime.Server.Projects.UserGroups.Data;
using Oblatix.ManicTime.Server.Projects.UserGroups.Groups.AdditionalRules;
using Oblatix.ManicTime.Server.Projects.UserGroups.Planner;
using Oblatix.ManicTime.Server.Projects.UserGroups.Planner.PlannerActivities;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Reports;
using Oblatix.ManicTime.Server.Security.Authorization;
using Oblatix.ManicTime.Server.Security.Wills;
using Oblatix.ManicTime.Server.Services.LicenseChecks;
using Oblatix.ManicTime.Server.Storage;
using Oblatix.ManicTime.Server.Subscriptions;
using Oblatix.ManicTime.Server.Subscriptions.Published;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users.Captchas;
using Oblatix.ManicTime.Server.Users.Communication;
using Oblatix.ManicTime.Server.Users.Communication.Emailers;
using Oblatix.ManicTime.Server.Users.MFA;
using Oblatix.ManicTime.Server.Users.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Controllers.WebSite.Login;
using Oblatix.ManicTime.Server.Controllers.WebSite.Login.Controllers;
using Oblatix.ManicTime.Server.Controllers.WebSite.Login.Providers;
using Oblatix.ManicTime.Shared.Forms;
using Oblatix.ManicTime.Shared.IO;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using System.Threading.Tasks;
using System.Threading;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Finds every user flagged as deleted and removes their remaining references through
        /// RemoveAllUserReferencesAsync.
        /// </summary>
        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using (await Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
            {
                // The query asks for users marked as deleted as well, because those are the only
                // users this method acts on; the Deleted flag then narrows the loaded list.
                var users = await _userDatabase.GetAsync(new UserDatabaseQuery {IncludeMarkedAsDeleted = true}, cancellationToken).ConfigureAwait(false);
                var deletedUsers = users.Where(a => a.Deleted);
                foreach (var deletedUser in deletedUsers)
                {
                    // Users are processed one after another, so each removal finishes before the
                    // next starts.
                    await RemoveAllUserReferencesAsync(deletedUser, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Clears password-reset data that has lapsed, so an old reset secret stops being kept on
        /// the user.
        /// </summary>
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (await Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

                // A reset counts as expired when a secret exists and either no reset date is
                // stored or more than one full day has passed since it. For example, a date 25
                // hours ago gives about 1.04 days and is cleared, while 23 hours or exactly 24
                // hours is kept.
                var expiredResets = users.Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || (DateTime.Now - a.PasswordResetDate.Value).TotalDays > 1));
                foreach (var expiredReset in expiredResets)
                {
                    // The user value returned by RemoveResetPassword is the one written back, so
                    // the change is stored only through this save.
                    await _userDatabase.SaveAsync(expiredReset.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
