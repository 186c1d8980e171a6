/*
 * Checks the database manager view model against a temporary folder of warehouses and repositories
 * built with the FolderIndexTests helpers, and checks that each Logger method reaches the
 * MemoryAppender set up for the test run. RunAndWaitFor is the shared tool: it subscribes to
 * PropertyChanged before running a command, so a reload that finishes on another thread is still
 * seen, and it reports a timeout as false. The view model is always awaited through
 * Initialization.Task before its collections are read.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using log4net.Core;
using ProSightPC.Shared.ViewModels;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class ViewModelAndLoggerTests
    {
        /// <summary>
        /// Runs the action and tells whether source raises PropertyChanged for name within the
        /// given seconds.
        /// </summary>
        private static bool RunAndWaitFor(INotifyPropertyChanged source, string name, Action action, int seconds = 30)
        {
            using (var changed = new ManualResetEventSlim())
            {
                // The handler is attached before the action runs, so an event raised before Wait
                // is called still sets the flag.
                PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == name) changed.Set(); };
                source.PropertyChanged += handler;
                action();
                bool raised = changed.Wait(TimeSpan.FromSeconds(seconds));
                // Detaching the handler keeps a later change from setting the event after the
                // using block disposes it.
                source.PropertyChanged -= handler;
                return raised;
            }
        }

        [Fact]
        public void DatabaseManagerLoadsTheFolderAndReloadsOnRefreshAndOnASuccessfulCreate()
        {
            using (var folder = new TempFolder())
            {
                FolderIndexTests.MakeWarehouse(folder.Path, "human", new[] { "MSGRGK" });
                FolderIndexTests.MakeRepository(folder.File("results.psph"), 1);
                bool created = false;
                int createCalls = 0;
                // The delegate counts its calls and returns whatever created holds, so the test
                // decides whether a create succeeds.
                var viewModel = new DatabaseManagerViewModel(new SQLiteProSightDbIndex(folder.Path), () => { createCalls++; return created; });
                // The collections are filled by the first load, which must finish before they are
                // read.
                viewModel.Initialization.Task.Wait();
                Assert.Equal("human", Assert.Single(viewModel.Databases).Name);
                Assert.Equal("results", Assert.Single(viewModel.Repositories).Name);

                FolderIndexTests.MakeWarehouse(folder.Path, "yeast", new[] { "MAD" });
                Assert.True(RunAndWaitFor(viewModel, "Repositories", () => viewModel.RefreshCommand.Execute(null)));
                Assert.Equal(2, viewModel.Databases.Count);

                // A refused create does not reload, which would replace the collection.
                FolderIndexTests.MakeWarehouse(folder.Path, "mouse", new[] { "MAD" });
                // No event is expected here, so the short two-second wait only bounds how long the
                // test spends showing that nothing happens.
                Assert.False(RunAndWaitFor(viewModel, "Databases", () => viewModel.CreateDatabaseCommand.Execute(null), 2));
                created = true;
                Assert.True(RunAndWaitFor(viewModel, "Repositories", () => viewModel.CreateDatabaseCommand.Execute(null)));
                Assert.Equal(3, viewModel.Databases.Count);
                // Both the refused and the accepted create call the delegate.
                Assert.Equal(2, createCalls);

                // The data folder goes to Process.Start, which under Mono throws instead of opening it;
                // MvvmLight's command invokes the handler by reflection.
                var thrown = Assert.Throws<TargetInvocationException>(() => viewModel.OpenFolderCommand.Execute(null));
                Assert.IsType<Win32Exception>(thrown.InnerException);
            }
        }

        [Fact]
        public void InitializationTellsBindingsWhenTheLoadFails()
        {
            var viewModel = new DatabaseManagerViewModel(new SQLiteProSightDbIndex("/nonexistent/prosight"), () => false);
            // A folder that does not exist makes the first load fail, which faults the task.
            Assert.ThrowsAny<Exception>(() => viewModel.Initialization.Task.Wait());
            Assert.True(viewModel.Initialization.IsFaulted);
            Assert.Contains("/nonexistent/prosight", viewModel.Initialization.ErrorMessage);
            // A failed load leaves Databases null, not empty.
            Assert.Null(viewModel.Databases);
        }

        [Fact]
        public void EachLevelAndAnExceptionReachTheConfiguredAppender()
        {
            // The appender keeps events from every test, so a unique tag picks out only this
            // test's messages.
            string tag = Guid.NewGuid().ToString("N");
            var error = new InvalidOperationException("broken " + tag);
            // With no arguments, the text is logged as it stands: "{0}" stays unformatted, as the
            // first expected message shows.
            Logger.LogInfoMessage("info {0} " + tag);
            Logger.LogInfoMessage("info {0} {1}", 2, tag);
            Logger.LogWarningMessage("warn " + tag);
            Logger.LogError("error {x} " + tag);
            Logger.LogError("error {0} {1}", 4, tag);
            Logger.LogException(error);

            // Single also asserts that exactly one MemoryAppender is configured.
            var appender = LogManager.GetRepository(typeof(Logger).Assembly).GetAppenders().OfType<MemoryAppender>().Single();
            LoggingEvent[] events = appender.GetEvents().Where(e => e.RenderedMessage.EndsWith(tag)).ToArray();
            Assert.Equal(new[] { "INFO info {0} ", "INFO info 2 ", "WARN warn ", "ERROR error {x} ", "ERROR error 4 ", "ERROR broken " },
                events.Select(e => e.Level.Name + " " + e.RenderedMessage.Replace(tag, "")));
            // The exception is logged at ERROR with its Message as the text and the object itself
            // attached.
            Assert.Same(error, events.Last().ExceptionObject);
        }
    }
}
