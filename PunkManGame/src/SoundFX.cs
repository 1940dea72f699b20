/*
 * Plays short sound effects through DirectSound. The constructor loads one secondary buffer per
 * SFX value below None, pairing sfxFiles by index, so the file list must follow the enum's order.
 * A file that fails to load, or a missing array entry, leaves a null slot that Play(SFX) skips
 * silently. Play(string) instead builds a new buffer from a path on each call.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;

namespace PunkMan.Game
{
	public class SoundFX
	{
		public enum SFX
		{
			Rum,
			Absinth,
			Killed,
			Killing,
			Blinker,
			None,
		};

		Microsoft.DirectX.DirectSound.Device dev;
		Microsoft.DirectX.DirectSound.SecondaryBuffer[] fxs; 
		public SoundFX(Game owner, string dir, string[] sfxFiles)
		{
			dev = new Microsoft.DirectX.DirectSound.Device();
			// The Game instance is passed as the window DirectSound ties its focus to.
			dev.SetCooperativeLevel(owner, Microsoft.DirectX.DirectSound.CooperativeLevel.Priority);
			fxs = new Microsoft.DirectX.DirectSound.SecondaryBuffer[(int)SFX.None];
			for (int i = 0; i < (int)SFX.None; i++)
			{
				try
				{
					fxs[i] = new Microsoft.DirectX.DirectSound.SecondaryBuffer(dir + "\\" + sfxFiles[i], dev);
				}
				catch(Exception)
				{
					fxs[i] = null;
				}
			}
		}

		public int Volume
		{
			// The setter gives every loaded slot the same volume, so the first loaded one is read.
			get
			{
				for(int i = 0; i < fxs.Length; i++)
					if (fxs[i] != null)
						return fxs[i].Volume;
				// With nothing loaded, the volume reads as 0.
				return 0;
			}
			set
			{
				for(int i = 0; i < fxs.Length; i++)
					if (fxs[i] != null)
						fxs[i].Volume = value;
			}
		}

		public void Play(string path)
		{
			Microsoft.DirectX.DirectSound.SecondaryBuffer sample;

			sample = new Microsoft.DirectX.DirectSound.SecondaryBuffer(path, dev);
			sample.Play(0, Microsoft.DirectX.DirectSound.BufferPlayFlags.Default);
		}

		public void Play(SFX effect)
		{
			if (effect == SFX.None)
			{
				return;
			}
			if (fxs[(int)effect] == null)
			{
				return;
			}
			fxs[(int)effect].Volume = Volume;		
			fxs[(int)effect].Play(0, Microsoft.DirectX.DirectSound.BufferPlayFlags.Default);
		}
	}
}
