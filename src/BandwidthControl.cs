using System;
using System.Threading;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// A class for control average transfer speed.
	/// </summary>
	internal class BandwidthControl
	{
		/// <summary>The default constructor of the bandwidth control class.</summary>
		internal BandwidthControl() { }

		/// <summary>The construtor of the bandwidth control class.</summary>
		/// <param name="id">The unique program ID.</param>
		/// <param name="chunkSize">Size of read chunk from the client.</param>
		/// <param name="speedLimit">Bandwidth limit.</param>
		internal BandwidthControl(string id, int chunkSize, int speedLimit)
		{
			this._id = id;
			GalriTor.PowUpload.UploadModule.AddDebugInfo("BandwidthControl.Constructor()", _id);
			this._chunkSize = chunkSize;
			// A limit of zero or less means no limit, as handled in Reset.
			this._speedlimit = speedLimit;
			// reset the control
			this.Reset();
		}

		/// <summary/>
		private const double SleepStep = 0.2;

		/// <summary/>
		private string _id;
	
		/// <summary/>
		private long _bytesReadFromLastTime = 0;
	
		/// <summary/>
		private long _chunkSize = 0;

		/// <summary/>
		private long _speedlimit = -1;

		/// <summary/>
		private double _intervalNeededTicks = 0;

		/// <summary/>
		private bool _IsLimit = false;

		/// <summary/>
		internal bool IsLimit
		{
			get
			{
				return _IsLimit;
			}
		}

		/// <summary/>
		private long _ticksFromLastTime = 0;

		/// <summary/>
		private DateTime _prevTime;

		/// <summary>Set and get a bandwidth limit.</summary>
		internal long SpeedLimit
		{
			set
			{
				// A new limit recomputes the interval and clears the counters, so measuring starts
				// again from this moment.
				this._speedlimit = value;
				// set/reset the control with the new max bandwidth
				this.Reset();
			}
			get
			{
				return _speedlimit;
			}

		}

		/// <summary>Reset the control.</summary>
		private void Reset()
		{
			// set the params which are needed to calculate the speed and
			// the needed sleep interval between ticks
			if (_speedlimit > 0)
			{
				this._IsLimit = true;
				// A tick is 100 ns, so 10,000,000 ticks make one second and this is the time one
				// chunk should take at the limit. For example, 16384-byte chunks at 8192 bytes per
				// second give 20,000,000 ticks, which is two seconds.
				_intervalNeededTicks = (10000000 * _chunkSize) / _speedlimit;
			}
			else
			{
				this._IsLimit = false;
				_intervalNeededTicks = 0;
			}
			// reset the counters here
			_bytesReadFromLastTime = 0;
			_ticksFromLastTime = 0;

			// The next call to Limit measures elapsed time from here.
			_prevTime = DateTime.Now;
		}

		/// <summary>Limit the transfer rate of the upload (disable uploading for some time...)</summary>
		/// <param name="bytesRead">bytes read in the last tick.</param>
		internal void Limit(long bytesRead)
		{
			// now, recalculate the speed
			long sleepInterval = 0;
			long deltaTicks = DateTime.Now.Subtract(_prevTime).Ticks;
			// Bytes add up across calls that see no elapsed time, so they are still counted once
			// time moves on.
			_bytesReadFromLastTime += bytesRead;

			// to keep away overflow
			if (deltaTicks > 0)
			{
				// count all elapsed ticks
				_ticksFromLastTime += deltaTicks;

				// average speed in bytes per millisecond
				double averageBytesPerTick = _bytesReadFromLastTime * 10000.0 / _ticksFromLastTime;
				// expected bytes per millisecond
				double expectedBytesPerTick = _speedlimit / 1000.0;
	
				if (averageBytesPerTick > expectedBytesPerTick)
				{
					// too fast
					double k = averageBytesPerTick / expectedBytesPerTick;
					// When the transfer is too fast, the sleep grows with the overshoot but is
					// capped at 1.2 times the ideal interval. An average of 15 against an expected
					// 10 gives k = 1.5, so the cap applies.
					if (k > 1.2)
					{
						sleepInterval = (long)(_intervalNeededTicks * 1.2);
					}
					else
					{
						sleepInterval = (long)(_intervalNeededTicks * k);
					}
				}
				else if (expectedBytesPerTick > averageBytesPerTick )
				{
					// too slow
					double k = expectedBytesPerTick / averageBytesPerTick;
					// When the transfer is too slow, the sleep shrinks by the shortfall but never
					// below 0.8 times the interval. For example, k = 1.1 gives 0.9 times the
					// interval.
					if (k > 1.2)
					{
						// 20% max to speed up
						sleepInterval = (long)(_intervalNeededTicks * 0.8);
					}
					else
					{
						// set some buffer values (for 20%)
						sleepInterval = (long)(_intervalNeededTicks * (2 - k));
					}
				}
				else
				{
					sleepInterval = (long)_intervalNeededTicks;
				}
	
				// then reset the timer
				_ticksFromLastTime = 0;
				// and zero read counter
				_bytesReadFromLastTime = 0;
			}
			else
			{
				// No time has passed since the last call, so the counters are kept and the full
				// interval is slept.
				sleepInterval = (long)_intervalNeededTicks;
			}
			// get updated ticks marker
			_prevTime = DateTime.Now;

			// With no limit the interval is 0, so every branch yields 0 and the thread never
			// sleeps.
			if (sleepInterval > 0)
			{
				// sleepInterval is in ticks, so dividing by 10000 gives milliseconds for
				// Thread.Sleep. With 20,000,000 ticks that is 2000 ms.
				System.Threading.Thread.Sleep((int)(sleepInterval / 10000));
			}
		} 
	}
}
