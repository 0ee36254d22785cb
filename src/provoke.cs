using System;

namespace provoke
{
	public static class provoke
	{
		// Reports through log that this process is alive.
		public static void ping(string process, Action<string> log)
		{
			log(process + " is alive on " + Environment.MachineName + " at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
		}
	}
}
