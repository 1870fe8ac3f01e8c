// Stand-in for the TechHub agent's UI engine: its interface, and a console engine that asks the
// person at the terminal for each interactive test's result.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UIEngine
{
    public enum DiagConsumerEnum
    {
        iPPR,
        TechHub
    }

    public interface uiEngineServerInterfaces
    {
        /// <summary>
        /// Starts an interactive test on a device.
        /// </summary>
        Task InvokeUI(string idmName, ushort testId, string itemId, string parameters, CancellationToken token);

        /// <summary>
        /// "" until the started test ends, then its result word ("Pass", "Fail").
        /// </summary>
        Task<string> GetTestStatus();

        Task<List<string>> GetTestErrorCodes();
    }

    /// <summary>
    /// Shows which test runs on which device and takes the person's answer as the test status.
    /// When standard input is closed, the status is "Unknown".
    /// </summary>
    public class ConsoleUiEngine : uiEngineServerInterfaces
    {
        private volatile string _status = string.Empty;

        public Task InvokeUI(string idmName, ushort testId, string itemId, string parameters, CancellationToken token)
        {
            _status = string.Empty;
            Console.WriteLine($"{idmName} test {testId} on {itemId}: pass or fail? ");
            Task.Run(() =>
            {
                string answer = Console.ReadLine()?.Trim();
                _status = answer == null ? "Unknown" : answer.StartsWith("p", StringComparison.OrdinalIgnoreCase) ? "Pass" : "Fail";
            });
            return Task.CompletedTask;
        }

        public Task<string> GetTestStatus() => Task.FromResult(_status);

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(new List<string>());
    }
}
