/*
 * Periodically asks VCCUpdater whether an update exists and pushes the result to the frontend as
 * an updateAvailable websocket message. StartAsync launches the loop with a static token source
 * that Stop and StopAsync also cancel, so either of them ends the loop. The loop waits two
 * seconds, then checks again every thirty seconds until cancelled.
 */
using Microsoft.Extensions.Hosting;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement;

namespace VCCApp.Services;

public class UpdateChecker : IHostedService
{
    private static readonly int UPDATE_CHECK_INITIAL_DELAY = 2000;
    private static readonly int UPDATE_CHECK_DELAY_MS = 30000;
    /// <summary>
    /// This source is created once per process and never replaced, so after one cancellation any
    /// later loop exits right after its initial delay.
    /// </summary>
    private static CancellationTokenSource CancellationTokenSource = new();

    private Task? _checkingTask;

    public static async Task CheckForUpdates(CancellationToken token)
    {
        // SuppressThrowing turns cancellation during the delay into a normal return, and the while
        // condition then ends the loop.
        await Task.Delay(UPDATE_CHECK_INITIAL_DELAY, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        while (!token.IsCancellationRequested)
        {
            // If the check throws, this default-constructed UpdateInfo is still sent to the
            // frontend.
            var updateInfo = new VCCUpdater.UpdateInfo();
            try
            {
                updateInfo = await VCCUpdater.UpdateAvailable(null, null);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError(e,
                    "Could not check for update. Please check your internet connection. Retrying in {delay} seconds. {message}",
                    UPDATE_CHECK_DELAY_MS / 1000, e.Message);
            }

            await Program.ApiServer.SendWSMessage(new WSMessage
            {
                messageType = "updateAvailable",
                data = updateInfo
            });
            // The same suppression applies here, so a cancelled loop ends quietly instead of
            // faulting.
            await Task.Delay(UPDATE_CHECK_DELAY_MS, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    public static void Stop()
    {
        CancellationTokenSource.Cancel();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _checkingTask = CheckForUpdates(CancellationTokenSource.Token);

        if (_checkingTask.IsCompleted)
            return _checkingTask;

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_checkingTask == null) return;

        try
        {
            await CancellationTokenSource.CancelAsync();
        }
        finally
        {
            // Waits at most one second for the loop; a timeout propagates to the host.
            await _checkingTask.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    public UpdateChecker()
    {
    }
}
