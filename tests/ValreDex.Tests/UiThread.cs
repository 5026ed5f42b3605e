using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ValreDex.Tests
{
    /// <summary>
    /// Mono posts every WinForms continuation to the thread that made the first control of the
    /// process. The module initializer makes that this always-pumping thread, before any test
    /// runs; Run executes a test body on it. Mono completes socket waits on pool workers and
    /// adds a worker only every half second or more once its few minimum ones block, so the
    /// minimum is raised for the blocking device calls the tests drive.
    /// </summary>
    internal static class UiThread
    {
        static SynchronizationContext context;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            ThreadPool.SetMinThreads(32, 32);
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try { new Control().Dispose(); context = SynchronizationContext.Current; }
                finally { ready.Set(); }
                Application.Run();
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        internal static void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            context.Post(async state =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception error) { done.SetException(error); }
            }, null);
            if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("UI test did not finish.");
            done.Task.GetAwaiter().GetResult();
        }

        internal static async Task Until(Func<bool> done, string what)
        {
            for (var limit = DateTime.UtcNow.AddSeconds(20); !done(); await Task.Delay(50))
                if (DateTime.UtcNow > limit) throw new TimeoutException("Waited for " + what);
        }

        internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();
    }
}
