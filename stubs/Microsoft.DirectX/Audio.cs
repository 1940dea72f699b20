// Stand-in for Managed DirectX (Microsoft.DirectX.DirectSound and .AudioVideoPlayback): buffers and
// Audio open their file, so a missing one throws, and keep Volume, Playing and the Ending event;
// nothing is heard.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
	public enum CooperativeLevel { Priority = 2 }
	[Flags] public enum BufferPlayFlags { Default = 0 }

	public class Device
	{
		public void SetCooperativeLevel(Control owner, CooperativeLevel level) {}
	}

	public class SecondaryBuffer
	{
		public int Volume;
		public bool Playing;

		public SecondaryBuffer(string fileName, Device device)
		{
			File.OpenRead(fileName).Dispose();
		}

		public void Play(int priority, BufferPlayFlags flags)
		{
			Playing = true;
		}
	}
}

namespace Microsoft.DirectX.AudioVideoPlayback
{
	public class Audio : IDisposable
	{
		public int Volume;
		public bool Playing;
		public event EventHandler Ending;

		public Audio(string fileName)
		{
			Open(fileName);
		}

		public void Open(string fileName)
		{
			File.OpenRead(fileName).Dispose();
			Playing = false;
		}

		public void Play()
		{
			Playing = true;
		}

		public void Stop()
		{
			Playing = false;
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
