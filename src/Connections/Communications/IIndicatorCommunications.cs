/*
 * Extends the simple link contract with per-call settings: a character delay, a response timeout,
 * terminators, echo removal, a quiet wait and a retry count, each in a blocking and an awaitable
 * form.
 */
namespace Core.Connections.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IIndicatorCommunications : IIndicatorCommunicationsSimple
    {
        /// <summary>
        /// Per the tests, this is true while an indicator sends on its own and false on a closed
        /// link.
        /// </summary>
        bool IsStreaming { get; }

        string GetTerminatedData(string command, int characterDelay, TimeSpan responseTimeout, List<string> terminators);

        Task<string> GetTerminatedDataAsync(string command, int characterDelay, TimeSpan responseTimeout, List<string> terminators, CancellationToken cancellationToken = default);

        string GetNonTerminatedData(string command, int characterDelay, bool removeEcho, TimeSpan waitDelay);

        Task<string> GetNonTerminatedDataAsync(string command, int characterDelay, bool removeEcho, TimeSpan waitDelay, CancellationToken cancellationToken = default);

        /// <summary>
        /// Per the tests, with maxRetryCount 2 a silent indicator is sent the command three times.
        /// </summary>
        bool SendImmediateCommand(string command, int characterDelay, TimeSpan responseTimeout, int maxRetryCount);

        Task<bool> SendImmediateCommandAsync(string command, int characterDelay, TimeSpan responseTimeout, int maxRetryCount, CancellationToken cancellationToken = default);
    }
}
