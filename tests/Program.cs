namespace VEIW32.Tests
{
    /// <summary>
    /// Runs the tests as xunit's generated entry point does from the console, but without
    /// ConsoleRunner.Run's last step: a thread-pool thread waiting on a timer, which Mono 6.8 can
    /// abort on while the process exits (code 134 after every test passed).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (Xunit.Runner.InProc.SystemConsole.ConsoleRunner runner = new Xunit.Runner.InProc.SystemConsole.ConsoleRunner(args))
                return runner.EntryPoint().GetAwaiter().GetResult();
        }
    }
}
