/*
 * Tests the shared Map class with xUnit: XML and binary round trips, XML format errors, cell and
 * item queries, cell-to-world conversion, GDI drawing, and Direct3D rendering with a
 * TextureManager. Each test instance gets its own temporary directory, which the constructor
 * creates and Dispose deletes, and Write places test files there. SampleMap builds a fixed map,
 * and AssertSameMap compares two maps cell by cell. Parallel test runs are switched off for the
 * whole assembly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using PunkMan.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PunkMan.Tests
{
	public class SharedTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so each test instance writes to its
		/// own folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "punkman-" + Guid.NewGuid().ToString("N"));

		public SharedTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// The delete is recursive, so it also removes the textures subfolder made by the
			// Direct3D test.
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Returns the full path so the result can be passed straight to LoadXML.
		/// </summary>
		string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// A 3x2 map: the bottom row walkable, start (0,1), end (2,1), a rum beside the start,
		/// an absinth on a wall and a monster.
		/// </summary>
		static Map SampleMap()
		{
			Map map = new Map(3, 2);
			for(int x = 0; x < 3; x++)
			{
				map.Data[x, 1].Walkable = true;
				map.Data[x, 0].Index = 1;
			}
			// Clears cells (0,0) and (2,1) before placing entities.
			// MissingStartAndEndGiveTheEmptyPoint clears the same two corner cells on a new map.
			map.Data[0, 0].Entity = MapCell.EntityType.None;
			map.Data[2, 1].Entity = MapCell.EntityType.None;
			map.Data[0, 1].Entity = MapCell.EntityType.Start;
			map.Data[2, 1].Entity = MapCell.EntityType.End;
			map.Data[1, 1].Entity = MapCell.EntityType.Rum;
			map.Data[1, 0].Entity = MapCell.EntityType.Absinth;
			map.Data[2, 0].Entity = MapCell.EntityType.Monster;
			return map;
		}

		/// <summary>
		/// Sizes are compared first, so the loop's indices are valid for the actual map too.
		/// </summary>
		static void AssertSameMap(Map expected, Map actual)
		{
			Assert.Equal(expected.DataWidth, actual.DataWidth);
			Assert.Equal(expected.DataHeight, actual.DataHeight);
			for(int x = 0; x < expected.DataWidth; x++)
				for(int y = 0; y < expected.DataHeight; y++)
				{
					Assert.Equal(expected.Data[x, y].Walkable, actual.Data[x, y].Walkable);
					Assert.Equal(expected.Data[x, y].Index, actual.Data[x, y].Index);
					Assert.Equal(expected.Data[x, y].Entity, actual.Data[x, y].Entity);
				}
		}

		[Fact]
		public void XmlSaveAndLoadKeepTheMap()
		{
			Map map = SampleMap();
			string path = Path.Combine(dir, "map.xml");
			map.SaveXML(path);

			// The map starts as 1x1, so the check below shows that LoadXML takes its size from the
			// file.
			Map loaded = new Map(1, 1);
			loaded.LoadXML(path);
			AssertSameMap(map, loaded);
		}

		/// <summary>
		/// Cases in order: the root is not map; start has no y; x = 2 is out of range for width 2
		/// (valid values are 0 and 1); y = -1; a rum inside monsters; a cell with no walkable
		/// attribute.
		/// </summary>
		[Theory]
		[InlineData("<level width='2' height='2'/>", "Wrong map file format")]
		[InlineData("<map width='2' height='2'><playerinfo><start x='0'/></playerinfo></map>", "Attribute y in node start not found.")]
		[InlineData("<map width='2' height='2'><playerinfo><start x='2' y='0'/></playerinfo></map>", "Player start coordinates are out of map range.")]
		[InlineData("<map width='2' height='2'><playerinfo><end x='0' y='-1'/></playerinfo></map>", "Player end coordinates are out of map range.")]
		[InlineData("<map width='2' height='2'><monsters><rum x='0' y='0'/></monsters></map>", "Wrong map file format")]
		[InlineData("<map width='2' height='2'><cells><cell x='0' y='0' texture='1'/></cells></map>", "Attribute walkable in node cell not found.")]
		public void XmlFormatErrorsAreReported(string xml, string message)
		{
			Map map = new Map(1, 1);
			Map.FormatException e = Assert.Throws<Map.FormatException>(() => map.LoadXML(Write("bad.xml", xml)));
			Assert.Equal(message, e.Message);
		}

		[Fact]
		public void XmlCellsOmittedKeepDefaultsAndAnyNonZeroIsWalkable()
		{
			Map map = new Map(1, 1);
			// Only cell (1,0) is listed, so cell (0,0) keeps its default values. walkable='2' is
			// read as true.
			map.LoadXML(Write("cells.xml", "<map width='2' height='1'><cells><cell x='1' y='0' texture='3' walkable='2'/></cells></map>"));
			Assert.False(map.Data[0, 0].Walkable);
			Assert.Equal(MapCell.EntityType.None, map.Data[0, 0].Entity);
			Assert.True(map.Data[1, 0].Walkable);
			Assert.Equal(3, map.Data[1, 0].Index);
		}

		[Fact]
		public void BinarySaveAndLoadKeepTheMap()
		{
			Map map = SampleMap();
			string path = Path.Combine(dir, "map.bin");
			map.Save(path);

			Map loaded = new Map(1, 1);
			loaded.Load(path);
			AssertSameMap(map, loaded);
		}

		[Fact]
		public void QueriesFindStartEndBottlesAndMonsters()
		{
			Map map = SampleMap();
			Assert.Equal(new Point(0, 1), map.FindStartPoint());
			Assert.Equal(new Point(2, 1), map.FindEndPoint());
			// The absinth stands on a wall, so only the rum can be picked.
			Assert.Equal(1, map.PickableItemCount());
			Assert.True(map.HasItem());
			Assert.Equal(1u, map.MonsterCount());

			// The indexer returns the stored instance. Out-of-range reads give null, and the
			// out-of-range write on the next lines does not throw.
			Assert.Same(map.Data[1, 1], map[new Point(1, 1)]);
			Assert.Null(map[new Point(3, 0)]);
			Assert.Null(map[new Point(0, -1)]);
			MapCell outside = new MapCell(true);
			map[new Point(-1, 0)] = outside;
			map[new Point(0, 0)] = outside;
			Assert.Same(outside, map.Data[0, 0]);

			// With the rum gone, only the absinth on the wall is left, and HasItem ignores it too.
			map.Data[1, 1].Entity = MapCell.EntityType.None;
			Assert.False(map.HasItem());
		}

		[Fact]
		public void MissingStartAndEndGiveTheEmptyPoint()
		{
			Map map = new Map(2, 2);
			map.Data[0, 0].Entity = MapCell.EntityType.None;
			map.Data[1, 1].Entity = MapCell.EntityType.None;
			Assert.Equal(Map.EmptyPoint, map.FindStartPoint());
			Assert.Equal(Map.EmptyPoint, map.FindEndPoint());
		}

		[Fact]
		public void ConvertMapsCellsToWorldAndBack()
		{
			// Cell (3,1) maps to world (6,0,2): x and y are doubled into X and Z. Going back, 7.9
			// / 2 = 3.95 and 3.5 / 2 = 1.75 come down to 3 and 1, and Y = 5 plays no part.
			Vector3 v = Map.Convert(new Point(3, 1));
			Assert.Equal(6f, v.X);
			Assert.Equal(0f, v.Y);
			Assert.Equal(2f, v.Z);
			Assert.Equal(new Point(3, 1), Map.Convert(new Vector3(7.9f, 5, 3.5f)));
		}

		[Fact]
		public void RenderToGraphicsDrawsCellsAndGridAndSetCellsTakesOverCells()
		{
			ImageList images = new ImageList();
			images.ImageSize = new Size(8, 8);
			foreach(Color c in new[] { Color.Blue, Color.Yellow })
			{
				Bitmap b = new Bitmap(8, 8);
				using(Graphics g = Graphics.FromImage(b)) g.Clear(c);
				images.Images.Add(b);
			}
			// The array is [2,1]: column 0 is walkable with texture 0, and column 1 is a wall with
			// texture 1.
			MapCell[,] cells = { { new MapCell(true, 0) }, { new MapCell(false, 1) } };
			Map map = new Map(5, 5);
			map.SetCells(cells, 2, 1);
			Assert.Equal(2, map.DataWidth);
			Assert.Same(cells[1, 0], map.Data[1, 0]);

			using(Bitmap target = new Bitmap(16, 8))
			{
				using(Graphics g = Graphics.FromImage(target))
					map.RenderToGraphics(g, images, 8, 8);
				// Each cell fills 8x8 pixels with the image chosen by its Index, so pixel (4,4) is
				// blue and (12,4) is yellow. Pixel (8,4) on the cell boundary and (4,0) on the top
				// edge show black grid lines.
				Assert.Equal(Color.Blue.ToArgb(), target.GetPixel(4, 4).ToArgb());
				Assert.Equal(Color.Yellow.ToArgb(), target.GetPixel(12, 4).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(8, 4).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(4, 0).ToArgb());
			}
		}

		[Fact]
		public void GameMapLoadsTexturesAndRendersOnTheDevice()
		{
			string texDir = Path.Combine(dir, "textures");
			Directory.CreateDirectory(texDir);
			new Bitmap(4, 4).Save(Path.Combine(texDir, "a.png"));
			new Bitmap(4, 4).Save(Path.Combine(texDir, "b.png"));
			// texture.list names a file that does not exist, between two files that do.
			File.WriteAllText(Path.Combine(texDir, "texture.list"), "a.png\nmissing.png\nb.png\n");
			string mapPath = Path.Combine(dir, "level.xml");
			SampleMap().SaveXML(mapPath);

			using(Form form = new Form())
			{
				// Creates a hardware device with default present parameters, using an unshown form
				// as its window.
				Device dev = new Device(0, DeviceType.Hardware, form, CreateFlags.SoftwareVertexProcessing, new PresentParameters());
				TextureManager textures = new TextureManager(dev, texDir);
				// The missing file is skipped.
				Assert.Equal(2, textures.TextureList.Length);

				Map map = new Map(dev, textures, mapPath);
				Assert.Equal(new Point(2, 1), map.FindEndPoint());

				Matrix world = Matrix.Translation(1, 2, 3);
				dev.Transform.World = world;
				map.Render(0, 0, map.DataWidth - 1, map.DataHeight - 1);
				map.RenderCell(5, 2, 1);
				// Render and RenderCell must leave the world matrix as they found it.
				Assert.Equal(world, dev.Transform.World);

				// Reads the private vertexBuffer through reflection. Its 24 vertices are 6 faces
				// of 4 each.
				VertexBuffer vb = (VertexBuffer)typeof(Map).GetField("vertexBuffer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(map);
				CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0, 0);
				Assert.Equal(24, verts.Length);
				// Each face lies on the side of the 2x2x2 box its outward normal points to;
				// the first, the floor, at y = -1.
				for(int i = 0; i < 24; i++)
				{
					Vector3 p = verts[i].Position, n = verts[i].Normal;
					// A dot product of 1 puts the vertex on the face plane at distance 1 along its
					// normal. A squared length of 3 makes it a corner (±1,±1,±1). For example,
					// (1,-1,1) with normal (0,-1,0) gives 1 and 3.
					Assert.Equal(1f, p.X * n.X + p.Y * n.Y + p.Z * n.Z);
					Assert.Equal(3f, p.X * p.X + p.Y * p.Y + p.Z * p.Z);
				}
				// Vertex 0 starts the floor with a downward normal, and vertex 20 starts the sixth
				// face with an upward one.
				Assert.Equal(-1f, verts[0].Normal.Y);
				Assert.Equal(1f, verts[20].Normal.Y);
			}
		}
	}
}
