using System;
using System.Threading;

namespace Welmelio.Helpers
{
	public static class ThreadHelper
	{
		/// <summary>
		/// Runs d with args on a thread-pool thread and returns at once; an exception from d is
		/// written to the trace and does not end the process.
		/// </summary>
		public static void FireAndForget(Delegate d, params object[] args)
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					d.DynamicInvoke(args);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
			});
		}
	}
}
