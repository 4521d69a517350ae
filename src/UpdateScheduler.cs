using System;

namespace MixShot
{
    /// <summary>
    /// The daily automatic check and the manual one. Tick and CheckNow run on a pool thread,
    /// DeliverPending on the UI thread; the notice found while the user is busy waits in pending.
    /// </summary>
    internal sealed class UpdateScheduler
    {
        private readonly Settings st;
        private readonly Func<string, string> download;
        private readonly Func<string> currentAction;
        private readonly Action<UpdateInfo> notify;
        private readonly object gate = new object();
        private UpdateInfo pending;

        public UpdateScheduler(Settings st, Func<string, string> download, Func<string> currentAction, Action<UpdateInfo> notify)
        {
            this.st = st;
            this.download = download;
            this.currentAction = currentAction;
            this.notify = notify;
        }

        // Checks only with consent and once a day; a failure keeps the timestamp, so the next
        // hourly tick retries.
        public void Tick(DateTime nowUtc)
        {
            if (st.UpdateCheck == 1 && Updates.IsDue(st.LastUpdateCheck, nowUtc))
            {
                UpdateInfo info = Updates.Check(download);
                if (info != null)
                {
                    st.LastUpdateCheck = nowUtc.ToString("o");
                    if (Updates.ShouldNotify(info, Updates.CurrentVersion, st.SkippedVersion))
                        lock (gate) pending = info;
                }
            }
            DeliverPending();
        }

        // Ignores consent; its result replaces a deferred automatic notice.
        public UpdateInfo CheckNow()
        {
            lock (gate) pending = null;
            UpdateInfo info = Updates.Check(download);
            if (info != null) st.LastUpdateCheck = DateTime.UtcNow.ToString("o");
            return info;
        }

        // Hands the deferred notice over once the user is idle; dropped when checks were turned off.
        public void DeliverPending()
        {
            UpdateInfo info;
            lock (gate)
            {
                if (pending == null || (st.UpdateCheck == 1 && currentAction() != "idle")) return;
                info = st.UpdateCheck == 1 ? pending : null;
                pending = null;
            }
            if (info != null) notify(info);
        }
    }
}
