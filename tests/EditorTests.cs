/*
 * Checks the map editor's main form from end to end. Each test gets a fresh MainForm, created on
 * the shared UI thread, and its own temporary directory. The tests reach the form's private fields
 * and event handlers by reflection. They run menu and toolbar actions inside Answering, so each
 * modal dialog an action opens is answered in the given order. They then check the Map data and
 * the pixels of the rendered map bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PunkMan.Editor;
using PunkMan.Shared;
using Xunit;
using static PunkMan.Tests.Dialogs;

namespace PunkMan.Tests
{
	public class EditorTests : IDisposable
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		/// <summary>
		/// Wall is the colour found in the middle of a cell on the fresh default map. Brick is the
		/// colour of a cell whose Index is 2.
		/// </summary>
		static readonly Color Wall = ColorTranslator.FromHtml("#666666");
		static readonly Color Brick = ColorTranslator.FromHtml("#993333");

		readonly string dir = Path.Combine(Path.GetTempPath(), "punkman-" + Guid.NewGuid().ToString("N"));
		readonly MainForm editor;

		public EditorTests()
		{
			Directory.CreateDirectory(dir);
			// xUnit makes a new instance for each test, so every test starts from its own default
			// map and directory.
			editor = Start();
		}

		public void Dispose()
		{
			OnUiThread(() =>
			{
				// A test such as ExitOffersToSaveChanges may already have closed the editor.
				if(!editor.IsDisposed)
				{
					// Clearing the flag first keeps the close from offering to save whatever a
					// test changed, so no message box is left unanswered.
					Set("modified", false);
					editor.Close();
				}
			});
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Answering runs with no answers by default, so any dialog the editor opens while it loads
		/// is cancelled and fails the test. DoEvents lets the messages posted by Show be handled
		/// before the form is returned.
		/// </summary>
		static MainForm Start(params Action<Form>[] answers)
		{
			return OnUiThread(() =>
			{
				MainForm form = new MainForm();
				Answering(() =>
				{
					form.Show();
					Application.DoEvents();
				}, answers);
				return form;
			});
		}

		object Get(string field) => typeof(MainForm).GetField(field, Private).GetValue(editor);
		void Set(string field, object value) => typeof(MainForm).GetField(field, Private).SetValue(editor, value);
		Map Map => (Map)Get("map");
		Bitmap MapBitmap => (Bitmap)Get("mapBitmap");
		/// <summary>
		/// PerformClick raises the item's Click event just as choosing it from the menu would.
		/// </summary>
		void Menu(string item) => ((MenuItem)Get(item)).PerformClick();

		/// <summary>
		/// Calls the mouse handler directly with a point 5 pixels inside cell (x, y) of the
		/// 32-pixel grid. For example, cell (3,4) is clicked at (101,133).
		/// </summary>
		void ClickCell(int x, int y)
		{
			typeof(MainForm).GetMethod("mapBox_MouseDown", Private).Invoke(editor,
				new object[] { Get("mapBox"), new MouseEventArgs(MouseButtons.Left, 1, x * 32 + 5, y * 32 + 5, 0) });
		}

		/// <summary>
		/// Pushed is flipped before the handler runs, as a real click on a toggle button does. Two
		/// calls on the same button turn it on and then off.
		/// </summary>
		void Toolbar(string button)
		{
			ToolBarButton b = (ToolBarButton)Get(button);
			b.Pushed = !b.Pushed;
			typeof(MainForm).GetMethod("toolBar_ButtonClick", Private).Invoke(editor,
				new object[] { Get("toolBar"), new ToolBarButtonClickEventArgs(b) });
		}

		void PickEntity(int row) => ((ListBox)Get("entityList")).SelectedIndex = row;

		/// <summary>
		/// ValidateMap's out message comes back in args[0]. The check ties its bool result to that
		/// message being empty.
		/// </summary>
		string Validate()
		{
			object[] args = { null };
			bool valid = (bool)typeof(MainForm).GetMethod("ValidateMap", Private).Invoke(editor, args);
			Assert.Equal(valid, (string)args[0] == "");
			return (string)args[0];
		}

		/// <summary>
		/// Cell (x, y) covers the bitmap pixels from x*32 to x*32+31 across and from y*32 to
		/// y*32+31 down.
		/// </summary>
		Color Pixel(int x, int y) => MapBitmap.GetPixel(x, y);

		/// <summary>
		/// Fills the new-map dialog by order. The first NumericUpDown is the width and the second
		/// is the height, as NewForm adds them.
		/// </summary>
		static Action<Form> NewSize(int width, int height)
		{
			return f =>
			{
				NumericUpDown[] boxes = f.Controls.OfType<NumericUpDown>().ToArray();
				boxes[0].Value = width;
				boxes[1].Value = height;
				Press("OK")(f);
			};
		}

		/// <summary>
		/// Makes the current map savable: every cell walkable.
		/// </summary>
		void MakeWalkable()
		{
			// foreach over the two-dimensional Data array visits every cell.
			foreach(MapCell cell in Map.Data)
				cell.Walkable = true;
		}

		[Fact]
		public void StartListsTexturesAndDrawsTheDefaultMap()
		{
			OnUiThread(() =>
			{
				Assert.Equal(4, ((ListView)Get("textureView")).Items.Count);
				// The default map has 10 by 10 cells at 32 pixels each, which gives 320 by 320
				// pixels, with the start at (0,0) and the end at (9,9).
				Assert.Equal(new Size(320, 320), MapBitmap.Size);
				Assert.Equal(new Point(0, 0), Map.FindStartPoint());
				Assert.Equal(new Point(9, 9), Map.FindEndPoint());
				Assert.Equal(Wall.ToArgb(), Pixel(5 * 32 + 16, 5 * 32 + 16).ToArgb());
				// At offset 31, the cell's last pixel column, the pixel is black rather than the
				// wall colour.
				Assert.Equal(Color.Black.ToArgb(), Pixel(5 * 32 + 31, 5 * 32 + 16).ToArgb());
			});
		}

		[Fact]
		public void StartWithoutTexturesTellsAndCloses()
		{
			// The path climbs four folders up from the build output to the data folder. Holding
			// the list with FileShare.None keeps the editor from reading it while the dialog is
			// answered.
			string list = Path.Combine(Application.StartupPath, "..", "..", "..", "..", "data", "textures", "texture.list");
			using(new FileStream(list, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				bool told = false;
				MainForm other = OnUiThread(() => new MainForm());
				// Mono's Show throws once Load has closed the window; the editor is gone all the same.
				Record.Exception(() => OnUiThread(() => Answering(() => other.Show(), f => { told = true; f.DialogResult = DialogResult.OK; })));
				Assert.True(told);
				Assert.True(OnUiThread(() => other.IsDisposed));
			}
		}

		[Fact]
		public void NewAsksTheSizeAfterOfferingToSave()
		{
			OnUiThread(() =>
			{
				ClickCell(1, 1);
				// The click at (1,1) has marked the map modified, so New first offers to save. No
				// declines, and NewSize then fills the size dialog.
				Answering(() => Menu("newMenuItem"), Reply(DialogResult.No), NewSize(5, 7));
				Assert.Equal(5, Map.DataWidth);
				Assert.Equal(7, Map.DataHeight);
				// 5 by 7 cells at 32 pixels give 160 by 224 pixels, for both the bitmap and the
				// picture box.
				Assert.Equal(new Size(160, 224), MapBitmap.Size);
				Assert.Equal(new Size(160, 224), ((PictureBox)Get("mapBox")).Size);
				Assert.Equal(Wall.ToArgb(), Pixel(4 * 32 + 16, 6 * 32 + 16).ToArgb());
				Assert.False((bool)Get("modified"));

				// Saving first fails on the unwalkable start, so no new map is made.
				ClickCell(1, 1);
				Answering(() => Menu("newMenuItem"), Reply(DialogResult.Yes), Reply(DialogResult.OK));
				Assert.Equal(5, Map.DataWidth);
			});
		}

		[Fact]
		public void OpenLoadsAnXmlMapAndReportsAWrongFormat()
		{
			OnUiThread(() =>
			{
				Map saved = new Map(12, 6);
				// A 12 by 6 map loads as a 384 by 192 bitmap. Its last cell, (11,5), is given
				// index 2 so that it shows brick.
				saved.Data[11, 5].Index = 2;
				string path = Path.Combine(dir, "level.xml");
				saved.SaveXML(path);
				((OpenFileDialog)Get("openFileDialog")).FileName = path;
				Answering(() => Menu("openMenuItem"), Press("Open"));
				Assert.Equal(12, Map.DataWidth);
				Assert.Equal(new Size(384, 192), MapBitmap.Size);
				Assert.Equal(Brick.ToArgb(), Pixel(11 * 32 + 16, 5 * 32 + 16).ToArgb());

				string wrong = Path.Combine(dir, "wrong.xml");
				// An XML file whose root holds nothing of a map. The third answer dismisses the
				// error message, and the 12-wide map stays loaded.
				File.WriteAllText(wrong, "<level/>");
				((OpenFileDialog)Get("openFileDialog")).FileName = wrong;
				Answering(() => Menu("openMenuItem"), Press("Open"), Reply(DialogResult.OK));
				Assert.Equal(12, Map.DataWidth);
			});
		}

		[Fact]
		public void TextureModePaintsTextureAndWalkable()
		{
			OnUiThread(() =>
			{
				((ListView)Get("textureView")).Items[2].Selected = true;
				// Texture 2 is selected and the Walkable button is turned on, so one click sets
				// both the index and the walkable flag.
				Toolbar("tbbWalkable");
				ClickCell(3, 4);
				Assert.Equal(2, Map.Data[3, 4].Index);
				Assert.True(Map.Data[3, 4].Walkable);
				Assert.Equal(Brick.ToArgb(), Pixel(3 * 32 + 16, 4 * 32 + 5).ToArgb());
				// The walkable mark sits near the cell's top-left corner: (10,10) into the cell is
				// orange-red, while (16,5) still shows the texture.
				Assert.Equal(Color.OrangeRed.ToArgb(), Pixel(3 * 32 + 10, 4 * 32 + 10).ToArgb());

				Toolbar("tbbWalkable");
				ClickCell(3, 4);
				Assert.False(Map.Data[3, 4].Walkable);
				// Clicks off the map change nothing.
				ClickCell(10, 0);
			});
		}

		[Fact]
		public void EntityModePlacesEntitiesAndMovesStartAndEnd()
		{
			OnUiThread(() =>
			{
				Toolbar("tbbEntityMode");
				// Entity rows in this list: 0 None, 1 Start, 2 End, 3 Monster, 4 Rum, 5 Absinth.
				// Placing the start at (2,2) removes the old start at (0,0).
				PickEntity(1);
				ClickCell(2, 2);
				Assert.Equal(new Point(2, 2), Map.FindStartPoint());
				Assert.Equal(MapCell.EntityType.None, Map.Data[0, 0].Entity);

				PickEntity(2);
				ClickCell(3, 3);
				Assert.Equal(new Point(3, 3), Map.FindEndPoint());
				Assert.Equal(MapCell.EntityType.None, Map.Data[9, 9].Entity);

				// Row rows[i] is placed at (5, i), so the last pass puts None at (5,3).
				MapCell.EntityType[] others = { MapCell.EntityType.Monster, MapCell.EntityType.Rum, MapCell.EntityType.Absinth, MapCell.EntityType.None };
				int[] rows = { 3, 4, 5, 0 };
				for(int i = 0; i < rows.Length; i++)
				{
					PickEntity(rows[i]);
					ClickCell(5, i);
					Assert.Equal(others[i], Map.Data[5, i].Entity);
				}
				// In texture mode a click keeps the entity.
				Toolbar("tbbTextureMode");
				ClickCell(5, 0);
				Assert.Equal(MapCell.EntityType.Monster, Map.Data[5, 0].Entity);
			});
		}

		[Fact]
		public void EntityModePlacesAnEndOnAMapWithoutOneKeepingTheStart()
		{
			OnUiThread(() =>
			{
				// With the end removed, placing a new one must not disturb the default start at
				// (0,0).
				Map.Data[9, 9].Entity = MapCell.EntityType.None;
				Toolbar("tbbEntityMode");
				PickEntity(2);
				ClickCell(4, 4);
				Assert.Equal(new Point(4, 4), Map.FindEndPoint());
				Assert.Equal(new Point(0, 0), Map.FindStartPoint());
			});
		}

		[Fact]
		public void SaveWritesOnlyAValidMap()
		{
			OnUiThread(() =>
			{
				string path = Path.Combine(dir, "saved.xml");
				((SaveFileDialog)Get("saveFileDialog")).FileName = path;
				// The default map fails validation, so the only dialog is the error message,
				// answered OK. The save dialog never opens and no file is written.
				Answering(() => Menu("saveMenuItem"), Reply(DialogResult.OK));
				Assert.False(File.Exists(path));

				MakeWalkable();
				Map.Data[4, 4].Entity = MapCell.EntityType.Rum;
				// The save dialog opens with FileName already set to the path, and pressing Save
				// writes there.
				Answering(() => Menu("saveMenuItem"), Press("Save"));
				Map loaded = new Map(1, 1);
				loaded.LoadXML(path);
				Assert.Equal(MapCell.EntityType.Rum, loaded.Data[4, 4].Entity);
				Assert.True(loaded.Data[9, 9].Walkable);

				// Save goes on writing to the same file; Save as asks again.
				Map.Data[4, 4].Entity = MapCell.EntityType.Absinth;
				// No answers are given: a second Save writes to the remembered path, and any
				// dialog would be cancelled and fail the test.
				Answering(() => Menu("saveMenuItem"));
				loaded.LoadXML(path);
				Assert.Equal(MapCell.EntityType.Absinth, loaded.Data[4, 4].Entity);

				string other = Path.Combine(dir, "other.xml");
				((SaveFileDialog)Get("saveFileDialog")).FileName = other;
				Answering(() => Menu("saveAsMenuItem"), Press("Save"));
				Assert.True(File.Exists(other));
			});
		}

		[Fact]
		public void ValidationReportsEachFault()
		{
			OnUiThread(() =>
			{
				Assert.Equal("The start point is not walkable.", Validate());
				Map.Data[0, 0].Walkable = true;
				Assert.Equal("The end point is not walkable.", Validate());
				Map.Data[9, 9].Walkable = true;
				Assert.Equal("", Validate());
				Map.Data[2, 3].Entity = MapCell.EntityType.Monster;
				// The message gives the cell as (x,y). Here x is 2 and y is 3.
				Assert.Equal("At position (2,3) is entity but this position is not walkable.", Validate());
				Map.Data[2, 3].Entity = MapCell.EntityType.None;
				Map.Data[9, 9].Entity = MapCell.EntityType.None;
				Assert.Equal("There is no end point in map.", Validate());
				Map.Data[0, 0].Entity = MapCell.EntityType.None;
				Assert.Equal("There is no start point in map.", Validate());
			});
		}

		[Fact]
		public void ViewHidesAndShowsMarksAndEntities()
		{
			OnUiThread(() =>
			{
				Map.Data[1, 1].Walkable = true;
				Map.Data[1, 1].Entity = MapCell.EntityType.Monster;
				// The marks start shown. Two toggles leave them shown, and the third hides them.
				// The checked pixel sits 28 pixels into cell (1,1).
				Menu("showWalkableMenuItem");
				Menu("showWalkableMenuItem");
				Assert.Equal(Color.OrangeRed.ToArgb(), Pixel(32 + 28, 32 + 28).ToArgb());
				Menu("showWalkableMenuItem");
				Assert.Equal(Wall.ToArgb(), Pixel(32 + 28, 32 + 28).ToArgb());

				// Counts the pink pixels in cell (1,1), where the monster entity is drawn.
				int Entity() => Enumerable.Range(0, 32 * 32).Count(i => Pixel(32 + i % 32, 32 + i / 32).ToArgb() == Color.Pink.ToArgb());
				Assert.NotEqual(0, Entity());
				Menu("showEntitiesMenuItem");
				Assert.Equal(0, Entity());
				Menu("showEntitiesMenuItem");
				Assert.NotEqual(0, Entity());
			});
		}

		[Fact]
		public void ExitOffersToSaveChanges()
		{
			OnUiThread(() =>
			{
				ClickCell(1, 1);
				// Cancel on the save offer keeps the editor. Yes on a map that fails validation
				// shows an error, answered OK, and keeps it too. Only No closes it.
				Answering(() => Menu("exitMenuItem"), Reply(DialogResult.Cancel));
				Assert.False(editor.IsDisposed);
				// Yes with a map that cannot be saved keeps the editor open.
				Answering(() => Menu("exitMenuItem"), Reply(DialogResult.Yes), Reply(DialogResult.OK));
				Assert.False(editor.IsDisposed);
				Answering(() => Menu("exitMenuItem"), Reply(DialogResult.No));
				Assert.True(editor.IsDisposed);
			});
		}
	}
}
