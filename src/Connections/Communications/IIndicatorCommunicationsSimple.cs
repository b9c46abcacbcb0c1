/*
 * The minimal link to an indicator: open and close it, then send a command and get a terminated
 * reply, an unterminated reply or an immediate command's success, each blocking or awaitable.
 */
namespace Core.Connections.Communications
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IIndicatorCommunicationsSimple
    {
        bool IsOpen { get; }

        void Open();

        void Close();

        string GetTerminatedData(string command);

        Task<string> GetTerminatedDataAsync(string command, CancellationToken cancellationToken = default);

        string GetNonTerminatedData(string command);

        Task<string> GetNonTerminatedDataAsync(string command, CancellationToken cancellationToken = default);

        bool SendImmediateCommand(string command);

        Task<bool> SendImmediateCommandAsync(string command, CancellationToken cancellationToken = default);
    }
}
