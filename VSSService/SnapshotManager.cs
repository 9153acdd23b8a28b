/*
 * Keeps at most one prepared Snapshot per drive, keyed by the first character of the drive string,
 * and every map access runs under one lock. Creating is idempotent. A failed Prepare leaves
 * nothing stored, and Dispose releases every snapshot still held.
 */
using System.Collections.Generic;

namespace VSSService
{
    class SnapshotManager
    {
        Dictionary<char, Snapshot> _snapshots = new Dictionary<char, Snapshot>();
        object _mapLock = new object();

        const int S_OK = 0;

        #region IDisposable
        public void Dispose()
        {
            lock (_mapLock)
            {
                foreach (KeyValuePair<char, Snapshot> kvp in _snapshots)
                {
                    kvp.Value.Dispose();
                }
                _snapshots.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Returns true when a snapshot for the letter already exists or one was just prepared. C:\
        /// and c:\ give different keys, because char comparison is case-sensitive.
        /// </summary>
        public bool CreateSnapshot(string drive)
        {
            // An empty drive string throws here, and the listener's ProcessData catches that and
            // closes the connection.
            char letter = drive[0];

            lock (_mapLock)
            {
                if (_snapshots.ContainsKey(letter))
                {
                    return true;
                }

                Snapshot snap = new Snapshot(drive);

                int hr = snap.Prepare();
                // A non-zero Prepare result is logged, and the partly made snapshot is released
                // instead of stored.
                if (hr != S_OK)
                {
                    System.Diagnostics.Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, string.Format("Error creating snapshot, Error {0}", hr));

                    snap.Dispose();
                    return false;
                }

                _snapshots.Add(letter, snap);

                return true;
            }
        }

        public string GetSnapshotRoot(string drive)
        {
            char letter = drive[0];
            lock (_mapLock)
            {
                Snapshot snap;
                if (!_snapshots.TryGetValue(letter, out snap))
                {
                    return string.Empty;
                }

                return snap.GetVolumeRoot();
            }
        }

        public void DeleteSnapshot(string drive)
        {
            char letter = drive[0];

            lock (_mapLock)
            {
                Snapshot snap;
                if (!_snapshots.TryGetValue(letter, out snap))
                {
                    return;
                }

                _snapshots.Remove(letter);

                snap.Dispose();
            }
        }
    }
}
