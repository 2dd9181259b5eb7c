/*
 * Watches a controller variable through PviServices and, when its value is 1 or 2, uses the ADI
 * interop to select a display panel and unlock it. Setup is a chain of events: Main connects the
 * Service, whose Connected handler creates and connects the Cpu, whose handler creates and
 * connects the Variable, whose handler issues the first read. Each read's result comes back
 * through the ValueRead event into variable_read. A two-second timer keeps issuing reads once the
 * variable exists. The service, cpu and variable fields are the shared state that links these
 * handlers, filled in one step at a time.
 */
using BR.Adi.Interop;
using BR.AN.PviServices;
using System;
using System.Timers;
using System.Windows.Forms;


namespace BR.Adi
{
    internal class Program
    {
        private static Service service;
        private static Cpu cpu;
        /// <summary>
        /// Stays null until cpu_Connected runs; the timer's null-conditional read depends on that.
        /// </summary>
        private static Variable variable;
        /// <summary>
        /// Runs the main thread as a single-threaded apartment, the threading model Windows Forms
        /// message loops use.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Console.WriteLine("Connecting Service ...");

            Program.service = new Service("Service");
            // Handlers are attached before Connect so that no event raised by the connection
            // attempt is missed. Only service errors reach Error, because no error handler is
            // attached to the cpu or the variable.
            Program.service.Error += new PviEventHandler(Program.Error);
            Program.service.Connected += new PviEventHandler(Program.service_Connected);
            Program.service.Connect();
            //开启定时器
            _timer = new System.Timers.Timer(2000); // 设置间隔时间为2000毫秒（2秒）
            // The timer starts at once, whatever the connection progress. Elapsed is raised on a
            // thread-pool thread, so OnTimedEvent can run alongside the PVI callbacks.
            _timer.Elapsed += OnTimedEvent;
            _timer.Enabled = true;
            // With no form, Application.Run keeps the main thread in a message loop, so Main does
            // not return and the process stays up. No code here calls Application.Exit.
            Application.Run();
        }

        private static System.Timers.Timer _timer;
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // 在这里执行定时任务
            Console.WriteLine("定时任务执行: {0:HH:mm:ss.fff}", e.SignalTime);
            // The value is not returned here. It arrives through the ValueRead event in
            // variable_read. Until cpu_Connected has created the variable, a tick reads nothing.
            variable?.ReadValue();
        }
        private static void service_Connected(object sender, PviEventArgs e)
        {
            // ErrorCode is printed but not checked, so the chain goes on to create the Cpu even
            // when it is nonzero.
            Console.WriteLine("Service Connected Error=" + e.ErrorCode.ToString());

            Program.cpu = new Cpu(Program.service, "Cpu");

            // Reaches the controller over TCP at the loopback address, so it must be reachable on
            // this same machine.
            Program.cpu.Connection.DeviceType = DeviceType.TCP;
            Program.cpu.Connection.ANSLTcp.DestinationIpAddress = "127.0.0.1";
            // Attached before Connect, for the same reason as the service handlers.
            Program.cpu.Connected += new PviEventHandler(Program.cpu_Connected);

            Console.WriteLine("Connecting Cpu ...");

            Program.cpu.Connect();
        }

        private static void cpu_Connected(object sender, PviEventArgs e)
        {
            Console.WriteLine("Cpu Connected Error=" + e.ErrorCode.ToString());

            // guChangeCount is the controller variable whose value picks the panel.
            Program.variable = new Variable(Program.cpu, "guChangeCount");

            Program.variable.Active = true;
            Program.variable.RefreshTime = 1000;
            Program.variable.Polling = false;

            Program.variable.Connected += new PviEventHandler(Program.variable_Connected);
            // Every read, whether from variable_Connected or from the timer, delivers its value
            // here.
            Program.variable.ValueRead += new PviEventHandler(Program.variable_read);

            Console.WriteLine("Connecting Variable ...");

            Program.variable.Connect();
        }

        private static void variable_Connected(object sender, PviEventArgs e)
        {
            Console.WriteLine("Variable Connected Error=" + e.ErrorCode.ToString());

            // Issues the first read as soon as the variable connects; after that the timer issues
            // a read every two seconds.
            Program.variable.ReadValue();
        }

        private static void Error(object sender, PviEventArgs e)
        {
            Console.WriteLine(string.Format("Error:{0}", e.ErrorText));
        }
        private static void variable_read(object sender, PviEventArgs e)
        {
            // The sender is the Variable that completed the read. Its value is converted to int
            // and only 1 and 2 lead to panel actions; any other value is just printed.
            var v = (Variable)sender;
            Console.WriteLine("ValueChanged-" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ":  Value={0}", v.Value.ToString());
            int i = (int)v.Value;
            if (i == 1)
            {
                // The index passed to AdiSelectPanel is 15 in this branch and 0 in the other; the
                // messages call these panel 1 and panel 2.
                byte index = 15;

                // 选择面板1
                if (!BR.Adi.Interop.NativeMethods.AdiSelectPanel(index))
                {
                    // A failed selection is only logged, and the steps below still run against
                    // whichever panel the interop has selected.
                    Console.WriteLine($"ERROR: can't select panel 1 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取检测到的面板
                bool detected;

                // The hardware values read here belong to the selected panel, so these reads must
                // follow AdiSelectPanel.
                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.PanelDetected, out detected))
                {
                    Console.WriteLine($"ERROR: can't detect panel 1 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取链接状态
                bool linked;
                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.Linked, out linked))
                {
                    Console.WriteLine($"ERROR: can't read linked state (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }

                // The unlock happens only when the panel is both detected and linked; otherwise
                // the handler ends after the logging above.
                if (detected && linked)
                {
                    // 由于主机面板已链接，因此必须首先解锁此面板（适用于两个面板）
                    if (!BR.Adi.Interop.NativeMethods.AdiLockPanel(false, PanelLockMode.Auto))
                    {
                        Console.WriteLine($"ERROR: can't unlock panel 1 (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                    }


                    // 读取面板状态
                    if (BR.Adi.Interop.NativeMethods.AdiIsPanelLocked(out bool panelLocked))
                    {
                        // panelLocked is read after the unlock attempt and is reported for panel
                        // 1, the panel selected in this branch, with the opposite state printed
                        // for panel 2.
                        Console.WriteLine($"Panel 1 is {(panelLocked ? "locked" : "unlocked")}");
                        Console.WriteLine($"Panel 2 is {(!panelLocked ? "locked" : "unlocked")}");
                    }
                }
            }
            else if (i == 2)
            {
                // Same sequence as the value-1 branch, with index 0 selected and messages labelled
                // panel 2.
                byte index = 0;

                // 选择面板2
                if (!BR.Adi.Interop.NativeMethods.AdiSelectPanel(index))
                {
                    Console.WriteLine($"ERROR: can't select panel 2 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取检测到的面板
                bool detected;

                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.PanelDetected, out detected))
                {
                    Console.WriteLine($"ERROR: can't detect panel 2 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取链接状态
                bool linked;
                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.Linked, out linked))
                {
                    Console.WriteLine($"ERROR: can't read linked state (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }

                if (detected && linked)
                {
                    // 由于主机面板已链接，因此必须首先解锁此面板（适用于两个面板）
                    if (!BR.Adi.Interop.NativeMethods.AdiLockPanel(false, PanelLockMode.Auto))
                    {
                        // As in the other branch, a failed unlock is only logged, and the lock
                        // state is still queried.
                        Console.WriteLine($"ERROR: can't unlock panel 2 (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                    }


                    // 读取面板状态
                    if (BR.Adi.Interop.NativeMethods.AdiIsPanelLocked(out bool panelLocked))
                    {
                        // Mirrors the value-1 branch: here the selected panel is panel 2, so it
                        // gets panelLocked and panel 1 gets the inverse. For example, panelLocked
                        // false prints "Panel 1 is locked" and "Panel 2 is unlocked".
                        Console.WriteLine($"Panel 1 is {(!panelLocked ? "locked" : "unlocked")}");
                        Console.WriteLine($"Panel 2 is {(panelLocked ? "locked" : "unlocked")}");
                    }
                }
            }


        }
        /// <summary>
        /// Carries the same panel logic as variable_read step for step, but with the
        /// VariableEventArgs signature. A change to either method should be made to both so they
        /// stay in step.
        /// </summary>
        private static void ValueChanged(object sender, VariableEventArgs e)
        {
            var v = (Variable)sender;
            Console.WriteLine("ValueChanged-" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ":  Value={0}", v.Value.ToString());
            int i = (int)v.Value;
            if (i == 1)
            {
                // Index 15 is selected for a value of 1, as in variable_read.
                byte index = 15;

                // 选择面板1
                if (!BR.Adi.Interop.NativeMethods.AdiSelectPanel(index))
                {
                    Console.WriteLine($"ERROR: can't select panel 1 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取检测到的面板
                bool detected;

                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.PanelDetected, out detected))
                {
                    Console.WriteLine($"ERROR: can't detect panel 1 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取链接状态
                bool linked;
                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.Linked, out linked))
                {
                    Console.WriteLine($"ERROR: can't read linked state (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }

                if (detected && linked)
                {
                    // 由于主机面板已链接，因此必须首先解锁此面板（适用于两个面板）
                    if (!BR.Adi.Interop.NativeMethods.AdiLockPanel(false, PanelLockMode.Auto))
                    {
                        Console.WriteLine($"ERROR: can't unlock panel 1 (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                    }


                    // 读取面板状态
                    if (BR.Adi.Interop.NativeMethods.AdiIsPanelLocked(out bool panelLocked))
                    {
                        // The selected panel, panel 1, takes panelLocked and panel 2 is printed
                        // with the opposite state.
                        Console.WriteLine($"Panel 1 is {(panelLocked ? "locked" : "unlocked")}");
                        Console.WriteLine($"Panel 2 is {(!panelLocked ? "locked" : "unlocked")}");
                    }
                }
            }
            else if (i == 2)
            {
                // Index 0 is selected for a value of 2, as in variable_read.
                byte index = 0;

                // 选择面板2
                if (!BR.Adi.Interop.NativeMethods.AdiSelectPanel(index))
                {
                    Console.WriteLine($"ERROR: can't select panel 2 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取检测到的面板
                bool detected;

                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.PanelDetected, out detected))
                {
                    Console.WriteLine($"ERROR: can't detect panel 2 {index} (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }


                // 尝试读取链接状态
                bool linked;
                if (!BR.Adi.Interop.NativeMethods.AdiGetHardwareValue(BR.Adi.Interop.HardwareValue.Linked, out linked))
                {
                    Console.WriteLine($"ERROR: can't read linked state (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                }

                if (detected && linked)
                {
                    // 由于主机面板已链接，因此必须首先解锁此面板（适用于两个面板）
                    if (!BR.Adi.Interop.NativeMethods.AdiLockPanel(false, PanelLockMode.Auto))
                    {
                        Console.WriteLine($"ERROR: can't unlock panel 2 (error {BR.Adi.Interop.NativeMethods.AdiGetLastError()})");
                    }


                    // 读取面板状态
                    if (BR.Adi.Interop.NativeMethods.AdiIsPanelLocked(out bool panelLocked))
                    {
                        // The selected panel, panel 2, takes panelLocked here, so the panel 1 line
                        // prints the inverse.
                        Console.WriteLine($"Panel 1 is {(!panelLocked ? "locked" : "unlocked")}");
                        Console.WriteLine($"Panel 2 is {(panelLocked ? "locked" : "unlocked")}");
                    }
                }
            }
        }

    }
}
