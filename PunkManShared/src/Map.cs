/*
 * Keeps a grid of cells, each with a walkable flag, a texture number and one entity kind, and
 * moves it between memory, a raw binary file and an XML file. It also draws the grid with Direct3D
 * as 2-unit boxes, or as a tile image for the editor. The grid, dataWidth and dataHeight are
 * shared by every method and must agree. The Device constructor builds the box vertex buffer and
 * loads XML. The width/height constructor leaves the device and texture manager null, so only the
 * loading, saving, query and editor methods fit such a map.
 */
using System;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using CustomVertex = Microsoft.DirectX.Direct3D.CustomVertex;

namespace PunkMan.Shared
{
	public class MapCell
	{
		/// <summary>
		/// Texture number: passed to TextureManager.Activate when drawing 3D and used as the image
		/// index in RenderToGraphics.
		/// </summary>
		int index;
		bool walkable;
		EntityType entity;

		public bool Walkable
		{
			get
			{
				return walkable;
			}
			set
			{
				walkable = value;
			}
		}

		public int Index
		{
			get
			{
				return index;
			}
			set
			{
				index = value;
			}
		}

		public EntityType Entity
		{
			get
			{
				return entity;
			}
			set
			{
				entity = value;
			}
		}

		/// <summary>
		/// Save writes these values as int and Load casts them back, so renumbering them changes
		/// what existing binary files mean; None marks a cell with no entity.
		/// </summary>
		public enum EntityType
		{
			Start = 0,
			End = 1,
			Monster = 2,
			Rum = 3,
			Absinth = 4,
			None = int.MaxValue
		}

		/// <summary>
		/// Blocked, texture 0, no entity; LoadXML leaves every cell it never names in this state.
		/// </summary>
		public MapCell()
		{
			index = 0;
			walkable = false;
			entity = EntityType.None;
		}

		public MapCell(bool walkable)
		{
			this.walkable = walkable;
			index = 0;
			entity = EntityType.None;
		}

		public MapCell(bool walkable, int index)
		{
			this.walkable = walkable;
			this.index = index;
			entity = EntityType.None;
		}
	}

	public partial class Map
	{
		public Map(Device dev, TextureManager mgr, String levelPath)
		{
			texMgr = mgr;
			this.dev = dev;

			// 4 * 6 = 24 vertices, four per face. The Created handler refills the buffer whenever
			// it is re-created, and the direct call fills it the first time.
			vertexBuffer = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 4 * 6, dev, Usage.WriteOnly, CustomVertex.PositionNormalTextured.Format, Pool.Default);
			vertexBuffer.Created += new EventHandler(this.OnCreateBuffer);
			this.OnCreateBuffer(vertexBuffer, null);

			LoadXML(levelPath);
		}

		/// <summary>
		/// Every cell starts blocked with texture 0, with Start in the top-left corner and End in
		/// the bottom-right. On a 1x1 map the second assignment overwrites the first, leaving only
		/// End; a zero size throws on data[0, 0].
		/// </summary>
		public Map(int width, int height)
		{
			dev = null;

			dataWidth = width;
			dataHeight = height;

			data = new MapCell[width, height];
			for(int x = 0; x < width; x++)
				for(int y = 0; y < height; y++)
					data[x, y] = new MapCell(false, 0);

			data[0, 0].Entity = MapCell.EntityType.Start;
			data[dataWidth-1, dataHeight-1].Entity = MapCell.EntityType.End;
		}

		#region Loading/Saving

		/// <summary>
		/// Layout: width, height, then for x outer and y inner a bool walkable, an int32 texture
		/// and an int32 entity. It must stay in step with Save, and entity values are not checked.
		/// </summary>
		public void Load(String fileName)
		{
			using(BinaryReader br = new BinaryReader(new FileStream(fileName, FileMode.Open)))
			{
				dataWidth = br.ReadInt32();
				dataHeight = br.ReadInt32();

				data = new MapCell[dataWidth, dataHeight];
				for(int x = 0; x < dataWidth; x++)
				{
					for(int y = 0; y < dataHeight; y++)
					{
						data[x, y] = new MapCell();
						data[x, y].Walkable = br.ReadBoolean();
						data[x, y].Index = br.ReadInt32();
						data[x, y].Entity = (MapCell.EntityType)br.ReadInt32();
					}
				}
			}
		}

		/// <summary>
		/// Inside Map this name hides System.FormatException, but int.Parse still throws the System
		/// type, so callers loading a map may see either.
		/// </summary>
		public class FormatException : System.ApplicationException
		{
			public FormatException() : base("Wrong map file format") {}
			public FormatException(String message) : base(message) {}
		}

		/// <summary>
		/// A missing attribute throws Map.FormatException; a non-numeric value throws
		/// System.FormatException from int.Parse.
		/// </summary>
		int GetAttrInt(XmlNode node, String attrName)
		{
			XmlAttribute attr = node.Attributes[attrName];
			if(attr == null)
				throw new FormatException("Attribute " + attrName + " in node " + node.Name + " not found.");
			else
				return int.Parse(attr.Value);
		}

		public void LoadXML(String fileName)
		{
			int x, y;

			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, no external resource such as a DTD is fetched during Load.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(fileName);
			XmlElement rootNode = xmlDoc.DocumentElement;
			if(rootNode.Name.CompareTo("map") != 0)
				throw new FormatException();

			// These two use the indexer directly, so a missing width or height gives a
			// NullReferenceException rather than Map.FormatException.
			dataWidth = int.Parse(rootNode.Attributes["width"].Value);
			dataHeight = int.Parse(rootNode.Attributes["height"].Value);

			// Pre-filling means cells absent from the cells section stay blocked, with texture 0
			// and no entity.
			data = new MapCell[dataWidth, dataHeight];
			for(x = 0; x < dataWidth; x++)
				for(y = 0; y < dataHeight; y++)
					data[x, y] = new MapCell();

			// Sections are applied in document order and unknown names are ignored. A later entry
			// overwrites an earlier entity in the same cell: a monster and a rum at (3, 4) leave
			// Rum when bottles comes after monsters.
			foreach(XmlNode node in rootNode.ChildNodes)
			{
				switch(node.Name)
				{
					case "playerinfo":
						// Only start and end are read here, and they are the only coordinates
						// range-checked; other children are skipped.
						foreach(XmlNode inner in node.ChildNodes)
						{
							switch(inner.Name)
							{
								case "start":
									x = GetAttrInt(inner, "x");
									y = GetAttrInt(inner, "y");
									if(x < 0 || x >= dataWidth || y < 0 || y >= dataHeight)
										throw new FormatException("Player start coordinates are out of map range.");
									data[x, y].Entity = MapCell.EntityType.Start;
									break;

								case "end":
									x = GetAttrInt(inner, "x");
									y = GetAttrInt(inner, "y");
									if(x < 0 || x >= dataWidth || y < 0 || y >= dataHeight)
										throw new FormatException("Player end coordinates are out of map range.");
									data[x, y].Entity = MapCell.EntityType.End;
									break;
							}
						}
						break;

					case "monsters":
						foreach(XmlNode inner in node.ChildNodes)
						{
							// Any other child throws, an XML comment included, since its Name is
							// "#comment".
							if(inner.Name.CompareTo("monster") != 0)
								throw new FormatException();

							// Coordinates are not range-checked here, so an out-of-map monster
							// throws IndexOutOfRangeException.
							x = GetAttrInt(inner, "x");
							y = GetAttrInt(inner, "y");

							data[x, y].Entity = MapCell.EntityType.Monster;
						}
						break;

					case "bottles":
						foreach(XmlNode inner in node.ChildNodes)
						{
							// Unlike monsters and cells, unknown children here are skipped
							// silently.
							switch(inner.Name)
							{
								case "rum":
									x = GetAttrInt(inner, "x");
									y = GetAttrInt(inner, "y");
									data[x, y].Entity = MapCell.EntityType.Rum;
									break;

								case "absinth":
									x = GetAttrInt(inner, "x");
									y = GetAttrInt(inner, "y");
									data[x, y].Entity = MapCell.EntityType.Absinth;
									break;
							}
						}
						break;

					case "cells":
						foreach(XmlNode inner in node.ChildNodes)
						{
							if(inner.Name.CompareTo("cell") != 0)
								throw new FormatException();

							x = GetAttrInt(inner, "x");
							y = GetAttrInt(inner, "y");
							data[x, y].Index = GetAttrInt(inner, "texture");
							// Any nonzero value counts as walkable.
							data[x, y].Walkable = GetAttrInt(inner, "walkable") != 0;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Same field order as Load, so a file written here reads back into an identical grid.
		/// </summary>
		public void Save(String fileName)
		{
			BinaryWriter bw = new BinaryWriter(new FileStream(fileName, FileMode.Create));

			bw.Write(dataWidth);
			bw.Write(dataHeight);

			for(int x = 0; x < dataWidth; x++)
			{
				for(int y = 0; y < dataHeight; y++)
				{
					bw.Write(data[x, y].Walkable);
					bw.Write(data[x, y].Index);
					bw.Write((int)data[x, y].Entity);
				}
			}

			bw.Close();
		}

		XmlAttribute CreateAttr(XmlDocument xml, String name, String value)
		{
			XmlAttribute attr = xml.CreateAttribute(name);
			attr.Value = value;
			return attr;
		}

		XmlAttribute CreateAttr(XmlDocument xml, String name, int value)
		{
			XmlAttribute attr = xml.CreateAttribute(name);
			attr.Value = value.ToString();
			return attr;
		}

		// Saves map in separate XML file
		public void SaveXML(String fileName)
		{
			// Main node
			XmlDocument xmlDoc = new XmlDocument();
			// Starting from a literal puts the XML declaration and an empty map root in place
			// before attributes are added.
			xmlDoc.LoadXml("<?xml version=\"1.0\"?>\n<map>\n</map>");
			XmlElement rootNode = xmlDoc.DocumentElement;

			rootNode.Attributes.Append(CreateAttr(xmlDoc, "width", dataWidth));
			rootNode.Attributes.Append(CreateAttr(xmlDoc, "height", dataHeight));

			// Player information node
			XmlElement nodePlayerInfo = xmlDoc.CreateElement("playerinfo");
			XmlElement nodeStart = xmlDoc.CreateElement("start");
			XmlElement nodeEnd = xmlDoc.CreateElement("end");

			// Only the first Start and End found are written, and a missing one is written as (-1,
			// -1), which LoadXML then rejects as out of range.
			Point ptStart = this.FindStartPoint();
			Point ptEnd = this.FindEndPoint();

			nodeStart.Attributes.Append(CreateAttr(xmlDoc, "x", ptStart.X));
			nodeStart.Attributes.Append(CreateAttr(xmlDoc, "y", ptStart.Y));

			nodeEnd.Attributes.Append(CreateAttr(xmlDoc, "x", ptEnd.X));
			nodeEnd.Attributes.Append(CreateAttr(xmlDoc, "y", ptEnd.Y));

			nodePlayerInfo.AppendChild(nodeStart);
			nodePlayerInfo.AppendChild(nodeEnd);

			rootNode.AppendChild(nodePlayerInfo);

			// Monsters information node
			XmlElement nodeMonsters = xmlDoc.CreateElement("monsters");

			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
				{
					if(data[x, y].Entity == MapCell.EntityType.Monster)
					{
						// Node content
						XmlElement nMonster = xmlDoc.CreateElement("monster");
						nMonster.Attributes.Append(CreateAttr(xmlDoc, "x", x));
						nMonster.Attributes.Append(CreateAttr(xmlDoc, "y", y));

						// Add node
						nodeMonsters.AppendChild(nMonster);
					}
				}

			rootNode.AppendChild(nodeMonsters);

			// Bottles information node
			XmlElement nodeBottles = xmlDoc.CreateElement("bottles");

			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
				{
					XmlElement nItem = null;
					switch(data[x, y].Entity)
					{
						case MapCell.EntityType.Rum:
							// Node content
							nItem = xmlDoc.CreateElement("rum");
							nItem.Attributes.Append(CreateAttr(xmlDoc, "x", x));
							nItem.Attributes.Append(CreateAttr(xmlDoc, "y", y));

							// Add node
							nodeBottles.AppendChild(nItem);
							break;

						case MapCell.EntityType.Absinth:
							// Node content
							nItem = xmlDoc.CreateElement("absinth");
							nItem.Attributes.Append(CreateAttr(xmlDoc, "x", x));
							nItem.Attributes.Append(CreateAttr(xmlDoc, "y", y));

							// Add node
							nodeBottles.AppendChild(nItem);
							break;
					}
				}

			rootNode.AppendChild(nodeBottles);

			// Map cells nodes
			XmlElement nodeCells = xmlDoc.CreateElement("cells");

			// Every cell is written, defaults included, so a 10x8 map yields 80 cell elements.
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
				{
					XmlElement nodeCell = xmlDoc.CreateElement("cell");

					nodeCell.Attributes.Append(CreateAttr(xmlDoc, "x", x));
					nodeCell.Attributes.Append(CreateAttr(xmlDoc, "y", y));
					int nWalkable = data[x, y].Walkable ? 1 : 0;
					nodeCell.Attributes.Append(CreateAttr(xmlDoc, "walkable", nWalkable));
					nodeCell.Attributes.Append(CreateAttr(xmlDoc, "texture", data[x, y].Index));

					nodeCells.AppendChild(nodeCell);
				}

			rootNode.AppendChild(nodeCells);

			xmlDoc.Save(fileName);
		}

		#endregion

		// Returns point of start cell. (-1, -1) on error.
		public Point FindStartPoint()
		{
			// Scans column by column: with Start at both (2, 0) and (0, 5), this returns (0, 5).
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
					if(data[x, y].Entity == MapCell.EntityType.Start)
						return new Point(x, y);

			return new Point(-1, -1);
		}

		// Returns point of end cell. (-1, -1) on error, as FindStartPoint.
		public Point FindEndPoint()
		{
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
					if(data[x, y].Entity == MapCell.EntityType.End)
						return new Point(x, y);

			return EmptyPoint;
		}

		#region Rendering

		/// <summary>
		/// partNo is a BoxSide value; each face is two triangles starting at vertex partNo * 4,
		/// drawn with the current world transform and texture.
		/// </summary>
		public void Render(int partNo)
		{
			if(partNo > 5 || partNo < 0) return;

			dev.SetStreamSource(0, vertexBuffer, 0);
			dev.VertexFormat = CustomVertex.PositionNormalTextured.Format;
			dev.DrawPrimitives(PrimitiveType.TriangleStrip, partNo * 4, 2);
		}

		/// <summary>
		/// Fills the 24 vertices that Render(partNo) draws, four a face as a triangle strip, faces
		/// in BoxSide order: a 2x2x2 box centred on the origin with outward normals.
		/// </summary>
		private void OnCreateBuffer(object sender, EventArgs e)
		{
			VertexBuffer vb = (VertexBuffer)sender;
			// Lock(0, 0) maps the whole buffer; writes reach the GPU copy at Unlock.
			CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0, 0);
			// Each face: its outward normal, then the directions in which Tu and Tv grow.
			Vector3[,] faces = {
				{ new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, -1) },
				{ new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(0, -1, 0) },
				{ new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, -1, 0) },
				{ new Vector3(0, 0, 1), new Vector3(-1, 0, 0), new Vector3(0, -1, 0) },
				{ new Vector3(-1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, -1, 0) },
				{ new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, -1) }
			};
			for(int f = 0; f < 6; f++)
				for(int i = 0; i < 4; i++)
				{
					// Strip order: texture corners (0,1), (1,1), (0,0), (1,0).
					float tu = i % 2, tv = 1 - i / 2;
					Vector3 n = faces[f, 0], u = faces[f, 1], v = faces[f, 2];
					// Maps texture 0..1 to -1..1, so position = n + a*u + b*v. For Top (n=(0,1,0),
					// u=(1,0,0), v=(0,0,-1)), i=0 gives a=-1, b=1 and position (-1, 1, -1).
					float a = 2 * tu - 1, b = 2 * tv - 1;
					verts[f * 4 + i].Position = new Vector3(n.X + a * u.X + b * v.X, n.Y + a * u.Y + b * v.Y, n.Z + a * u.Z + b * v.Z);
					verts[f * 4 + i].Normal = n;
					verts[f * 4 + i].Tu = tu;
					verts[f * 4 + i].Tv = tv;
				}
			vb.Unlock();
		}

		/// <summary>
		/// Values equal the face rows in OnCreateBuffer and the 0..5 range Render accepts.
		/// </summary>
		private enum BoxSide
		{
			Bottom = 0, Front = 1, Right = 2, Back = 3, Left = 4, Top = 5
		}

		public void RenderCell(int partNo, int x, int y)
		{
			// Offsets the box by (2x, 0, 2y) within the existing world transform, then restores it
			// so calls don't accumulate.
			Matrix prev = dev.Transform.World;
			dev.Transform.World = Matrix.Translation(new Vector3(x * 2, 0, y * 2)) * prev;
			Render(partNo);
			dev.Transform.World = prev;
		}

		// Renders the specified part of map. x1, y1 - upper-left cell, x2, y2 - lower-right cell.
		public void Render(int x1, int y1, int x2, int y2)
		{
			// Bounds are inclusive and not clamped. Walkable cells draw only the floor. Blocked
			// cells draw their top, plus each side facing a walkable neighbour or the map edge, so
			// faces between two blocked cells are skipped.
			for(int y = y1; y <= y2; y++)
				for(int x = x1; x <= x2; x++)
				{
					// Activate ignores an out-of-range index, leaving the previous cell's texture
					// bound.
					texMgr.Activate(data[x, y].Index);
					if(data[x, y].Walkable)
						RenderCell((int)BoxSide.Bottom, x, y);
					else
					{
						RenderCell((int)BoxSide.Top, x, y);
						if(x <= 0) RenderCell((int)BoxSide.Left, x, y);
						else if(data[x-1, y].Walkable) RenderCell((int)BoxSide.Left, x, y);
						if(y <= 0) RenderCell((int)BoxSide.Front, x, y);
						else if(data[x, y-1].Walkable) RenderCell((int)BoxSide.Front, x, y);
						if(x >= dataWidth-1) RenderCell((int)BoxSide.Right, x, y);
						else if(data[x+1, y].Walkable) RenderCell((int)BoxSide.Right, x, y);
						if(y >= dataHeight-1) RenderCell((int)BoxSide.Back, x, y);
						else if(data[x, y+1].Walkable) RenderCell((int)BoxSide.Back, x, y);
					}
				}
		}

		#endregion

		#region Map editor render

		public void RenderToGraphics(Graphics g, ImageList imgs, int gridWidth, int gridHeight)
		{
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
					g.DrawImageUnscaled(imgs.Images[data[x, y].Index],
						x*gridWidth,
						y*gridHeight);

			int w = gridWidth * dataWidth;
			int h = gridHeight * dataHeight;

			// Internal lines
			for(int x = 0; x < dataWidth; x++)
				g.DrawLine(Pens.Black, x*gridWidth, 0, x*gridWidth, h);
			
			for(int y = 0; y < dataHeight; y++)
				g.DrawLine(Pens.Black, 0, y*gridHeight, w, y*gridHeight);
		}

		/// <summary>
		/// Copies cell references, not cells, into a new width x height array; cells must be at
		/// least that large in both dimensions.
		/// </summary>
		public void SetCells(MapCell[,] cells, int width, int height)
		{
			dataWidth = width;
			dataHeight = height;
			data = new MapCell[width, height];

			for(int y = 0; y < height; y++)
				for(int x = 0; x <width; x++)
					data[x, y] = cells[x, y];
		}

		#endregion

		#region Collision Functions

		// Convert map co-ordinates to planar x-z co-ordinates.
		public static Point Convert(Vector3 v)
		{
			// Casts before dividing, truncating toward zero: X = 3.9 gives 3/2 = 1, and X = -1.5
			// gives -1/2 = 0, so small negatives land in cell 0.
			int x = (int)v.X/2;
			int y = (int)v.Z/2;
			return new Point(x, y);
		}

		public static Vector3 Convert(Point p)
		{
			// Gives the cell's box centre, which RenderCell also uses.
			return new Vector3(p.X*2, 0, p.Y*2);
		}

		// Indexer
		public MapCell this [Point p]
		{
			get
			{
				// Out-of-map points read as null, and writes to them are dropped.
				return ((p.X < 0 || p.X >= dataWidth || p.Y < 0 || p.Y >= dataHeight) ? null : data[p.X, p.Y]);
			}

			set
			{
				if(p.X >= 0  &&  p.X < dataWidth  &&  p.Y >= 0  && p.Y < dataHeight)
					data[p.X, p.Y] = value;
			}
		}

		#endregion

		#region Get functions
		public MapCell[, ] Data
		{
			get
			{
				return data;
			}

			set
			{
				// Does not change dataWidth or dataHeight; SetCells replaces the grid and sizes
				// together.
				data = value;
			}
		}

		public int DataWidth
		{
			get
			{
				return dataWidth;
			}
		}

		public int DataHeight
		{
			get
			{
				return dataHeight;
			}
		}
		#endregion

		/// <summary>
		/// Only bottles on walkable cells count, unlike MonsterCount.
		/// </summary>
		public int PickableItemCount()
		{
			int n = 0;
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
					if((data[x, y].Entity == MapCell.EntityType.Absinth || data[x, y].Entity == MapCell.EntityType.Rum) && data[x, y].Walkable)
						n++;
			return n;
		}

		public bool HasItem()
		{
			return PickableItemCount() > 0;
		}

		/// <summary>
		/// Counts monsters whether or not their cell is walkable.
		/// </summary>
		public uint MonsterCount()
		{
			uint n = 0;
			for(int x = 0; x < dataWidth; x++)
				for(int y = 0; y < dataHeight; y++)
					if(data[x, y].Entity == MapCell.EntityType.Monster)
						n++;

			return n;
		}

		/// <summary>
		/// Same value FindStartPoint and FindEndPoint return when no start or end is found.
		/// </summary>
		public static readonly Point EmptyPoint = new Point(-1, -1);

		// Our graphical vertex buffer.
		VertexBuffer vertexBuffer = null;
		Device dev = null;
		TextureManager texMgr = null;

		MapCell[,] data = null;
		int dataWidth = 0;
		int dataHeight = 0;
	}
}
