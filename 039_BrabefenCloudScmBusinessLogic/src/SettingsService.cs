/*
 * Loads settings into SettingHelper once when constructed, then reloads them every 900 seconds
 * through a delayed continuation that calls the loader again; Dispose cancels the token to stop
 * this chain.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class to get the settings on every 900 sec
    /// </summary>
    public class SettingsService:IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly TimeSpan _interval = TimeSpan.FromSeconds(900);

        public SettingsService()
        {
            _cancellationTokenSource= new CancellationTokenSource();
            LoadSettings(_cancellationTokenSource.Token);
        }

        private void LoadSettings(CancellationToken cancellationToken)
        {
                try
                {
                    SettingManager.LoadSettingsValue();
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so the finally block still schedules the next
                    // reload.
                    Logger.Instance.Error(ex);
                }
                finally
                {
                    Task.Delay(_interval, cancellationToken).ContinueWith(t =>
                    {
                        // The continuation runs even when the delay is cancelled, so this check is
                        // what stops further reloads after Dispose.
                        if (!cancellationToken.IsCancellationRequested)
                            LoadSettings(cancellationToken);
                        
                    });
                }
        }

        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
    }
}
