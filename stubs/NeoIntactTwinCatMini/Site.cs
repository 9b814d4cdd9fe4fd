// STAND-IN for the test stand's PLC (NeoIntactTwinCatMini), which is not part of this repository
// and is not rebuilt. A command that moves the stand sets its trigger and reports at once from a
// worker thread, as the PLC would once the position or pressure is reached; an event is raised only
// when its trigger was clear. With ignorePlc it raises nothing.
using System;
using System.Threading.Tasks;

namespace NeoIntactTwinCatMini
{
    public class Site
    {
        public Site(bool ignorePlc)
        {
            INTACT1 = new Intact(ignorePlc);
        }

        public Intact INTACT1 { get; private set; }
    }

    public class Intact
    {
        private readonly object sync = new object();
        private readonly bool ignorePlc;
        private bool cyclePositionReachedTrigger;
        private bool cyclePressureReachedTrigger;

        public Intact(bool ignorePlc)
        {
            this.ignorePlc = ignorePlc;
        }

        public EventHandler CyclePositionReached { get; set; }
        public EventHandler CyclePressureReached { get; set; }
        public EventHandler OperationDone { get; set; }

        public void NextPosition()
        {
            if (SetTrigger(ref cyclePositionReachedTrigger))
            {
                Raise(CyclePositionReached);
            }
        }

        public void StartPressure(double pressure)
        {
            if (SetTrigger(ref cyclePressureReachedTrigger))
            {
                Raise(CyclePressureReached);
            }
        }

        public void ResetCyclePositionReachedTrigger()
        {
            lock (sync)
            {
                cyclePositionReachedTrigger = false;
            }
        }

        public void ResetCyclePressureReachedTrigger()
        {
            lock (sync)
            {
                cyclePressureReachedTrigger = false;
            }
        }

        private bool SetTrigger(ref bool trigger)
        {
            lock (sync)
            {
                if (ignorePlc || trigger)
                {
                    return false;
                }
                trigger = true;
                return true;
            }
        }

        private void Raise(EventHandler reached)
        {
            Task.Run(() =>
            {
                reached?.Invoke(this, EventArgs.Empty);
                OperationDone?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
