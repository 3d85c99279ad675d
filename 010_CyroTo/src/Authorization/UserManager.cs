/*
 * Keeps logged-in users in a concurrent dictionary keyed by Uid and tracks which one is current
 * through currentUserId. Each entry wraps the user in a LoggerUserInternal, which owns a thread
 * that refreshes that user's token. AddLoggedUser stores the user, replacing and disposing any
 * wrapper with the same Uid, and then activates it. Activation deactivates the previously current
 * wrapper and starts a refresh thread for the new one. That thread checks once a second; after
 * REFRESH_TOKEN_INTERVAL seconds it calls CCLoginAPI.RefreshToken, writes the token back into the
 * user object and publishes UserTokenChangedEvent. Logout and Dispose stop the current user's
 * thread by cancelling its token source.
 */
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.CloudAPIs;
using CyroTo.Events;
using CyroTo.Models.APIResult;

namespace CyroTo.Authorization
{
    /// <summary>
    /// 账户管理器
    /// </summary>
    internal class UserManager : IUserManager, IDisposable
    {
        private const string LOG_GROUP = "UserManager";
        /// <summary>
        /// Measured in Unix seconds, so 6600 means a refresh once 1 hour 50 minutes have passed
        /// since activation or since the last successful refresh.
        /// </summary>
        private const long REFRESH_TOKEN_INTERVAL = 6600;
        /// <summary>
        /// Key of the current entry in userDictionary. Logout sets it back to default, and
        /// CurrentUser resolves through it on every read.
        /// </summary>
        private long currentUserId = default;
        private readonly ISimpleLogger logger;
        private readonly CertAPI certAPI;
        private readonly CCLoginAPI cCLoginAPI;
        /// <summary>
        /// Fetched once in the constructor and handed to every wrapper, so each refresh thread
        /// publishes on the same event instance.
        /// </summary>
        private readonly UserTokenChangedEvent userTokenChangedEvent;
        private ConcurrentDictionary<long, LoggerUserInternal> userDictionary = new ConcurrentDictionary<long, LoggerUserInternal>();
        public UserManager(ISimpleLogger logger, CertAPI certAPI, CCLoginAPI cCLoginAPI, IEventAggregator eventAggregator)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.certAPI = certAPI ?? throw new ArgumentNullException(nameof(certAPI));
            this.cCLoginAPI = cCLoginAPI ?? throw new ArgumentNullException(nameof(cCLoginAPI));
            if (eventAggregator is null)
            {
                throw new ArgumentNullException(nameof(eventAggregator));
            }
            // The event is resolved up front because each wrapper needs it; a null aggregator is
            // rejected before this point.
            userTokenChangedEvent = eventAggregator.GetEvent<UserTokenChangedEvent>();
        }
        /// <inheritdoc/>
        public ILoggedUser CurrentUser => GetCurrentUser(currentUserId)?.User;
        /// <inheritdoc/>
        public void AddLoggedUser(ILoggedUser user)
        {
            // Reading user.Account here means a null user throws NullReferenceException before
            // anything is stored.
            logger.Information("Add Logged User " + user.Account, LOG_GROUP);

            // The add value is built eagerly even when the Uid already exists. On that update path
            // the delegate builds its own wrapper, and the unused one has started no thread,
            // because only Active starts one.
            userDictionary.AddOrUpdate(user.Uid, new LoggerUserInternal(user, certAPI, cCLoginAPI, logger, userTokenChangedEvent), AddAndUpdate(user));
            // Activation always follows the store, so an added user becomes current even if
            // another user was current before.
            ActiveOneUser(user.Uid);
        }
        /// <inheritdoc/>
        public void Logout()
        {
            // Deactive cancels the refresh thread, but the entry stays in the dictionary.
            GetCurrentUser(currentUserId)?.Deactive();
            currentUserId = default;
        }

        /// <summary>
        /// 更新账号字典项委托
        /// </summary>
        /// <param name="newUser"></param>
        /// <returns></returns>
        private Func<long, LoggerUserInternal, LoggerUserInternal> AddAndUpdate(ILoggedUser newUser)
        {
            // Runs when the Uid is already present. The old wrapper is disposed, which cancels its
            // refresh thread, and a new wrapper for the new user object takes its place. The log
            // line shows the old entry's account.
            return (k, v) =>
            {
                logger.Information("Update Logged User " + v.User.Account, LOG_GROUP);

                (v as IDisposable)?.Dispose();
                return new LoggerUserInternal(newUser, certAPI, cCLoginAPI, logger, userTokenChangedEvent);
            };
        }

        /// <summary>
        /// 获取当前账户
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        private LoggerUserInternal GetCurrentUser(long uid)
        {
            // The lookup uses the currentUserId field, not the argument. So in ActiveOneUser the
            // Deactive call reaches the user that was current before the switch.
            if (userDictionary.TryGetValue(currentUserId, out LoggerUserInternal user))
            {
                return user;
            }
            return null;
        }

        /// <summary>
        /// 激活账户Token更新任务
        /// </summary>
        /// <param name="uid"></param>
        private void ActiveOneUser(long uid)
        {
            // CurrentUser is non-null only while the current key has an entry. This covers
            // re-adding the same Uid: the current entry is then the fresh wrapper in Inited state,
            // and Deactive does nothing to it.
            if (!(CurrentUser is null))
                GetCurrentUser(uid).Deactive();
            // currentUserId changes only after the new wrapper has been activated. A Uid missing
            // from the dictionary throws and leaves the field unchanged.
            if (userDictionary.TryGetValue(uid, out LoggerUserInternal user))
            {
                user.Active();
                currentUserId = uid;
                logger.Information("Active User " + user.User.Account, LOG_GROUP);
            }
            else
            {
                throw new KeyNotFoundException($"not find user {uid}");
            }
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// Only the current user's wrapper is disposed here. Other entries were already deactivated
        /// when a newer user became current.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The cast is needed because LoggerUserInternal implements Dispose explicitly;
                // disposedValue makes repeated calls do nothing.
                if (disposing)
                {
                    (GetCurrentUser(currentUserId) as IDisposable)?.Dispose();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support

        /// <summary>
        /// Per-user wrapper that holds the login result and a state of Inited, Active or Deactive,
        /// and runs the token-refresh loop for that user.
        /// </summary>
        private class LoggerUserInternal : IDisposable
        {
            private readonly CertAPI certAPI;
            private readonly CCLoginAPI cCLoginAPI;
            private readonly ISimpleLogger logger;
            private readonly UserTokenChangedEvent userTokenChangedEvent;
            /// <summary>
            /// Created once per wrapper and never replaced. Once it is cancelled, a later Active
            /// would start a thread that exits at its first check, which is why UserManager builds
            /// a new wrapper for each add.
            /// </summary>
            private CancellationTokenSource refreshTokenCTS;
            /// <summary>
            /// Unix-seconds timestamp of activation or of the last successful refresh; the loop
            /// measures elapsed time from it.
            /// </summary>
            private long refreshTick;
            public LoggerUserInternal(ILoggedUser user, CertAPI certAPI, CCLoginAPI cCLoginAPI, ISimpleLogger logger, UserTokenChangedEvent userTokenChangedEvent)
            {
                this.State = UserState.Inited;
                this.User = user;
                this.certAPI = certAPI ?? throw new ArgumentNullException(nameof(certAPI));
                this.cCLoginAPI = cCLoginAPI ?? throw new ArgumentNullException(nameof(cCLoginAPI));
                this.logger = logger;
                this.userTokenChangedEvent = userTokenChangedEvent ?? throw new ArgumentNullException(nameof(userTokenChangedEvent));
                refreshTokenCTS = new CancellationTokenSource();
            }
            public ILoggedUser User { get; }
            public UserState State { get; private set; }
            /// <summary>
            /// Stamping refreshTick before the thread starts delays the first refresh by the full
            /// interval. For example, activation at 1,000,000 gives a first refresh at 1,006,600 or
            /// later.
            /// </summary>
            public void Active()
            {
                this.State = UserState.Active;
                refreshTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The thread is left as a foreground thread. It runs until the token source is
                // cancelled and notices the cancellation within about one second of sleep.
                Thread thread = new Thread(RefreshTokenThread)
                {
                    Name = "RefreshTokenThread"
                };
                thread.Start();
            }
            /// <summary>
            /// Only an Active wrapper changes state. Calls on Inited or already Deactive wrappers
            /// do nothing.
            /// </summary>
            public void Deactive()
            {
                if (State == UserState.Active)
                {
                    this.State = UserState.Deactive;
                    refreshTokenCTS.Cancel();
                }
            }
            /// <summary>
            /// Async form of the refresh loop. It awaits RefreshToken instead of blocking,
            /// publishes no UserTokenChangedEvent, and its inner loop retries every second until
            /// one refresh succeeds.
            /// </summary>
            private async Task RefreshTokenTask()
            {
                while (!refreshTokenCTS.IsCancellationRequested)
                {
                    // Recomputed every pass. For example, refreshTick 1,000,000 and now 1,006,600
                    // give 6600, which meets the interval.
                    var tickDelta = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - refreshTick;
                    logger.Verbose($"refresh token check tick {tickDelta}", LOG_GROUP);
                    if (tickDelta >= REFRESH_TOKEN_INTERVAL)
                    {
                        logger.Verbose("refresh token", LOG_GROUP);
                        while (true)
                        {
                            try
                            {
                                switch (User.LoggedType)
                                {
                                    case LoggedType.Cert:
                                        if (User is LoginByPasswordResult)
                                        {
                                            (User as LoginByPasswordResult).UTtoken = await cCLoginAPI.RefreshToken(User.UToken, true);
                                        }
                                        if (User is LoginByVercodeResult)
                                        {
                                            (User as LoginByVercodeResult).UTtoken = await cCLoginAPI.RefreshToken(User.UToken, true);
                                        }
                                        break;
                                    case LoggedType.CloudConfiguration:
                                        if (User is LoginByCcUserResult)
                                        {
                                            (User as LoginByCcUserResult).Token = await cCLoginAPI.RefreshToken(User.UToken, true);
                                        }
                                        break;
                                }
                                refreshTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            }
                            catch (Exception e)
                            {
                                logger.Warning("RefreshToken failed!", LOG_GROUP, e);
                                System.Threading.Thread.Sleep(1000);
                                continue;
                            }

                            break;
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            /// <summary>
            /// Loop run on the dedicated thread started by Active. It checks elapsed time once a
            /// second and refreshes the token when due. A failed refresh is retried every second
            /// until it succeeds or the wrapper is cancelled.
            /// </summary>
            private void RefreshTokenThread(object state)
            {
                while (!refreshTokenCTS.IsCancellationRequested)
                {
                    var tickDelta = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - refreshTick;
                    // Below the interval, the loop only sleeps. The check never blocks on the
                    // network until a refresh is due.
                    if (tickDelta >= REFRESH_TOKEN_INTERVAL)
                    {
                        logger.Verbose("refresh token", LOG_GROUP);
                        // This retry loop also watches the token source, so a cancellation during
                        // repeated failures ends the thread.
                        while (!refreshTokenCTS.IsCancellationRequested)
                        {
                            try
                            {
                                // Cert logins can be password or verification-code results, and
                                // both have UTtoken replaced. CloudConfiguration logins have Token
                                // replaced. The current UToken value is sent in each case.
                                switch (User.LoggedType)
                                {
                                    case LoggedType.Cert:
                                        // GetAwaiter().GetResult() blocks this thread on the async
                                        // call and rethrows the original exception rather than an
                                        // AggregateException, so the catch below sees the real
                                        // failure.
                                        if (User is LoginByPasswordResult)
                                        {
                                            (User as LoginByPasswordResult).UTtoken = cCLoginAPI.RefreshToken(User.UToken, true).GetAwaiter().GetResult();
                                            // The event carries an empty EventArgs. Subscribers
                                            // get no token in it and must read the updated value
                                            // from the user object.
                                            userTokenChangedEvent.Publish(new EventArgs());
                                        }
                                        if (User is LoginByVercodeResult)
                                        {
                                            (User as LoginByVercodeResult).UTtoken = cCLoginAPI.RefreshToken(User.UToken, true).GetAwaiter().GetResult();
                                            userTokenChangedEvent.Publish(new EventArgs());
                                        }
                                        break;
                                    case LoggedType.CloudConfiguration:
                                        if (User is LoginByCcUserResult)
                                        {
                                            (User as LoginByCcUserResult).Token = cCLoginAPI.RefreshToken(User.UToken, true).GetAwaiter().GetResult();
                                            userTokenChangedEvent.Publish(new EventArgs());
                                        }
                                        break;
                                }
                                // This also runs when no branch matched the user's type, so such a
                                // user simply waits another full interval before the next attempt.
                                refreshTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            }
                            catch (Exception e)
                            {
                                // After a failure refreshTick is not moved, so the next pass is
                                // still past due and the loop retries after one second.
                                logger.Warning("RefreshToken failed!", LOG_GROUP, e);
                                System.Threading.Thread.Sleep(1000);
                                continue;
                            }

                            break;
                        }
                    }
                    // A one-second pause between checks puts the timing resolution at about a
                    // second.
                    System.Threading.Thread.Sleep(1000);
                }
            }

            #region IDisposable Support
            private bool disposedValue = false;
            /// <summary>
            /// Disposing only cancels the refresh loop. It does not change State, so a disposed
            /// wrapper can still report Active.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        refreshTokenCTS.Cancel();
                    }
                    disposedValue = true;
                }
            }
            void IDisposable.Dispose()
            {
                Dispose(true);
            }
            #endregion IDisposable Support
        }
    }
}
