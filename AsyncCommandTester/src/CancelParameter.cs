/*
 * Holds the CancellationToken that a cancelable job reads, and prints the local time when created.
 */
using System;
using System.Threading;
using IXRATO.AsyncCommand;

namespace AsyncCommandTester
{
	public class CancelParameter : ICancelableAsyncJobParameter
	{
		public CancelParameter()
			: base()
		{
			System.Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
		}

		public CancellationToken CancellationToken { get; set; }
	}
}
