/*
 * Owns the client's BusinessLogic and runs it on a dedicated long-running thread.
 * StartBusinessLogic logs the user and sends OpenSSL shim log messages to the debug log. It then
 * starts the thread, which blocks in Start and disposes the logic when Start returns.
 * WaitForBusinessLogicThread joins that thread, so it must follow StartBusinessLogic. Dispose
 * shuts down and disposes the logic and clears the field, so repeated calls do nothing.
 */
using System;
using System.Threading;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        private BusinessLogic _businessLogic;
        private LongThreadHandle _businessLogicThread;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
            : this(logicFactory.CreateBusinessLogic(waitForReady))
        {
        }

        private ApplicationContext(BusinessLogic businessLogic)
        {
            _businessLogic = businessLogic;
        }

        public virtual void Dispose()
        {
            if (_businessLogic == null)
            {
                return;
            }

            _businessLogic?.Shutdown();
            _businessLogic?.Dispose();
            _businessLogic = null;
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected void StartBusinessLogic()
        {
            Log.Info($"Running as user '{Environment.UserName}'.");
            SetShimLogging();

            _businessLogicThread = LongThread.Run(() =>
            {
                _businessLogic.Start();

                _businessLogic?.Dispose();
                Log.Debug("BusinessLogic Thread ended");
            }, "Business Logic");
        }

        private static void SetShimLogging()
        {
            // At Debug level or above, shim warnings come through; otherwise only shim errors
            // reach the callback.
            var shimLogLevel = Log.Level >= LogLevel.Debug ? OpenSslWrapper.ShimLogLevel.Warning : OpenSslWrapper.ShimLogLevel.Error;
            OpenSslWrapper.set_log_callback(LogCallback, shimLogLevel);
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: '{text}'");
        }

        /// <summary>
        /// The delegate is kept in a static field so the instance handed to native code stays
        /// referenced and the garbage collector does not reclaim it.
        /// </summary>
        private static readonly OpenSslWrapper.LogCallback LogCallback = LogFunction;

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            _businessLogicThread.Wait();
            Log.Debug("Logic thread ended");
        }
    }
}
