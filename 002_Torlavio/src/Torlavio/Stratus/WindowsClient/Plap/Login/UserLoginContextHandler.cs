/*
 * Tracks the one user expected to log in through PLAP and reacts to Windows session changes.
 * LoggedInPlapUser records the expected user string. When a session for that user appears,
 * compared case-insensitively, NewSessionUser leaves service mode and runs a new UserLoginContext.
 * PLAP logout or removal of that user's session disposes the context, clears the expected user,
 * logs out through the action center and restores service mode. A session that arrives before
 * LoggedInPlapUser is ignored.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Windows.Shared.Interfaces;
using Windows.Shared.UserSessionInfo;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Torlavio.Stratus.WindowsClient.Plap.Login
{
    public class UserLoginContextHandler : ISessionChangeConsumer, IPlapSessionConsumer
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly IUserLoginContextFactory _userLoginContextFactory;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Holds at most one context, which is dropped on PLAP logout, on session removal or on a
        /// new PLAP login.
        /// </summary>
        private UserLoginContext _userLoginContext;

        /// <summary>
        /// Null means nobody is expected; string.Equals with null then returns false for every
        /// session string.
        /// </summary>
        public string PlapUser { get; private set; }

        /// <summary>
        /// True if the user has been logged in through PLAP and the UI has been started
        /// </summary>
        public bool UserPlapSessionIsActive { get; private set; }

        public UserLoginContextHandler(IActionCenterConsumer actionCenter, IUserLoginContextFactory userLoginContextFactory, ISettingsManager settingsManager)
        {
            _actionCenter = actionCenter;
            _userLoginContextFactory = userLoginContextFactory;
            _settingsManager = settingsManager;
        }

        public void NewSessionUser(WindowsUser user)
        {
            string userString = user.CreateUserString();
            Log.Debug($"New session as user '{userString}', with expected user as '{PlapUser}'.");

            // Strings that differ only in letter case still match.
            if (string.Equals(PlapUser, userString, StringComparison.OrdinalIgnoreCase))
            {
                Log.Info($"Creating new login context for user '{user.Name}.'");
                // IsService is set false before the run, so later claims updates go through user
                // impersonation in PlapUntrustedClaimsHandler.
                _settingsManager.IsService = false;
                _userLoginContext = _userLoginContextFactory.Create(user);
                // .Result blocks this session callback until both steps of Run have finished.
                if (_userLoginContext.Run().Result)
                {
                    Log.Info("User process successfully started.");
                    UserPlapSessionIsActive = true;
                }
                else
                {
                    Log.Error("User process could not be started.");
                    // PlapUser is kept and IsService stays false, so another matching session
                    // creates a fresh context.
                    _userLoginContext.Dispose();
                    UserPlapSessionIsActive = false;
                }
            }
        }

        public void RemovedSessionUser(WindowsUser user)
        {
            string userString = user.CreateUserString();
            Log.Debug($"Session removal detected for '{userString}', with expected user '{PlapUser}'");

            if (string.Equals(PlapUser, userString, StringComparison.OrdinalIgnoreCase))
            {
                Log.Info("The currently logged in PLAP user has logged out");

                // The flag is already false while the context is being disposed.
                UserPlapSessionIsActive = false;

                RemoveLoginContext();
            }
        }

        public void LoggedInPlapUser(string username, string domain)
        {
            string userId = WindowsUser.CreateUserString(username, domain);
            Log.Info($"User has logged in to EvsaTix from PLAP as '{userId}'");
            // RemoveLoginContext also clears PlapUser, which is set to the new user right after.
            if (_userLoginContext != null)
            {
                Log.Info("New login on PLAP, remove current context");
                RemoveLoginContext();
            }
            PlapUser = userId;
        }

        public void LoggedOutPlapUser()
        {
            Log.Info("User has requested logout from EvsaTix using PLAP");

            RemoveLoginContext();
        }

        /// <summary>
        /// Runs in this order: dispose and clear the context and expected user, log out through the
        /// action center, then return to service mode so claims updates stop impersonating. With no
        /// context, only the dispose is skipped.
        /// </summary>
        private void RemoveLoginContext()
        {
            _userLoginContext?.Dispose();
            _userLoginContext = null;
            PlapUser = null;
            _actionCenter.Logout(null, true);

            _settingsManager.IsService = true;
        }
    }
}
