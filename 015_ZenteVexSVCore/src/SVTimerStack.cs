using System.Collections;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Describe the entire tree of SVTimers
	/// </summary>
	public class SVTimerStack
	{
		private SVTimer rootTimer;
		private Stack stack = new Stack();

		public SVTimerStack()
		{
			// Pushes null as a bottom sentinel, so Peek never fails on an empty stack.
			stack.Push(rootTimer);
		}

		public void Push(SVTimer theTimer)
		{
			// The first SVTimer becomes the root.
			if (rootTimer == null)
			{
				// Only the first timer becomes the root. Later timers after the root is popped
				// become children of whatever is on top of the stack.
				rootTimer = theTimer;
			}
				// SVTimers that are added after the root are children of whatever
				// SVTimer is at the front of the stack.
			else
			{
				SVTimer t = (SVTimer)stack.Peek();
				if (t != null)
				{
					t.AddChild(theTimer);
				}
			}
			stack.Push(theTimer);
		}

		public SVTimer Pop()
		{
			return (SVTimer)stack.Pop();
		}

		public SVTimer RootTimer
		{
			get
			{
				return rootTimer;
			}
		}
	}
}
