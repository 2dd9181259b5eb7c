// Stand-in for BR.Adi.Interop, the interface to the panel PC's panel driver, with only the members
// that src/Program.cs calls. It keeps one device per process: panel slots 0 to 15, of which the
// slots named in the environment variable ADI_PANELS (comma-separated, default 0,15) hold a
// detected and linked panel. Panels start locked.
using System;

namespace BR.Adi.Interop
{
    public enum HardwareValue
    {
        PanelDetected,
        Linked
    }

    public enum PanelLockMode
    {
        Auto
    }

    public static class NativeMethods
    {
        private const int NoSuchSlot = 1;
        private const int NoPanel = 2;
        private static readonly object device = new object();
        private static readonly bool[] panels = ReadPanels();
        private static readonly bool[] unlocked = new bool[16];
        private static byte selected;
        private static int lastError;

        private static bool[] ReadPanels()
        {
            bool[] slots = new bool[16];
            string setting = Environment.GetEnvironmentVariable("ADI_PANELS") ?? "0,15";
            foreach (string slot in setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                slots[int.Parse(slot)] = true;
            }
            return slots;
        }

        private static bool Fail(int error)
        {
            lastError = error;
            return false;
        }

        public static bool AdiSelectPanel(byte index)
        {
            lock (device)
            {
                if (index >= panels.Length)
                {
                    return Fail(NoSuchSlot);
                }
                selected = index;
                return true;
            }
        }

        /// <summary>
        /// A panel of the stand-in is detected and linked together, so both values read the same.
        /// </summary>
        public static bool AdiGetHardwareValue(HardwareValue value, out bool state)
        {
            lock (device)
            {
                state = panels[selected];
                return true;
            }
        }

        /// <summary>
        /// With PanelLockMode.Auto, unlocking one linked panel locks every other one.
        /// </summary>
        public static bool AdiLockPanel(bool lockPanel, PanelLockMode mode)
        {
            lock (device)
            {
                if (!panels[selected])
                {
                    return Fail(NoPanel);
                }
                if (!lockPanel && mode == PanelLockMode.Auto)
                {
                    Array.Clear(unlocked, 0, unlocked.Length);
                }
                unlocked[selected] = !lockPanel;
                return true;
            }
        }

        public static bool AdiIsPanelLocked(out bool locked)
        {
            lock (device)
            {
                locked = !unlocked[selected];
                return panels[selected] || Fail(NoPanel);
            }
        }

        public static int AdiGetLastError()
        {
            lock (device)
            {
                return lastError;
            }
        }
    }
}
