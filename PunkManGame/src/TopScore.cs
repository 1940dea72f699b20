/*
 * Keeps a hall-of-fame list of names and scores, highest first, saved to hall-of-fame.dat as name
 * and score pairs. The constructor seeds ten default entries, then replaces them from the file
 * when it exists. Show and ReadName each run a blocking loop of HandleEvents and Render until the
 * end flag is set. The capture flag switches HandleEvents between scrolling the list and typing a
 * name into capString, which Render also draws.
 */
using System;
using System.IO;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX;

namespace PunkMan.Game
{
	public class TopScore
	{
		#region Nested Types
		private class TopScoreItem
		{
			private string name;
			private int score;
			
			public string Name
			{
				get { return name; }
				set { name = value; }
			}

			public int Score
			{
				get { return score; }
				set { score = value; }
			}

			public TopScoreItem()
			{
				name = "PnK";
				score = 100;
			}

			public TopScoreItem(int score)
			{
				name = "PnK";
				this.score = score;
			}

			/// <summary>
			/// Writes the name as a length-prefixed string, then the score as four bytes; Load
			/// reads them back in the same order.
			/// </summary>
			public void Store(BinaryWriter writer)
			{
				writer.Write(name);
				writer.Write(score);
			}

			public void Load(BinaryReader reader)
			{
				name = reader.ReadString();
				score = reader.ReadInt32();
			}
		}
		#endregion

		ArrayList items = null;
		Microsoft.DirectX.Direct3D.Device dev;
		Microsoft.DirectX.Direct3D.Font font = null;
		Game owner;
		Microsoft.DirectX.DirectInput.Device keyboard;
		int active = 0;
		bool end = false;
		bool capture = false;
		int pos = 0;
		string capString = "";
		private string fileName;

		private void Load(string fileName)
		{
			if (items == null)
			{
				items = new ArrayList();
			}
			items.Clear();
			try
			{
				// Reads at most 250 entries. A file cut off mid-entry throws EndOfStreamException,
				// which is an IOException, and the table falls back to the defaults.
				using (BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open)))
				for (int i = 0; i < 250 && reader.BaseStream.Position < reader.BaseStream.Length; i++)
				{
					TopScoreItem item = new TopScoreItem();
					item.Load(reader);
					items.Add(item);
				}
				// An empty file gives the defaults too, so the table is never empty.
				if (items.Count == 0)
				{
					New();
				}
			}
			catch (IOException)
			{
				New();
			}
		}

		private void Save(string fileName)
		{
			try
			{
				// FileMode.Create truncates the old file; write errors are swallowed, and the
				// table then stays only in memory.
				using (BinaryWriter writer = new BinaryWriter(new FileStream(fileName, FileMode.Create)))
				for (int i = 0; i < items.Count; i++)
				{
					TopScoreItem item = (TopScoreItem)items[i];
					item.Store(writer);
				}
			}
			catch(IOException)
			{}
		}

		public  void Store()
		{
			Save(fileName);
		}

		private void New()
		{
			if (items == null)
			{
				items = new ArrayList();
			}
			items.Clear();
			for (int i = 0; i < 10; i++)
			{
				// The defaults run 2500, 2490 and so on down to 2410.
				items.Add(new TopScoreItem((250 - i) * 10));
			}
		}

		public TopScore(Game owner, Microsoft.DirectX.Direct3D.Device dev, Microsoft.DirectX.DirectInput.Device keyb)
		{
			this.owner = owner;
			this.dev = dev;
			this.keyboard = keyb;
			font = new Microsoft.DirectX.Direct3D.Font(dev, new System.Drawing.Font("Arial", 12.0F));

			New();
			fileName = Game.GetDataFilePath("hall-of-fame.dat");
			if (File.Exists(fileName))
			{
				Load(fileName);
			}
		}


		public void Put(string name, int score)
		{
			TopScoreItem item = new TopScoreItem();
			item.Name = name;
			item.Score = score;
			// Inserts before the first strictly lower score, so ties go after existing equal
			// entries: adding 2495 to the defaults lands at index 1. A score no higher than every
			// entry is not added.
			for (int i = 0; i < items.Count; i++)
			{
				if (score > ((TopScoreItem)items[i]).Score)
				{
					items.Insert(i, item);
					break;
				}
			}
		}
		
		private void Render()
		{
			if (dev == null)
			{
				return;
			}

			if (items == null)
			{
				return;
			}

			dev.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);
			dev.BeginScene();

			dev.Transform.World = Matrix.Identity;
			dev.RenderState.Lighting = false;
			dev.RenderState.ZBufferEnable = false;
			dev.Transform.World = Matrix.Identity;
			dev.Transform.View = Matrix.Identity;
			dev.Transform.Projection = Matrix.OrthoLH(owner.Width, owner.Height, 0.0f, 1.0f);

			int p = 0;
			// Fifty rows start at active and wrap modulo the count, so ten entries repeat five
			// times. C# remainders keep the dividend's sign, so -3 stays -3 and is then corrected
			// to 7.
			for(int i = active; i < active + 50; i++)
			{
				int n = i % items.Count;
				if (n < 0) n += items.Count;
				TopScoreItem item = (TopScoreItem)items[n];
				// The first row's offset scales with the window height (20 at a height of 600),
				// and rows stay 20 pixels apart.
				font.DrawText(null, 
					(n + 1) + ": " + item.Name, 
					new Rectangle(10, 20 * owner.Height / 600 + p * 20, 100, 100), 
					DrawTextFormat.Left, 
					System.Drawing.Color.LightGreen);

				font.DrawText(null,
					"" + item.Score,
					new Rectangle(400, 20 * owner.Height / 600 + p * 20, 100, 100), 
					DrawTextFormat.Right, 
					System.Drawing.Color.LightGreen);
								
				p++;
			}

			if (capture == true)
			{
				font.DrawText(null,
					"Enter Ya Name: " + capString,
					new Rectangle(0, 0, owner.Width, 100), 
					DrawTextFormat.Center,
					System.Drawing.Color.Red);
			}



			dev.EndScene();
			dev.Present();
		}

		private void HandleEvents()
		{
			// Busy-waits until Game.Time has advanced by 0.1, which paces keyboard polling.
			float then = Game.Time();
			do
			{
			}
			while(Game.Time() < then + 0.1f);

			KeyboardState k = keyboard.GetCurrentKeyboardState();
			if (capture == true)
			{
				// These ranges rely on DirectInput key codes following the keyboard rows: Q to P,
				// A to L and Z to M. A key still held on the next poll is added again.
				for (Key ky = Key.Q; ky <= Key.P; ky++)
				{
					if (k[ky])
					{
						capString = capString + ky.ToString();
						pos++;
					}
				}
				for (Key ky = Key.A; ky <= Key.L; ky++)
				{
					if (k[ky])
					{
						capString = capString + ky.ToString();
						pos++;
					}
				}
				for (Key ky = Key.Z; ky <= Key.M; ky++)
				{
					if (k[ky])
					{
						capString = capString + ky.ToString();
						pos++;
					}
				}
				if (k[Key.Return])
				{
					end = true;
				}
				if (k[Key.Delete] || k[Key.Back])
				{
					if (capString.Length > 0)
					{
						capString = capString.Remove(capString.Length - 1, 1);
					}
				}
			}
			else
			{
				if (k[Key.UpArrow])
				{
					active--;
				}
				else if (k[Key.DownArrow])
				{
					active++;
				}
				else if (k[Key.Escape])
				{
					end = true;
				}
				// Once active is more than 100 past either end, it is shifted by one list length
				// so it stays bounded.
				if (active < - 100)
				{
					active += items.Count;
				}
				if (active > items.Count + 100)
				{
					active -= items.Count;
				}

			}
		}

		public void Show()
		{
			end = false;
			capture = false;
			while(end == false)
			{
				HandleEvents();
				Render();
				float then = Game.Time();
				do
				{}
				while(then + 0.01 > Game.Time());
			}
		}

		public int MinScore()
		{
			if (items == null || items.Count <= 0)
			{
				return 0;
			}
			// The last entry is the lowest as long as the list stays in Put's descending order.
			return ((TopScoreItem)items[items.Count - 1]).Score;
		}

		/// <summary>
		/// Returns whatever was typed when Return was pressed, which may be empty.
		/// </summary>
		public string ReadName()
		{
			end = false;
			capString = "";
			capture = true;
			while(end == false)
			{
				HandleEvents();
				Render();
				float then = Game.Time();
				do
				{}
				while(then + 0.075 > Game.Time());
			}
			capture = false;
			return capString;
		}
	}
}
