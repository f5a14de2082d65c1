using System;
using System.Diagnostics;
using UnityEngine.Profiling;

namespace MileRel.Pelbelia.Debugging
{
	/// <summary>
	/// Provides a set of methods and properties that you can use to
	/// accurately measure elapsed time and memory use.
	/// </summary>
	public class MemoryWatch
	{
		/// <summary>
		/// Decimal steps of 1000, not 1024, so 2,500,000 bytes reads as 2.5 megabytes.
		/// </summary>
		private const double MetricStep = 1000d;

		private Stopwatch Watch = new Stopwatch();
		private long StartingMem;
		private long EndingMem;

		private readonly Func<long> MemoryFunction;

		/// <summary>
		/// Gets the frequency of the timer as the number of ticks
		/// per second. This field is read-only.
		/// </summary>
		/// <value>The frequency.</value>
		public static long Frequency
		{
			get { return Stopwatch.Frequency; }
		}

		/// <summary>
		/// Indicates whether the timer is based on a high-resolution
		/// performance counter. This field is read-only.
		/// </summary>
		/// <value><c>true</c> if this instance is high resolution; otherwise, <c>false</c>.</value>
		public static bool IsHighResolution
		{
			get { return Stopwatch.IsHighResolution; }
		}

		/// <value>
		/// Gets the total elapsed time measured by the current instance.
		/// </value>
		public TimeSpan Elapsed
		{
			get { return Watch.Elapsed; }
		}

		/// <summary>
		/// Gets the total elapsed time measured by the current instance,
		/// in seconds.
		/// </summary>
		/// <value>The elapsed seconds.</value>
		public double ElapsedSeconds
		{
			// Built from whole milliseconds, so it has millisecond resolution; 1234 ms gives
			// 1.234.
			get { return Watch.ElapsedMilliseconds / MetricStep; }
		}

		/// <summary>
		/// Gets the total elapsed time measured by the current instance,
		/// in milliseconds.
		/// </summary>
		/// <value>The elapsed milliseconds.</value>
		public long ElapsedMilliseconds
		{
			get { return Watch.ElapsedMilliseconds; }
		}

		/// <summary>
		/// Gets the total elapsed time measured by the current instance,
		/// in timer ticks.
		/// </summary>
		/// <value>The elapsed ticks.</value>
		public long ElapsedTicks
		{
			get { return Watch.ElapsedTicks; }
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="Stopwatch"/> timer
		/// is running.
		/// </summary>
		/// <value><c>true</c> if this instance is running; otherwise, <c>false</c>.</value>
		public bool IsRunning
		{
			get { return Watch.IsRunning; }
		}

		/// <summary>
		/// Gets the current number of ticks in the timer mechanism.
		/// </summary>
		/// <returns>A long integer representing the tick counter value
		/// of the underlying timer mechanism.</returns>
		public static long GetTimestamp()
		{
			return Stopwatch.GetTimestamp();
		}

		/// <summary>
		/// Initializes a new <see cref="MemoryWatch"/> instance and stars
		/// measuring elapsed time and memory use.
		/// </summary>
		/// <returns>The new instance.</returns>
		public static MemoryWatch StartNew()
		{
			var w = new MemoryWatch();
			w.Start();
			return w;
		}

		public double AllocatedGigabytes
		{
			get { return AllocatedMegabytes / MetricStep; }
		}

		public double AllocatedMegabytes
		{
			get { return AllocatedKilobytes / MetricStep; }
		}

		public double AllocatedKilobytes
		{
			get { return AllocatedBytes / MetricStep; }
		}

		/// <summary>
		/// While running this is live usage minus the start value; once stopped it is frozen at the
		/// Stop value. It can be negative if memory drops.
		/// </summary>
		public long AllocatedBytes
		{
			get
			{
				if (IsRunning)
				{
					return GetCurrentMem() - StartingMem;
				}
				else
				{
					return EndingMem - StartingMem;
				}
			}
		}

		/// <summary>
		/// Defaults to Unity's total allocated memory, so the result includes every allocation in
		/// the process, not just the code being measured.
		/// </summary>
		public MemoryWatch() 
		{
			MemoryFunction = Profiler.GetTotalAllocatedMemoryLong;
		}

		public MemoryWatch(Func<long> memFunc)
		{
			MemoryFunction = memFunc;
		}

		/// <summary>
		/// Starts, or resumes, measuring elapsed time and memory use for 
		/// an interval.
		/// </summary>
		/// <remarks>Call this method either to start measuring elapsed time and memory
		/// use for the first time, or to resume measuring elapsed_time after
		/// a previous call to the <see cref="MemoryWatch.Stop()"/> method. Starting
		/// a stopwatch that is already running has no effect.</remarks>
		public void Start()
		{
			// Each Start takes a new memory baseline, so after Stop and Start again the memory
			// count covers only the latest interval, while time keeps adding up.
			Watch.Start();
			StartingMem = GetCurrentMem();
		}

		/// <summary>
		/// Stops time interval measurement, resets the elapsed time to zero,
		/// and resets the memory count to 0..
		/// </summary>
		public void Reset()
		{
			// Both ends are set to the current memory, so AllocatedBytes reads 0 after a reset.
			Watch.Reset();
			StartingMem = GetCurrentMem();
			EndingMem = GetCurrentMem();
		}

		/// <summary>
		/// Stops measuring elapsed time memory use for an interval.
		/// </summary>
		/// <remarks>Call the <see cref="MemoryWatch.Start()"/> method to start or resume measuring elapsed
		/// time and memory use.</remarks>
		public void Stop()
		{
			Watch.Stop();
			EndingMem = GetCurrentMem();
		}

		private long GetCurrentMem()
		{
			return MemoryFunction.Invoke();
		}
	}
}
