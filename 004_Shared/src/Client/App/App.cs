/*
 * Top-level client application built on ApplicationContext. The constructor passes the
 * LogicFactory to the base and logs every unhandled exception in the current domain as fatal. Run
 * starts the business logic thread and a new service listener, then returns at once. RunUntilExit
 * does the same but blocks until the logic thread ends, then disposes the listener.
 * RestartServiceListener swaps in a fresh listener from the factory.
 */
using System;
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        public const bool DefaultQuitOnConnectionLost = true;
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;

        public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory)
            : base(logicConfig)
        {
            _serviceListenerFactory = serviceListenerFactory;
            var appDomain = AppDomain.CurrentDomain;
            appDomain.UnhandledException += (_, args) =>
            {
                var exception = (Exception) args.ExceptionObject;
                Log.Fatal($"[App: Unhandled exception '{exception}']");
            };
        }

        public override void Dispose()
        {
            _serviceListener?.Dispose();
            base.Dispose();
        }

        public void RestartServiceListener()
        {
            // The old listener is disposed before its replacement is created and started, so the
            // two are never alive together.
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.Start();
        }

        public void RunUntilExit()
        {
            RunLogic();
        }

        public void Run()
        {
            StartBusinessLogic();
            RestartServiceListener();
        }

        private void RunLogic()
        {
            StartBusinessLogic();
            RestartServiceListener();
            WaitForBusinessLogicThread();
            _serviceListener?.Dispose();
        }
    }
}
