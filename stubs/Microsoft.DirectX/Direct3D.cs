// Stand-in for Managed DirectX (Microsoft.DirectX.Direct3D): no 3D is drawn. A Device keeps the
// window it was made for and the vertex buffer last set as its stream source; Clear, Font.DrawText and Present show the clear colour and the texts on
// it through System.Drawing. Meshes, textures and primitives draw nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
	public enum DeviceType { Hardware = 1 }
	[Flags] public enum CreateFlags { SoftwareVertexProcessing = 32 }
	public enum DepthFormat { D16 = 80 }
	public enum Format { Unknown = 0 }
	public enum SwapEffect { Discard = 1 }
	[Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
	public enum PrimitiveType { TriangleStrip = 5 }
	[Flags] public enum Usage { WriteOnly = 8 }
	public enum Pool { Default = 0 }
	public enum Cull { None = 1 }
	public enum LightType { Directional = 3 }
	public enum TextureOperation { SelectArg1 = 2, Modulate = 4 }
	public enum TextureArgument { Diffuse = 0, TextureColor = 2 }
	public enum TextureFilter { Linear = 2 }
	public enum Blend { SourceAlpha = 5, InvSourceAlpha = 6 }
	[Flags] public enum MeshFlags { Managed = 0x220 }
	[Flags] public enum VertexFormats { Position = 2, Normal = 16, Texture1 = 256 }
	[Flags] public enum DrawTextFormat { None = 0, Left = 0, Center = 1, Right = 2 }

	public class PresentParameters
	{
		public bool EnableAutoDepthStencil;
		public DepthFormat AutoDepthStencilFormat;
		public Format BackBufferFormat;
		public bool Windowed;
		public SwapEffect SwapEffect;
	}

	public struct Material
	{
		public Color Diffuse;
		public Color Ambient;
	}

	public struct ExtendedMaterial
	{
		public Material Material3D;
		public string TextureFilename;
	}

	public class Light
	{
		public LightType Type;
		public Color Diffuse, Specular;
		public Vector3 Position, Direction;
		public bool Enabled;
	}

	public class RenderStates
	{
		public Cull CullMode;
		public bool ZBufferEnable, Lighting, AlphaBlendEnable;
		public Color Ambient;
		public Blend SourceBlend, DestinationBlend;
	}

	public class TextureStage
	{
		public TextureOperation ColorOperation, AlphaOperation;
		public TextureArgument ColorArgument1, ColorArgument2;
	}

	public class TextureStates
	{
		readonly TextureStage[] stages = { new TextureStage(), new TextureStage() };
		public TextureStage this[int stage] { get { return stages[stage]; } }
	}

	public class SamplerStage
	{
		public TextureFilter MagFilter, MinFilter;
	}

	public class SamplerStates
	{
		readonly SamplerStage[] stages = { new SamplerStage(), new SamplerStage() };
		public SamplerStage this[int stage] { get { return stages[stage]; } }
	}

	public class Transforms
	{
		public Matrix World = Matrix.Identity, View = Matrix.Identity, Projection = Matrix.Identity;
	}

	public class Device : IDisposable
	{
		readonly Control window;
		Color clearColor = Color.Black;
		readonly List<DrawnText> texts = new List<DrawnText>();
		VertexBuffer streamSource;

		struct DrawnText
		{
			public System.Drawing.Font Font;
			public string Text;
			public Rectangle Rect;
			public DrawTextFormat Format;
			public Color Color;
		}

		public event EventHandler DeviceReset;
		public Material Material;
		public readonly Light[] Lights = { new Light(), new Light(), new Light(), new Light() };
		public readonly RenderStates RenderState = new RenderStates();
		public readonly TextureStates TextureState = new TextureStates();
		public readonly SamplerStates SamplerState = new SamplerStates();
		public readonly Transforms Transform = new Transforms();
		public VertexFormats VertexFormat;

		/// <summary>
		/// Only the window is kept. The adapter, device type, flags and present parameters are
		/// ignored, so creation cannot fail here, whereas Direct3D can throw when no device can be
		/// made for them.
		/// </summary>
		public Device(int adapter, DeviceType type, Control renderWindow, CreateFlags flags, params PresentParameters[] presentParameters)
		{
			window = renderWindow;
		}

		/// <summary>
		/// Only a Target clear has an effect: it records the colour and drops the queued texts. The
		/// z value, the stencil value and a ZBuffer-only clear are ignored here, while Direct3D
		/// clears its depth buffer too.
		/// </summary>
		public void Clear(ClearFlags flags, Color color, float z, int stencil)
		{
			if((flags & ClearFlags.Target) != 0)
			{
				clearColor = color;
				texts.Clear();
			}
		}

		public void BeginScene() {}
		public void EndScene() {}
		public void SetStreamSource(int stream, VertexBuffer buffer, int offset) { streamSource = buffer; }
		public void DrawPrimitives(PrimitiveType type, int startVertex, int count) {}
		public void SetTexture(int stage, Texture texture) {}

		internal void AddText(System.Drawing.Font font, string text, Rectangle rect, DrawTextFormat format, Color color)
		{
			DrawnText t = new DrawnText();
			t.Font = font; t.Text = text; t.Rect = rect; t.Format = format; t.Color = color;
			texts.Add(t);
		}

		/// <summary>
		/// Paints the frame, the clear colour and the texts drawn since the last Clear, on the
		/// window.
		/// </summary>
		public void Present()
		{
			if(window == null || window.IsDisposed || !window.IsHandleCreated)
				return;
			Size size = window.ClientSize;
			if(size.Width <= 0 || size.Height <= 0)
				return;
			using(Bitmap frame = new Bitmap(size.Width, size.Height))
			{
				using(Graphics g = Graphics.FromImage(frame))
				{
					g.Clear(clearColor);
					foreach(DrawnText t in texts)
					{
						using(StringFormat sf = new StringFormat())
						using(Brush brush = new SolidBrush(t.Color))
						{
							sf.Alignment = (t.Format & DrawTextFormat.Center) != 0 ? StringAlignment.Center :
								(t.Format & DrawTextFormat.Right) != 0 ? StringAlignment.Far : StringAlignment.Near;
							g.DrawString(t.Text, t.Font, brush, t.Rect, sf);
						}
					}
				}
				using(Graphics wg = window.CreateGraphics())
					wg.DrawImageUnscaled(frame, 0, 0);
			}
		}

		public void Dispose() {}
	}

	public class Font
	{
		readonly Device dev;
		readonly System.Drawing.Font font;

		public Font(Device dev, System.Drawing.Font font)
		{
			this.dev = dev;
			this.font = font;
		}

		public void DrawText(object sprite, string text, Rectangle rect, DrawTextFormat format, Color color)
		{
			// The text is only queued on the device and appears at the next Present, whereas
			// Direct3D draws it at once. The sprite argument is ignored.
			dev.AddText(font, text, rect, format, color);
		}
	}

	public class CustomVertex
	{
		public struct PositionNormalTextured
		{
			public Vector3 Position;
			public Vector3 Normal;
			public float Tu, Tv;
			public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
		}
	}

	public class VertexBuffer
	{
		readonly Array vertices;

		public event EventHandler Created;

		public VertexBuffer(Type vertexType, int numVerts, Device device, Usage usage, VertexFormats format, Pool pool)
		{
			vertices = Array.CreateInstance(vertexType, numVerts);
		}

		/// <summary>
		/// Gives the buffer's vertices; offset and size 0 lock the whole buffer, the only lock the
		/// game takes.
		/// </summary>
		public Array Lock(int offset, int size)
		{
			return vertices;
		}

		public void Unlock() {}
	}

	public class Texture : IDisposable
	{
		internal Texture() {}

		public void Dispose() {}
	}

	public static class TextureLoader
	{
		/// <summary>
		/// Opens the file, so a missing one throws as a loader would; the texture draws nothing.
		/// </summary>
		public static Texture FromFile(Device device, string fileName)
		{
			File.OpenRead(fileName).Dispose();
			return new Texture();
		}
	}

	public class Mesh : IDisposable
	{
		Mesh() {}

		/// <summary>
		/// Opens the file and gives one material without a texture.
		/// </summary>
		public static Mesh FromFile(string fileName, MeshFlags flags, Device device, out ExtendedMaterial[] materials)
		{
			File.OpenRead(fileName).Dispose();
			ExtendedMaterial material = new ExtendedMaterial();
			// Diffuse and ambient are both white whatever the file holds, whereas Direct3D reads
			// the materials from the mesh file.
			material.Material3D.Diffuse = material.Material3D.Ambient = Color.White;
			materials = new ExtendedMaterial[] { material };
			return new Mesh();
		}

		public void DrawSubset(int subset) {}
		public void Dispose() {}
	}
}
