/*
 * Runs a VSSListener as a Windows service, and StartService and StopService expose the same start
 * and stop steps so Program can run it from a console. Pause stops the listener, and continue
 * calls OnStart again, which builds a fresh listener. Start errors are written to the event log
 * and then rethrown.
 */
using System.ServiceProcess;
using System.Diagnostics;
using System;
using System.Net.Sockets;

namespace VSSService
{
    public class GardaliaVSSService : ServiceBase
    {
		private System.ComponentModel.Container components;
		VSSListener listener;

        public GardaliaVSSService()
        {
			InitializeComponent();
        }

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.CanStop = true;
			this.CanPauseAndContinue = true;
			this.AutoLog = true;
			this.ServiceName = "Gardalia VSS Service";
		}

		public void StartService(string[] args)
		{
			OnStart(args);
		}

        protected override void OnStart(string[] args)
        {
			try
			{
				listener = new VSSListener();

				if (args.Length > 0)
				{
					// A first argument of -t or /t, in any letter case, replaces all trace
					// listeners with a default one and turns on verbose tracing.
					if (args[0].Equals("-t", StringComparison.OrdinalIgnoreCase) ||
						args[0].Equals("/t", StringComparison.OrdinalIgnoreCase))
					{
						Trace.Listeners.Clear();
						Trace.Listeners.Add(new DefaultTraceListener());
						LDTraceSwitch.GlobalSwitch.Level = TraceLevel.Verbose;
					}
				}

				listener.Start();
            }
			catch (Exception ex)
			{
			    EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
				throw;
			}
		}

		protected override void OnPause()
		{
			listener.Stop();
		}

		protected override void OnContinue()
		{
			OnStart(new string[0]);
		}

		public void StopService()
		{
			OnStop();
		}

        protected override void OnStop()
        {
			try
			{
				listener.Stop();
				listener = null;
			}
			catch (Exception ex)
			{
			    EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
			}        
        }
    }
}
