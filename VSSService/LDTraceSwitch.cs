/*
 * Holds one process-wide trace switch, which stays off until the -t argument raises it to Verbose.
 */
using System.Diagnostics;

namespace VSSService
{
	class LDTraceSwitch
	{
		public static System.Diagnostics.TraceSwitch GlobalSwitch = new TraceSwitch("global", "");

		static LDTraceSwitch()
		{
			GlobalSwitch.Level = TraceLevel.Off;
		}
	}
}
