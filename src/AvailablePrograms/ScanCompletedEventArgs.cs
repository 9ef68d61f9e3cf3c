/*
 * Reports the end of a scan: its session number, a count and whether all items are shown. Each
 * value is set once in the constructor and read-only after that.
 */
using System;

namespace Alvario.Modules.Uninstall.AvailablePrograms
{
    public class ScanCompletedEventArgs : EventArgs
    {
        public ScanCompletedEventArgs(int sesionId, long count, bool showAllItems)
        {
            this.SesionId = sesionId;
            this.Count = count;
            this.ShowAllItems = showAllItems;
        }

        public int SesionId { get; }

        public long Count { get; }

        /// <summary>
        /// True once every program found is shown.
        /// </summary>
        public bool ShowAllItems { get; }
    }
}
