using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PunkMan.Tests
{
	/// <summary>
	/// Runs the tests' Windows Forms work on one thread, as the programs do, and answers the modal
	/// dialogs that an action opens, in turn, so that none can hang a test.
	/// </summary>
	static class Dialogs
	{
		static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

		static Dialogs()
		{
			Thread thread = new Thread(() => { foreach(Action a in work.GetConsumingEnumerable()) a(); });
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <summary>
		/// Starts the work on the UI thread and gives its result, or its exception, when done.
		/// </summary>
		public static Task<T> StartOnUiThread<T>(Func<T> func)
		{
			TaskCompletionSource<T> done = new TaskCompletionSource<T>();
			work.Add(() =>
			{
				try { done.SetResult(func()); }
				catch(Exception e) { done.SetException(e); }
			});
			return done.Task;
		}

		public static T OnUiThread<T>(Func<T> func)
		{
			return StartOnUiThread(func).GetAwaiter().GetResult();
		}

		public static void OnUiThread(Action action)
		{
			OnUiThread(() => { action(); return 0; });
		}

		public static void Answering(Action action, params Action<Form>[] answers)
		{
			Queue<Action<Form>> left = new Queue<Action<Form>>(answers);
			int unexpected = 0;
			Form answered = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += (s, e) =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
				if(dialog == null || dialog == answered)
					return;
				answered = dialog;
				if(left.Count > 0)
					left.Dequeue()(dialog);
				else
				{
					unexpected++;
					dialog.DialogResult = DialogResult.Cancel;
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Stop();
				timer.Dispose();
			}
			Assert.Equal(0, unexpected);
			Assert.Empty(left);
		}

		/// <summary>
		/// Answers a message box.
		/// </summary>
		public static Action<Form> Reply(DialogResult result)
		{
			return f => f.DialogResult = result;
		}

		/// <summary>
		/// Presses a dialog's button, such as a file dialog's Open or Save.
		/// </summary>
		public static Action<Form> Press(string button)
		{
			return f => Find(f, button).PerformClick();
		}

		static Button Find(Control parent, string text)
		{
			foreach(Control c in parent.Controls)
			{
				if(c is Button && c.Text.Replace("&", "") == text)
					return (Button)c;
				Button inner = Find(c, text);
				if(inner != null)
					return inner;
			}
			return null;
		}
	}
}
