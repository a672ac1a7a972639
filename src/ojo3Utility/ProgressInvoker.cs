/*
 * Raises HttpStateChanged with this object as sender, and does nothing while no handler is
 * attached.
 */
using System;

namespace ojo3Utility.Apps
{
    /// <summary>状態の変化を知らせる</summary>
    public class ProgressInvoker
    {
        public event EventHandler<HttpStateEventArgs> HttpStateChanged;

        public void OnHttpStateChanged(HttpStateEventArgs e) => HttpStateChanged?.Invoke(this, e);
    }
}
