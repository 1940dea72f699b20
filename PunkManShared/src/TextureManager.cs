/*
 * Loads the textures named one per line in texture.list inside the given folder, skipping names
 * with no file, and Activate binds one to stage 0, modulated by vertex colour. An index is the
 * file's position among those that exist: if the second name is missing, the third file becomes
 * index 1.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace PunkMan.Shared
{
	public class TextureManager
	{
		public TextureManager(Device dev, String path)
		{
			this.dev = dev;

			ArrayList list = new ArrayList();

			using(StreamReader sr = new StreamReader(new FileStream(path + "\\texture.list", FileMode.Open)))
			while(sr.Peek() > 0)
			{
				String fileName = path + "\\" + sr.ReadLine();
				if(!File.Exists(fileName))
					continue;

				list.Add(TextureLoader.FromFile(dev, fileName));
			}

			textureList = new Texture[list.Count];
			for(int i = 0; i < list.Count; i++)
				textureList[i] = (Texture)list[i];
		}

		public void Activate(int texNo)
		{
			// Out-of-range numbers leave the previously bound texture in place.
			if(texNo < 0 || texNo >= textureList.Length)
				return;

			dev.SetTexture(0, textureList[texNo]);

			dev.TextureState[0].ColorOperation = TextureOperation.Modulate;
			dev.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
			dev.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
			dev.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
		}

		public Texture[] TextureList
		{
			get
			{
				return textureList;
			}
		}

		private Device dev;
		private Texture[] textureList;
	}
}
