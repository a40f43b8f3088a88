using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Web.Caching;
using ObdeDex.Component;

namespace ObdeDex.Blog.Task
{
	/// <summary>
	/// Processor is called for task management.
	/// </summary>
	public class Processor
	{
		#region Task

		/// <summary>
		/// Runs tasks on one background thread. Pending tasks are loaded on Start and saved on
		/// Stop.
		/// </summary>
		private sealed class Worker
		{
			private Thread worker;
			private Queue<TaskBase> queue;
			private bool working = false;

			public Worker()
			{
			}

			/// <summary>
			/// Start the working thread.
			/// </summary>
			public void Start()
			{
				if (!working)
				{
					working = true;

					//load the tasks which hasn't done yet.
					queue = Serialization.Deserialize();

					//start a background thread.
					worker = new Thread(WorkerHandler);
					// A background thread does not keep the process alive.
					worker.IsBackground = true;
					worker.Priority = ThreadPriority.BelowNormal;
					worker.Start();
				}
			}

			/// <summary>
			/// Stop the working thread.
			/// </summary>
			public void Stop()
			{
				if (working)
				{
					working = false;
					// Waits for the loop to exit (after draining the queue), then persists what
					// remains.
					worker.Join();
					Serialization.Serialize(queue);
				}
			}

			/// <summary>
			/// Assign one task to the queue. 
			/// </summary>
			/// <param name="task"></param>
			/// <returns>number of tasks in the queue.</returns>
			public int Assign(TaskBase task)
			{
				Start();
				lock (queue)
				{
					queue.Enqueue(task);
					return queue.Count;
				}
			}

			~Worker()
			{
				Stop();
			}
			
			private void WorkerHandler()
			{
				while (working)
				{
					while (queue.Count > 0)
					{
						TaskBase task;
						// Only Dequeue is locked. Count is read outside the lock.
						lock (queue)
						{
							task = queue.Dequeue();
						}
						try
						{
							// A failing task is dropped and the loop goes on.
							task.Execute();
						}
						catch
						{
						}
					}
					// Polls the queue every 100 ms.
					Thread.Sleep(100);
				}
			}
		}
		#endregion
		private static Worker worker;
		private static readonly object sync = new object();

		/// <summary>
		/// Assign one task to the queue. 
		/// </summary>
		/// <param name="task"></param>
		/// <returns></returns>
		public static int Assign(TaskBase task)
		{
			// The lock guarantees one Worker per process.
			lock (sync)
			{
				if (worker == null)
				{
					worker = new Worker();
					worker.Start();
				}
				return worker.Assign(task);
			}
		}

		/// <summary>
		/// worker stays non-null, and a later Assign restarts it through Start.
		/// </summary>
		public static void Stop()
		{
			lock (sync)
			{
				if (worker != null)
				{
					worker.Stop();
				}
			}
		}
	}
}
