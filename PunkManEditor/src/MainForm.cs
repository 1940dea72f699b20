/*
 * Edits tile maps in a Windows Forms window, where each cell holds a texture index, a walkable
 * flag and an entity. On load it reads the textures named in texture.list and scales them to
 * grid-sized tiles. It then paints the whole map into one bitmap, shown by a picture box inside a
 * scrolling panel. A mouse click becomes a cell position; the toolbar mode decides whether the
 * click sets the texture and walkable flag or the entity, and only that cell is repainted. The
 * File menu creates, opens and saves maps as XML through the shared Map type, and the modified
 * flag triggers a save prompt before the map is replaced or the form closes. Redraws need
 * smallTextureList and mapBitmap, so LoadTextures must have run first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using PunkMan.Shared;

namespace PunkMan.Editor
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileMenuItem;
		private System.Windows.Forms.MenuItem newMenuItem;
		private System.Windows.Forms.MenuItem separatorMenuItem1;
		private System.Windows.Forms.MenuItem openMenuItem;
		private System.Windows.Forms.MenuItem saveMenuItem;
		private System.Windows.Forms.MenuItem saveAsMenuItem;
		private System.Windows.Forms.MenuItem separatorMenuItem2;
		private System.Windows.Forms.MenuItem exitMenuItem;
		private System.Windows.Forms.ImageList toolBarImageList;
		private System.Windows.Forms.ToolBar toolBar;
		private System.Windows.Forms.GroupBox entityGroupBox;
		private System.Windows.Forms.ListView textureView;
		private System.Windows.Forms.ImageList textureList;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.ToolBarButton tbbTextureMode;
		private System.Windows.Forms.ToolBarButton tbbEntityMode;
		private System.Windows.Forms.Panel mapArea;
		private System.Windows.Forms.PictureBox mapBox;
		private System.Windows.Forms.Panel toolPanel;
		private System.Windows.Forms.ListBox entityList;
		private System.Windows.Forms.ToolBarButton tbbWalkable;
		private System.Windows.Forms.ToolBarButton tbbSeparator1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuItem viewMenuItem;
		private System.Windows.Forms.MenuItem showWalkableMenuItem;
		private System.Windows.Forms.MenuItem showEntitiesMenuItem;

		/// <summary>
		/// Decides what a click on the map changes: in Texture mode the texture and walkable flag,
		/// in Entity mode the entity.
		/// </summary>
		private enum EditorMode { Texture, Entity };
		
		private NewForm newFileDialog;
		private EditorMode editorMode;
		
		private MapCell.EntityType selectedEntity = MapCell.EntityType.None;
		/// <summary>
		/// Mirrors the Walkable toolbar toggle; every cell painted in texture mode gets this value,
		/// so painting with the toggle up clears the walkable flag.
		/// </summary>
		private bool settingWalkable = false;
		/// <summary>
		/// The two visibility flags only affect drawing; hiding marks leaves map data unchanged.
		/// </summary>
		private bool visWalkable = true;
		private bool visEntities = true;

		/// <summary>
		/// Textures scaled to the grid size and indexed by MapCell.Index; its length is the number
		/// of images that actually loaded.
		/// </summary>
		private Bitmap[] smallTextureList;

		/// <summary>
		/// Starts at 10x10, matching the picture box size set in the constructor.
		/// </summary>
		private Map map = new Map(10, 10);
		private Bitmap mapBitmap = null;
		/// <summary>
		/// Empty means the map has no file yet, so SaveMap asks for a path.
		/// </summary>
		private string fileName = "";
		/// <summary>
		/// Set on every mouse down on the map box, before the click is checked against the cell
		/// bounds.
		/// </summary>
		private bool modified = false;
		/// <summary>
		/// Index of the chosen texture; list view indices equal texture indices.
		/// </summary>
		private int textureNo = 0;
		/// <summary>
		/// Screen pixels per cell, used both to size the bitmap and to turn click positions into
		/// cells.
		/// </summary>
		private readonly int gridWidth = 32;
		private readonly int gridHeight = 32;

		public MainForm()
		{
			InitializeComponent();

			newFileDialog = new NewForm();

			// 10 cells of 32 pixels give a 320x320 box for the initial map.
			mapBox.Size = new Size(10 * gridWidth, 10 * gridHeight);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.fileMenuItem = new System.Windows.Forms.MenuItem();
			this.newMenuItem = new System.Windows.Forms.MenuItem();
			this.openMenuItem = new System.Windows.Forms.MenuItem();
			this.separatorMenuItem1 = new System.Windows.Forms.MenuItem();
			this.saveMenuItem = new System.Windows.Forms.MenuItem();
			this.saveAsMenuItem = new System.Windows.Forms.MenuItem();
			this.separatorMenuItem2 = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.tbbTextureMode = new System.Windows.Forms.ToolBarButton();
			this.tbbEntityMode = new System.Windows.Forms.ToolBarButton();
			this.tbbSeparator1 = new System.Windows.Forms.ToolBarButton();
			this.tbbWalkable = new System.Windows.Forms.ToolBarButton();
			this.toolBarImageList = new System.Windows.Forms.ImageList(this.components);
			this.toolPanel = new System.Windows.Forms.Panel();
			this.textureView = new System.Windows.Forms.ListView();
			this.textureList = new System.Windows.Forms.ImageList(this.components);
			this.entityGroupBox = new System.Windows.Forms.GroupBox();
			this.entityList = new System.Windows.Forms.ListBox();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.mapArea = new System.Windows.Forms.Panel();
			this.mapBox = new System.Windows.Forms.PictureBox();
			this.viewMenuItem = new System.Windows.Forms.MenuItem();
			this.showWalkableMenuItem = new System.Windows.Forms.MenuItem();
			this.showEntitiesMenuItem = new System.Windows.Forms.MenuItem();
			this.toolPanel.SuspendLayout();
			this.entityGroupBox.SuspendLayout();
			this.mapArea.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.fileMenuItem,
																					 this.viewMenuItem});
			// 
			// fileMenuItem
			// 
			this.fileMenuItem.Index = 0;
			this.fileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.newMenuItem,
																					  this.openMenuItem,
																					  this.separatorMenuItem1,
																					  this.saveMenuItem,
																					  this.saveAsMenuItem,
																					  this.separatorMenuItem2,
																					  this.exitMenuItem});
			this.fileMenuItem.Text = "&File";
			// 
			// newMenuItem
			// 
			this.newMenuItem.Index = 0;
			this.newMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
			this.newMenuItem.Text = "&New...";
			this.newMenuItem.Click += new System.EventHandler(this.newMenuItem_Click);
			// 
			// openMenuItem
			// 
			this.openMenuItem.Index = 1;
			this.openMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.openMenuItem.Text = "&Open...";
			this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
			// 
			// separatorMenuItem1
			// 
			this.separatorMenuItem1.Index = 2;
			this.separatorMenuItem1.Text = "-";
			// 
			// saveMenuItem
			// 
			this.saveMenuItem.Index = 3;
			this.saveMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.saveMenuItem.Text = "&Save";
			this.saveMenuItem.Click += new System.EventHandler(this.saveMenuItem_Click);
			// 
			// saveAsMenuItem
			// 
			this.saveAsMenuItem.Index = 4;
			this.saveAsMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlShiftS;
			this.saveAsMenuItem.Text = "Save &as...";
			this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
			// 
			// separatorMenuItem2
			// 
			this.separatorMenuItem2.Index = 5;
			this.separatorMenuItem2.Text = "-";
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Index = 6;
			this.exitMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlQ;
			this.exitMenuItem.Text = "E&xit";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// toolBar
			// 
			this.toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
                                                                                       this.tbbTextureMode,
                                                                                       this.tbbEntityMode,
                                                                                       this.tbbSeparator1,
                                                                                       this.tbbWalkable});
			this.toolBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.toolBar.DropDownArrows = true;
			this.toolBar.ImageList = this.toolBarImageList;
			this.toolBar.Location = new System.Drawing.Point(0, 399);
			this.toolBar.Name = "toolBar";
			this.toolBar.ShowToolTips = true;
			this.toolBar.Size = new System.Drawing.Size(592, 42);
			this.toolBar.TabIndex = 0;
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
			// 
			// tbbTextureMode
			// 
			this.tbbTextureMode.ImageIndex = 0;
			this.tbbTextureMode.Pushed = true;
			this.tbbTextureMode.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.tbbTextureMode.Text = "Texture mode";
			this.tbbTextureMode.ToolTipText = "Push this button to switch to set entities for map cells.";
			// 
			// tbbEntityMode
			// 
			this.tbbEntityMode.ImageIndex = 1;
			this.tbbEntityMode.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.tbbEntityMode.Text = "Entity mode";
			this.tbbEntityMode.ToolTipText = "Push this button to set textures for map cells.";
			// 
			// tbbSeparator1
			// 
			this.tbbSeparator1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// tbbWalkable
			// 
			this.tbbWalkable.ImageIndex = 2;
			this.tbbWalkable.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.tbbWalkable.Text = "Walkable";
			// 
			// toolBarImageList
			// 
			this.toolBarImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.toolBarImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolBarImageList.ImageStream")));
			this.toolBarImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// toolPanel
			// 
			this.toolPanel.BackColor = System.Drawing.SystemColors.Control;
			this.toolPanel.Controls.Add(this.textureView);
			this.toolPanel.Controls.Add(this.entityGroupBox);
			this.toolPanel.Dock = System.Windows.Forms.DockStyle.Right;
			this.toolPanel.Location = new System.Drawing.Point(412, 0);
			this.toolPanel.Name = "toolPanel";
			this.toolPanel.Size = new System.Drawing.Size(180, 399);
			this.toolPanel.TabIndex = 1;
			// 
			// textureView
			// 
			this.textureView.BackColor = System.Drawing.SystemColors.ControlDark;
			this.textureView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textureView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.textureView.HideSelection = false;
			this.textureView.LargeImageList = this.textureList;
			this.textureView.Location = new System.Drawing.Point(0, 0);
			this.textureView.MultiSelect = false;
			this.textureView.Name = "textureView";
			this.textureView.Size = new System.Drawing.Size(180, 295);
			this.textureView.TabIndex = 1;
			this.textureView.SelectedIndexChanged += new System.EventHandler(this.textureView_SelectedIndexChanged);
			// 
			// textureList
			// 
			this.textureList.ImageSize = new System.Drawing.Size(128, 128);
			this.textureList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// entityGroupBox
			// 
			this.entityGroupBox.Controls.Add(this.entityList);
			this.entityGroupBox.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.entityGroupBox.Location = new System.Drawing.Point(0, 295);
			this.entityGroupBox.Name = "entityGroupBox";
			this.entityGroupBox.Size = new System.Drawing.Size(180, 104);
			this.entityGroupBox.TabIndex = 0;
			this.entityGroupBox.TabStop = false;
			this.entityGroupBox.Text = "Entity";
			// 
			// entityList
			// 
			this.entityList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.entityList.Items.AddRange(new object[] {
                                                            "[none]",
                                                            "Player start",
                                                            "Player end",
                                                            "Monster",
                                                            "Rum",
                                                            "Absinth"});
			this.entityList.Location = new System.Drawing.Point(3, 16);
			this.entityList.Name = "entityList";
			this.entityList.Size = new System.Drawing.Size(174, 82);
			this.entityList.TabIndex = 0;
			this.entityList.SelectedIndexChanged += new System.EventHandler(this.entityList_SelectedIndexChanged);
			// 
			// openFileDialog
			// 
			this.openFileDialog.Filter = "PunkMan game XML map|*.xml|All files|*.*";
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.Filter = "PunkMan game XML map|*.xml|All files|*.*";
			// 
			// mapArea
			// 
			this.mapArea.AutoScroll = true;
			this.mapArea.BackColor = System.Drawing.SystemColors.ControlDark;
			this.mapArea.Controls.Add(this.mapBox);
			this.mapArea.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mapArea.Location = new System.Drawing.Point(0, 0);
			this.mapArea.Name = "mapArea";
			this.mapArea.Size = new System.Drawing.Size(412, 399);
			this.mapArea.TabIndex = 2;
			// 
			// mapBox
			// 
			this.mapBox.BackColor = System.Drawing.SystemColors.ControlDark;
			this.mapBox.Location = new System.Drawing.Point(0, 0);
			this.mapBox.Name = "mapBox";
			this.mapBox.Size = new System.Drawing.Size(456, 455);
			this.mapBox.TabIndex = 4;
			this.mapBox.TabStop = false;
			this.mapBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.mapBox_MouseDown);
			// 
			// viewMenuItem
			// 
			this.viewMenuItem.Index = 1;
			this.viewMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                      this.showWalkableMenuItem,
                                                                                      this.showEntitiesMenuItem});
			this.viewMenuItem.Text = "&View";
			// 
			// showWalkableMenuItem
			// 
			this.showWalkableMenuItem.Checked = true;
			this.showWalkableMenuItem.Index = 0;
			this.showWalkableMenuItem.Text = "Show &walkable mark";
			this.showWalkableMenuItem.Click += new System.EventHandler(this.showWalkableMenuItem_Click);
			// 
			// showEntitiesMenuItem
			// 
			this.showEntitiesMenuItem.Checked = true;
			this.showEntitiesMenuItem.Index = 1;
			this.showEntitiesMenuItem.Text = "Show &entities";
			this.showEntitiesMenuItem.Click += new System.EventHandler(this.showEntitiesMenuItem_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(592, 441);
			this.Controls.Add(this.mapArea);
			this.Controls.Add(this.toolPanel);
			this.Controls.Add(this.toolBar);
			this.Menu = this.mainMenu;
			this.MinimumSize = new System.Drawing.Size(300, 300);
			this.Name = "MainForm";
			this.Text = "PunkMan X1 Editor";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.toolPanel.ResumeLayout(false);
			this.entityGroupBox.ResumeLayout(false);
			this.mapArea.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Windows Forms needs a single-threaded apartment for its dialogs and COM-based controls.
		/// </summary>
		[STAThread]
		public static void Main(string[] args) => Application.Run(new MainForm());

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Load textures to texture's list
			try{
				// Any exception from texture loading leads to the message below, because no redraw
				// can work without the scaled textures.
				LoadTextures(GetDataFilePath("textures"));
			}
			catch {
				MessageBox.Show(this, "It seems to not found directory with textures. This may be caused by using editor out of game directory structure. " + 
					"Please, put the application exe file into right place (bin directory in game directory) and rerun it.");
				// Closing the main form during Load ends Application.Run and so the program.
				Close();
			}
		}

		/// <summary>
		/// Tries data one level above the startup directory, then three levels up, and falls back
		/// to four levels up without checking it; if start\..\data exists, "textures" gives
		/// start\..\data\textures.
		/// </summary>
		private static string GetDataFilePath(string name)
		{
			string path = Application.StartupPath;
			string path1 = path + @"\..\data";
			string path2 = path + @"\..\..\..\data";
			string path3 = path + @"\..\..\..\..\data";
			if (Directory.Exists(path1))
				return path1 + @"\" + name;
			else if (Directory.Exists(path2))
				return path2 + @"\" + name;
			else
				return path3 + @"\" + name;
		}

		/// <summary>
		/// Lines of texture.list name image files relative to path; missing files are skipped, so i
		/// counts only loaded images and cell indices refer to that shortened sequence.
		/// </summary>
		private void LoadTextures(string path)
		{
			textureList.Images.Clear();

			int i = 0;

			Size size = new Size(gridWidth, gridHeight);

			// Peek returns -1 at the end of the stream, which ends the loop.
			using(StreamReader textureListFile = new StreamReader(new FileStream(path + @"\texture.list", FileMode.Open)))
			while(textureListFile.Peek() > 0)
			{
				string tex = path + @"\" + textureListFile.ReadLine();
				if(!File.Exists(tex))
					continue;

				// GDI+ under Mono takes only the platform's separator.
				Bitmap bmp = new Bitmap(tex.Replace('\\', Path.DirectorySeparatorChar), false);
				textureList.Images.Add(bmp);

				// Item text and image index are both i, which keeps the selected list index equal
				// to the texture index stored in cells.
				ListViewItem item = new ListViewItem(i.ToString(), i);
				textureView.Items.Add(item);
				i++;
			}

			// Create small bitmaps of textures that are shown in map
			smallTextureList = new Bitmap[textureList.Images.Count];
			
			// Scaled copies are made once here so per-cell drawing needs no rescaling.
			for(i = 0; i < textureList.Images.Count; i++)
				smallTextureList[i] = new Bitmap(textureList.Images[i], gridWidth, gridHeight);
			
			// Create map bitmap
			mapBitmap = new Bitmap(map.DataWidth * gridWidth, map.DataHeight * gridHeight);
			mapBox.Image = mapBitmap;

			// Draw it
			RedrawMapBitmap();
			mapBox.Invalidate();
		}

		/// <summary>
		/// Rebuilds the bitmap when the map size changed; for example, a new 20x15 map gives
		/// 640x480 pixels. The box is resized so the panel's scroll range fits, and then every cell
		/// is repainted.
		/// </summary>
		private void RedrawMapBitmap()
		{
			// A new or opened map may have another size than the bitmap drawn so far.
			if(mapBitmap.Width != map.DataWidth * gridWidth || mapBitmap.Height != map.DataHeight * gridHeight)
			{
				mapBitmap = new Bitmap(map.DataWidth * gridWidth, map.DataHeight * gridHeight);
				mapBox.Image = mapBitmap;
				mapBox.Size = mapBitmap.Size;
			}
			for(int x = 0; x < map.DataWidth; x++)
			{
				for(int y = 0; y < map.DataHeight; y++)
					RedrawMapBitmap(x, y);
			}
		}

		private void entityList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Must stay in the same order as the designer's entityList items; index 3, "Monster",
			// maps to EntityType.Monster.
			MapCell.EntityType [] entityTypes = {
				MapCell.EntityType.None, 
				MapCell.EntityType.Start,
				MapCell.EntityType.End,
				MapCell.EntityType.Monster,
				MapCell.EntityType.Rum,
				MapCell.EntityType.Absinth};

			selectedEntity = entityTypes[entityList.SelectedIndex];
		}

		/// <summary>
		/// The two mode buttons act as a pair, so pushing one releases the other; the walkable
		/// button only copies its pushed state.
		/// </summary>
		private void toolBar_ButtonClick(System.Object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if(e.Button == tbbTextureMode)
			{
				tbbEntityMode.Pushed = false;
				editorMode = EditorMode.Texture;
			}
			else if(e.Button == tbbEntityMode)
			{
				tbbTextureMode.Pushed = false;
				editorMode = EditorMode.Entity;
			}
			else if(e.Button == tbbWalkable)
				settingWalkable = tbbWalkable.Pushed; 
		}

		private void textureView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Ignores moments with no selection, such as while selection moves between items, so
			// the previous texture stays chosen.
			if(textureView.SelectedIndices.Count == 0)
				return;

			textureNo = textureView.SelectedIndices[0];
		}

		private void mapBox_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			modified = true;

			// When the panel scrolls, mapBox.Location and AutoScrollPosition both become negative
			// by the same amount and cancel out. An unscrolled click at X=70 gives 70/32, which is
			// column 2.
			var pos = mapArea.AutoScrollPosition;
			
			int dx = e.X - mapBox.Location.X + pos.X;
			int dy = e.Y - mapBox.Location.Y + pos.Y;

			int x = (dx) / gridWidth;
			int y = (dy) / gridHeight;

			// Ignores clicks on parts of the picture box outside the map bitmap.
			if(x >= map.DataWidth || y >= map.DataHeight || x < 0 || y < 0)
				return;

			// Stays EmptyPoint unless a previous start or end cell gets cleared, and that cell is
			// repainted below.
			Point point = Map.EmptyPoint;

			switch(editorMode)
			{
				case EditorMode.Entity:

					// If we set start or end point, then we must clear current start or end point in map
					if(selectedEntity == MapCell.EntityType.Start)
					{
						point = map.FindStartPoint();
						if(point != Map.EmptyPoint)
							map.Data[point.X, point.Y].Entity = MapCell.EntityType.None;
					}

					else if(selectedEntity == MapCell.EntityType.End)
					{
						point = map.FindEndPoint();
						if(point != Map.EmptyPoint)
							map.Data[point.X, point.Y].Entity = MapCell.EntityType.None;
					}
					
					// Other entities simply overwrite the cell, which also removes a start or end
					// that was there.
					map.Data[x, y].Entity = selectedEntity;
					
					RedrawMapBitmap(x, y);
					if(point != Map.EmptyPoint)
						RedrawMapBitmap(point.X, point.Y);

					mapBox.Invalidate();
					break;

				case EditorMode.Texture:

					// Texture mode always writes the texture and walkable flag together.
					map.Data[x, y].Index = textureNo;
					map.Data[x, y].Walkable = settingWalkable;

					RedrawMapBitmap(x, y);
					mapBox.Invalidate();

					break;
			}
		}

		/// <summary>
		/// Paints one cell from scratch: the texture, the grid lines, a walkable cross and an
		/// entity label. A new Font and Graphics are created and disposed on each call, so a full
		/// redraw of a 20x15 map makes 300 of each.
		/// </summary>
		private void RedrawMapBitmap(int x, int y)
		{
			Font font = new Font(System.Drawing.FontFamily.GenericMonospace, 14);
			
			int dx = x * gridWidth;
			int dy = y * gridHeight;
			
			Graphics graphics = Graphics.FromImage(mapBitmap);
			
			graphics.DrawImage(smallTextureList[map.Data[x, y].Index], dx, dy);
			// The lines sit on the cell's own last pixel column and row, x = dx+31 and y = dy+31,
			// so neighbouring cells do not paint over them.
			graphics.DrawLine(Pens.Black, dx + gridWidth - 1, dy, dx + gridWidth - 1, dy + gridHeight - 1);
			graphics.DrawLine(Pens.Black, dx, dy + gridHeight - 1, dx + gridWidth, dy + gridHeight - 1); 

			// draw walkable mark
			if(visWalkable && map.Data[x, y].Walkable)
			{
				graphics.DrawLine(Pens.OrangeRed, dx, dy, dx + gridWidth , dy + gridHeight);
				graphics.DrawLine(Pens.OrangeRed, dx + gridWidth, dy, dx, dy + gridHeight);
			}

			// draw entity
			if(visEntities && map.Data[x, y].Entity != MapCell.EntityType.None)
			{
				switch(map.Data[x, y].Entity)
				{
					case MapCell.EntityType.Start:
						graphics.DrawString("St", font, Brushes.Pink, dx, dy);
						break;
					case MapCell.EntityType.End:
						graphics.DrawString("Ed", font, Brushes.Pink, dx, dy);
						break;
					case MapCell.EntityType.Monster:
						graphics.DrawString("Mt", font, Brushes.Pink, dx, dy);
						break;
					case MapCell.EntityType.Rum:
						graphics.DrawString("R", font, Brushes.Pink, dx, dy);
						break;
					case MapCell.EntityType.Absinth:
						graphics.DrawString("A", font, Brushes.Red, dx, dy);
						break;
				}

				
			}

			graphics.Dispose();
			font.Dispose();
		}

		/// <summary>
		/// Stops at the first problem and puts its message in err, which stays empty on success.
		/// Checks run in this order: start exists and is walkable, end likewise, then entities on
		/// cells that are not walkable. Cells are scanned column by column, so the lowest x, then
		/// the lowest y, is reported.
		/// </summary>
		private bool ValidateMap(out string err)
		{
			err = "";

			// check start point
			Point sPoint = map.FindStartPoint();
			if(sPoint == Map.EmptyPoint)
			{
				err = "There is no start point in map.";
				return false;
			}
			else if(!map.Data[sPoint.X, sPoint.Y].Walkable)
			{
				err = "The start point is not walkable.";
				return false;
			}

			// check end point
			sPoint = map.FindEndPoint();
			if(sPoint == Map.EmptyPoint)
			{
				err = "There is no end point in map.";
				return false;
			}
			else if(!map.Data[sPoint.X, sPoint.Y].Walkable)
			{
				err = "The end point is not walkable.";
				return false;
			}

			// check entities are not in not walkable places
			for(int x = 0; x < map.DataWidth; x++)
			{
				for(int y = 0; y < map.DataHeight; y++)
					if(map.Data[x, y].Entity != MapCell.EntityType.None && !map.Data[x, y].Walkable)
					{
						err = "At position (" + x.ToString() + "," + y.ToString() + ") is entity but this position is not walkable.";
						return false;
					}
			}
					

			return true;
		}

		private void NewMap()
		{
			// Cancelling keeps the current map; callers redraw afterwards, and that redraw also
			// resizes the bitmap to the new dimensions.
			if(newFileDialog.ShowDialog() != DialogResult.OK)
				return;

			map = new Map(newFileDialog.MapWidth, newFileDialog.MapHeight);
			fileName = "";
			modified = false;
		}

		private void LoadMap()
		{
			if(openFileDialog.ShowDialog() != DialogResult.OK)
				return;

			// The map is read into a new one, so a file with a format error leaves the current map
			// and its file name as they were.
			Map loaded = new Map(1, 1);

			// Only Map.FormatException is caught; any other exception from LoadXML leaves this
			// method.
			try
			{
				loaded.LoadXML(openFileDialog.FileName);
			}
			catch(Map.FormatException e)
			{
				MessageBox.Show(this, e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			map = loaded;
			fileName = openFileDialog.FileName;
			modified = false;
		}

		/// <summary>
		/// Validation runs before any dialog, so a map that fails it is never written. A false
		/// result (failed check or cancelled dialog) tells New, Open and closing to abort.
		/// </summary>
		private bool SaveMap()
		{
			string err;
			if(!ValidateMap(out err))
			{
				err += " File was not saved. Please fix it.";
				MessageBox.Show(this, err);
				return false;
			}

			// True only for an empty name, meaning the map was never saved or opened.
			if(fileName.CompareTo("") == 0)
			{
				if(saveFileDialog.ShowDialog() == DialogResult.OK)
					fileName = saveFileDialog.FileName;
				else
					return false;
			}

			map.SaveXML(fileName);
			modified = false;

			return true;
		}

		/// <summary>
		/// Always asks for a path, and the chosen one becomes the current file name for later Save
		/// calls.
		/// </summary>
		private bool SaveAsMap()
		{
			string err;
			if(!ValidateMap(out err))
			{
				err += " File was not saved. Please fix it.";
				MessageBox.Show(this, err);
				return false;
			}

			if(saveFileDialog.ShowDialog() == DialogResult.OK)
				fileName = saveFileDialog.FileName;
			else
				return false;

			map.SaveXML(fileName);
			modified = false;

			return true;
		}

		private void newMenuItem_Click(object sender, System.EventArgs e)
		{
			// Answering Yes with a failed or cancelled save keeps the current map; answering No
			// discards the changes.
			if(modified && (MessageBox.Show(this, "Map was modified without saving. Do you want save changes?", "Question", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes))
						if(!SaveMap()) return;

			NewMap();
			RedrawMapBitmap();

			mapBox.Invalidate();
		}

		private void openMenuItem_Click(object sender, System.EventArgs e)
		{
			if(modified && (MessageBox.Show(this, "Map was modified without saving. Do you want save changes?", "Question", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes))
						if(!SaveMap()) return;

			LoadMap();
			RedrawMapBitmap();

			mapBox.Invalidate();
		}

		private void saveMenuItem_Click(object sender, System.EventArgs e) => SaveMap();
		private void saveAsMenuItem_Click(object sender, System.EventArgs e) => SaveAsMap();
		private void exitMenuItem_Click(object sender, System.EventArgs e) => Close();

		/// <summary>
		/// Cancel keeps the form open; Yes closes only after a successful save; No closes without
		/// saving.
		/// </summary>
		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(modified)
			{
				switch(MessageBox.Show(this, "Your map was modified but not saved. Would you save it before exit?", 
					"Question", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
				{
					case DialogResult.Cancel:
						e.Cancel = true;
						return;

					case DialogResult.Yes:
						if(!SaveMap()) e.Cancel = true;
						return;
				}
			}
		}

		private void showWalkableMenuItem_Click(object sender, System.EventArgs e)
		{
			// Marks are baked into the bitmap, so toggling visibility needs a full redraw.
			showWalkableMenuItem.Checked = !showWalkableMenuItem.Checked;
			visWalkable = showWalkableMenuItem.Checked;

			RedrawMapBitmap();
			mapBox.Invalidate();
		}

		private void showEntitiesMenuItem_Click(object sender, System.EventArgs e)
		{
			showEntitiesMenuItem.Checked = !showEntitiesMenuItem.Checked;
			visEntities = showEntitiesMenuItem.Checked;

			RedrawMapBitmap();
			mapBox.Invalidate();
		}
	}
}
