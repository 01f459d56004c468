/*
 * A factory creates timers from a handler and timeout and also reports the current time; Change
 * gives a timer a new timeout.
 */
using System;

namespace CYRIBEX.Crypto
{
	public interface ITimer : IDisposable
	{
		void Change(TimeSpan timeout);
	}

	public interface ITimerFactory
	{
		ITimer Create(Action handler, TimeSpan timeout);

		DateTime Now { get; }
	}
}
