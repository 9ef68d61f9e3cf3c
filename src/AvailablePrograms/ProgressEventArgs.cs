/*
 * Carries a progress percentage and the scan session it belongs to, both set once in the
 * constructor.
 */
using System;

namespace Alvario.Modules.Uninstall.AvailablePrograms
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(double percent, int sesionId)
        {
            this.Percent = percent;
            this.SesionId = sesionId;
        }

        public double Percent { get; }

        public int SesionId { get; }
    }
}
