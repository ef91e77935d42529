/*
 * Loads settings when constructed and then again every 1800 seconds (30 minutes) until disposed.
 * Each reload schedules the next one from its finally block, so a failed load is logged and
 * retried on the next interval.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class SettingsService:IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly TimeSpan _interval;

        public SettingsService()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _interval = TimeSpan.FromSeconds(1800);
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
                Logger.Instance.Error(ex);
            }finally
            {
                // The continuation runs even when the delay is cancelled, so the token is checked
                // before reloading; this is how Dispose stops the chain. Each reload starts from a
                // new continuation rather than as a nested call on the same stack.
                Task.Delay(_interval, cancellationToken).ContinueWith(t =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LoadSettings(cancellationToken);
                    }
                });
            }
        }

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
           _cancellationTokenSource?.CancelToken();
        }
        #endregion
    }
}
