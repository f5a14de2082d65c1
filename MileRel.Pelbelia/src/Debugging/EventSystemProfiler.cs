/*
 * Exercises the event system with small self-checking tests and a timing loop, logging Success or
 * Failed for each. Start runs only UnitTest3, after getting or adding the EventHandler and
 * creating the MemoryWatch. Each test connects handlers to this GameObject, dispatches events and
 * passes its checks to PrintResult. PrintResult logs the result and then calls ClearEvents, so the
 * flags, the call count and the connections start fresh for the next test.
 */
using MileRel.Extensions.Component;
using MileRel.Extensions.GameObject;
using MileRel.Pelbelia.UEATResources;
using System.Collections;
using UnityEngine;
using UnityEngine.Profiling;

namespace MileRel.Pelbelia.Debugging
{
	public class EventSystemProfiler : MonoBehaviour
	{
		public Events TestEvent = "DefaultEvent";
		private string Event1 = "Event1";
		private string Event2 = "Event2";
		private string Event3 = "Event3";
		private EventHandler Events;
		private MemoryWatch Watch;

		private bool Event1Triggered = false;
		private bool Event2Triggered = false;
		private bool Event3Triggered = false;

		private int Calls = 0;

		private void ClearEvents()
		{
			Event1Triggered = false;
			Event2Triggered = false;
			Event3Triggered = false;

			EventSystem.EventDisconnect(gameObject, Event1, this);
			EventSystem.EventDisconnect(gameObject, Event2, this);
			EventSystem.EventDisconnect(gameObject, Event3, this);
			Calls = 0;
		}

		void Start()
		{
			Events = this.GetOrAddComponent<EventHandler>();
			Watch = new MemoryWatch();
			UnitTest3();
		}

		private long GetMem()
		{
			return Profiler.GetRuntimeMemorySizeLong(Events);
		}


		void OnEvent1(EventData data)
		{
			Calls++;
			Event1Triggered = true;
			Debug.Log("Event1 Recieved!");
		}

		void OnEvent2(EventData data)
		{
			Calls++;
			Event2Triggered = true;
			Debug.Log("Event2 Recieved!");
		}

		void OnEvent3(EventData data)
		{
			Calls++;
			Event3Triggered = true;
			Debug.Log("Event3 Recieved!");
		}

		void UnitTest1()
		{
			EventSystem.Connect(gameObject, Event1, OnEvent1);
			EventSystem.Connect(gameObject, Event2, OnEvent2);
			EventSystem.Connect(gameObject, Event3, OnEvent3);

			EventSystem.DispatchEvent(gameObject, Event1);
			EventSystem.DispatchEvent(gameObject, Event2);
			EventSystem.DispatchEvent(gameObject, Event3);

			PrintResult(1, Event1Triggered, Event2Triggered, Event3Triggered);
		}
		/// <summary>
		/// Removes itself from Event1 while Event1 is being dispatched. UnitTest2 connects it
		/// twice, and the test passes only if handlers connected after it, such as OnEvent3, still
		/// run.
		/// </summary>
		void OnEvent2Disconnect(EventData data)
		{
			EventSystem.Disconnect(gameObject, Event1, OnEvent2Disconnect);
			Event2Triggered = true;
			Debug.Log("Event2 Recieved!");
		}
		void UnitTest2()
		{
			EventSystem.Connect(gameObject, Event1, OnEvent1);
			EventSystem.Connect(gameObject, Event1, OnEvent2Disconnect);
			EventSystem.Connect(gameObject, Event1, OnEvent2Disconnect);
			EventSystem.Connect(gameObject, Event1, OnEvent3);

			EventSystem.DispatchEvent(gameObject, Event1);

			PrintResult(2, Event1Triggered, Event2Triggered, Event3Triggered);
		}

		void UnitTest3()
		{
			// The handler lives on a separate object, so this test checks whether an event
			// dispatched on this GameObject reaches a component elsewhere, counting log messages
			// instead of flags.
			GameObject go = new GameObject("EventTestObj", typeof(EventHandler), typeof(MileRel.OnEvent.DebugMessageOnEvent));
			MileRel.OnEvent.DebugMessageOnEvent debugMessage = go.GetComponent<MileRel.OnEvent.DebugMessageOnEvent>();
			EventSystem.Connect(gameObject, Event1, debugMessage.OnEventFunc);

			Application.logMessageReceived += CountCall;
			StringEvent evt = new StringEvent("Event1 recieved on other object!");
			EventSystem.DispatchEvent(gameObject, Event1, evt);
			go.Destroy();
			StartCoroutine(UnitTest3Part2(evt));
			// Calls is read before the coroutine's second dispatch, which waits past this frame
			// and runs after go.Destroy() was called, so only the first dispatch is counted. The
			// Calls == 1 argument is also evaluated before PrintResult logs its own line.
			PrintResult(3, Calls == 1);
			Application.logMessageReceived -= CountCall;
		}

		void CountCall(string condition, string stackTrace, LogType type)
		{
			Calls++;
		}

		IEnumerator UnitTest3Part2(StringEvent message)
		{
			yield return new WaitForSeconds(.001f);
			EventSystem.DispatchEvent(gameObject, Event1, message);
			yield return true;
		}

		/// <summary>
		/// Reports Success only when every output is true; with no outputs at all it also reports
		/// Success.
		/// </summary>
		void PrintResult(int testNum, params bool[] testOutputs)
		{
			string result = "Success";
			foreach (bool testOutput in testOutputs)
			{
				if (!testOutput)
				{
					result = "Failed";
					break;
				}
			}
			Debug.Log($"UnitTest{testNum}: {result}");
			ClearEvents();
		}

		/// <summary>
		/// Measures time and allocation across repeated UnitTest2 runs, which include their
		/// Debug.Log calls and ClearEvents.
		/// </summary>
		void SpeedTest1(int iterCount = 40)
		{
			Watch.Start();
			for (int i = 0; i < iterCount; i++)
			{
				UnitTest2();
			}
			Watch.Stop();
			PrintWatch(1);
		}

		void PrintWatch(int testNum)
		{
			Debug.Log($"SpeedTest{testNum} took {Watch.ElapsedMilliseconds}ms and allocated {Watch.AllocatedBytes}bytes.");
			Watch.Reset();
		}
	}
}
