using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using PunkMan.Game;
using PunkMan.Shared;
using Xunit;
using static PunkMan.Tests.Dialogs;

namespace PunkMan.Tests
{
	using Game = global::PunkMan.Game.Game;

	public class GameTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "punkman-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The score file is the game's real one in its data folder, so its bytes are kept here and
		/// written back in Dispose.
		/// </summary>
		readonly string hallOfFame = Game.GetDataFilePath("hall-of-fame.dat");
		/// <summary>
		/// Null means the file did not exist, and then Dispose deletes whatever a test made.
		/// </summary>
		readonly byte[] savedHallOfFame;
		readonly List<Game> games = new List<Game>();
		readonly List<Task> runs = new List<Task>();

		public GameTests()
		{
			Directory.CreateDirectory(dir);
			// LogFile is static, so each test points it at its own directory, and Dispose closes
			// it.
			Game.LogFile = new StreamWriter(Path.Combine(dir, "Log.txt"));
			savedHallOfFame = File.Exists(hallOfFame) ? File.ReadAllBytes(hallOfFame) : null;
		}

		public void Dispose()
		{
			// A run that a failed test left waiting for keys is ended, so the next test can start.
			foreach(Task run in runs)
				for(int i = 0; i < 20 && !run.IsCompleted; i++)
				{
					// Escape is tried twice and then Return, as i runs 0, 1 as Escape and 2 as
					// Return. Each key press is followed by up to 500 ms of waiting, for at most
					// 20 tries per run.
					Hold(i % 3 == 2 ? "Return" : "Escape", 150);
					run.Wait(500);
				}
			// The games are forms made on the UI thread, so they are disposed there.
			OnUiThread(() => games.ForEach(g => g.Dispose()));
			Game.LogFile.Close();
			if(savedHallOfFame != null)
				File.WriteAllBytes(hallOfFame, savedHallOfFame);
			else
				File.Delete(hallOfFame);
			Directory.Delete(dir, true);
		}

		Game NewGame(bool fps)
		{
			Game game = OnUiThread(() => new Game(fps));
			games.Add(game);
			return game;
		}

		/// <summary>
		/// Each run is recorded so that Dispose can end one that is still waiting for keys.
		/// </summary>
		Task<T> Start<T>(Func<T> func)
		{
			Task<T> run = StartOnUiThread(func);
			runs.Add(run);
			return run;
		}

		/// <summary>
		/// Starts a level as Main does for -map: Init, the window, then the level.
		/// </summary>
		Task<Game.LevelEndType> PlayLevel(Game game, string level)
		{
			return Start(() =>
			{
				Assert.True(game.Init());
				game.Show();
				return game.PlayLevel(level, Game.GetDataFilePath("models\\krocpunk.x"));
			});
		}

		/// <summary>
		/// Writes a level: # wall, . floor, S start, E end, M monster, R rum, A absinth; row 0 is y 0.
		/// </summary>
		string Level(string name, params string[] rows)
		{
			// The size comes from the first row's length and the row count. For example, "#####",
			// "#SRE#", "#####" gives a 5 by 3 map.
			Map map = new Map(rows[0].Length, rows.Length);
			for(int y = 0; y < rows.Length; y++)
				for(int x = 0; x < rows[y].Length; x++)
				{
					char c = rows[y][x];
					map.Data[x, y].Walkable = c != '#';
					// Walls use texture index 0 and every other cell uses index 1.
					map.Data[x, y].Index = c == '#' ? 0 : 1;
					map.Data[x, y].Entity = c == 'S' ? MapCell.EntityType.Start : c == 'E' ? MapCell.EntityType.End :
						c == 'M' ? MapCell.EntityType.Monster : c == 'R' ? MapCell.EntityType.Rum :
						c == 'A' ? MapCell.EntityType.Absinth : MapCell.EntityType.None;
				}
			string path = Path.Combine(dir, name);
			map.SaveXML(path);
			return path;
		}

		/// <summary>
		/// Walks up the base types, because GetField on a derived type does not return private
		/// fields declared in its bases. Public fields such as Playing and Text are found as well.
		/// </summary>
		static object Field(object o, string name)
		{
			for(Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if(f != null)
					return f.GetValue(o);
			}
			throw new MissingFieldException(name);
		}

		static Player Punker(Game game) => (Player)Field(game, "punker");

		static bool Played(Game game, SoundFX.SFX effect)
		{
			// The fxs array is indexed by the SFX value. Because a stub buffer's Playing is only
			// ever set to true, this tells whether the effect was played at least once.
			object buffer = ((Array)Field(Field(game, "sfx"), "fxs")).GetValue((int)effect);
			return (bool)Field(buffer, "Playing");
		}

		/// <summary>
		/// The texts of the game's last frame, as the device shows them.
		/// </summary>
		static List<(string Text, Rectangle Rect, Color Color)> Drawn(Game game)
		{
			object device = Field(game, "display");
			// Stays empty until the game has made its display device.
			Array texts = new object[0];
			// The game may be drawing meanwhile: a copy taken mid-frame is left for the next look.
			if(device != null)
				try
				{
					object list = Field(device, "texts");
					texts = (Array)list.GetType().GetMethod("ToArray").Invoke(list, null);
				}
				catch(TargetInvocationException) {}
			// A copy taken while the list grows can hold default entries whose Text is null, and
			// the filter drops them.
			return texts.Cast<object>().Select(t => ((string)Field(t, "Text"), (Rectangle)Field(t, "Rect"), (Color)Field(t, "Color")))
				.Where(t => t.Item1 != null).ToList();
		}

		/// <summary>
		/// The active menu item is the one drawn in red. With none drawn, this gives null.
		/// </summary>
		static string Active(Game game) => Drawn(game).FirstOrDefault(t => t.Color == Color.Red).Text;

		/// <summary>
		/// Polls every 20 ms and gives false once the time runs out without the condition holding.
		/// </summary>
		static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
		{
			for(Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < milliseconds; Thread.Sleep(20))
				if(condition())
					return true;
			return false;
		}

		static void Xdotool(string args)
		{
			using(Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
				p.WaitForExit();
		}

		/// <summary>
		/// The key stays down for the given time, so that at least one game frame reads it through
		/// the stub keyboard.
		/// </summary>
		static void Hold(string key, int milliseconds)
		{
			Xdotool("keydown " + key);
			Thread.Sleep(milliseconds);
			Xdotool("keyup " + key);
		}

		/// <summary>
		/// Taps an arrow in the menu until the item is the active one.
		/// </summary>
		static void Choose(Game game, string key, string item)
		{
			// At most 20 taps, each followed by 200 ms for the menu to redraw, and then the active
			// item must match.
			for(int i = 0; i < 20 && Active(game) != item; i++)
			{
				Hold(key, 40);
				Thread.Sleep(200);
			}
			Assert.Equal(item, Active(game));
		}

		[Fact]
		public void MenuEndsTheGameWithEscapeOrExxiit()
		{
			Game game = NewGame(false);
			Task run = Start(() => { game.Run(); return 0; });
			Assert.True(WaitFor(() => Active(game) == "New Game"));
			// All three menu texts are drawn in this order, with nothing else in the frame.
			Assert.Equal(new[] { "New Game", "TOP score", "exxiit" }, Drawn(game).Select(t => t.Text));
			Hold("Escape", 150);
			Assert.True(run.Wait(5000));

			game = NewGame(false);
			run = Start(() => { game.Run(); return 0; });
			Assert.True(WaitFor(() => Active(game) == "New Game"));
			Choose(game, "Up", "exxiit");
			Hold("Return", 150);
			Assert.True(run.Wait(5000));
		}

		[Fact]
		public void AFailedStartIsReportedAndLogged()
		{
			Game game = NewGame(false);
			// Holding hud.png exclusively makes the game's attempt to open it fail. Run then shows
			// a message, answered OK, and the log must name the file.
			using(new FileStream(Game.GetDataFilePath("artwork\\hud.png"), FileMode.Open, FileAccess.Read, FileShare.None))
				OnUiThread(() => Answering(game.Run, Reply(DialogResult.OK)));
			Game.LogFile.Flush();
			string log = File.ReadAllText(Path.Combine(dir, "Log.txt"));
			Assert.Contains("Initialize error", log);
			Assert.Contains("hud.png", log);
		}

		[Fact]
		public void TopScoreTakesANameAndKeepsTheTable()
		{
			// BinaryWriter writes each name with a length prefix and then a 32-bit score. The
			// table is read back in the same format after the run.
			using(BinaryWriter w = new BinaryWriter(File.Create(hallOfFame)))
			{
				w.Write("AAA"); w.Write(50);
				w.Write("BBB"); w.Write(-1);
			}
			Game game = NewGame(false);
			Task run = Start(() => { game.Run(); return 0; });
			Assert.True(WaitFor(() => Active(game) == "New Game"));
			Hold("Return", 150);
			Assert.True(WaitFor(() => Drawn(game).Any(t => t.Text == "score: 0")));
			// Quitting the level with 0 points beats the lowest score, -1.
			Hold("Escape", 150);
			Assert.True(WaitFor(() => Drawn(game).Any(t => t.Text == "Enter Ya Name: ")));
			// The key stays down until the entry shows the letter, typed as a capital P, and is
			// released only then.
			Xdotool("keydown p");
			Assert.True(WaitFor(() => Drawn(game).Any(t => t.Text == "Enter Ya Name: P")));
			Xdotool("keyup p");
			Hold("Return", 150);

			Assert.True(WaitFor(() => Active(game) == "New Game"));
			Choose(game, "Down", "TOP score");
			Hold("Return", 150);
			Assert.True(WaitFor(() => Drawn(game).Any(t => t.Text == "2: P")));
			var table = Drawn(game);
			// A name and its score are drawn on the same row, so their rectangles share one Y.
			Assert.Equal(table.First(t => t.Text == "1: AAA").Rect.Y, table.First(t => t.Text == "50").Rect.Y);
			Assert.Equal(table.First(t => t.Text == "2: P").Rect.Y, table.First(t => t.Text == "0").Rect.Y);
			Hold("Escape", 150);
			Assert.True(WaitFor(() => Active(game) == "TOP score"));
			Hold("Escape", 150);
			Assert.True(run.Wait(5000));

			using(BinaryReader r = new BinaryReader(File.OpenRead(hallOfFame)))
			{
				// The new 0 lands between 50 and -1, so the file keeps the scores from highest to
				// lowest.
				Assert.Equal(("AAA", 50), (r.ReadString(), r.ReadInt32()));
				Assert.Equal(("P", 0), (r.ReadString(), r.ReadInt32()));
				Assert.Equal(("BBB", -1), (r.ReadString(), r.ReadInt32()));
			}
		}

		[Fact]
		public void AnEmptyScoreFileGivesTheDefaultTable()
		{
			// A zero-length score file gives the default table, headed by "PnK".
			File.WriteAllBytes(hallOfFame, new byte[0]);
			Game game = NewGame(false);
			Task run = Start(() => { game.Run(); return 0; });
			Assert.True(WaitFor(() => Active(game) == "New Game"));
			Choose(game, "Down", "TOP score");
			Hold("Return", 150);
			Assert.True(WaitFor(() => Drawn(game).Any(t => t.Text == "1: PnK")));
			Hold("Escape", 150);
			Assert.True(WaitFor(() => Active(game) == "TOP score"));
			Hold("Escape", 150);
			Assert.True(run.Wait(5000));
		}

		[Fact]
		public void LevelsArePlayedInTurn()
		{
			// Each level is a start, a bottle and the exit in one corridor, so holding Right
			// finishes both levels in turn.
			Level("a.xml", "#####", "#SRE#", "#####");
			Level("b.xml", "#####", "#SAE#", "#####");
			Game game = NewGame(false);
			Task<int> run = Start(() =>
			{
				Assert.True(game.Init());
				game.Show();
				return game.RunGame(dir);
			});
			Xdotool("keydown Right");
			bool ended = run.Wait(10000);
			Xdotool("keyup Right");
			Assert.True(ended);
			// The score is the last level's, rum 40 or absinth 10.
			Assert.Contains(run.Result, new[] { 10, 40 });
			Assert.True(Played(game, SoundFX.SFX.Rum));
			Assert.True(Played(game, SoundFX.SFX.Absinth));
		}

		[Fact]
		public void ALevelEndsAtTheExitOnlyWithNoBottleLeft()
		{
			// true turns on the FPS text, which the last assertion checks.
			Game game = NewGame(true);
			// The rum lies before the exit and the absinth after it, so passing the exit with
			// absinth left must not end the level. Rum 40 plus absinth 10 gives the score of 50.
			Task<Game.LevelEndType> run = PlayLevel(game, Level("a.xml", "#######", "#SRE.A#", "#######"));
			// The player walks past the exit to the absinth, and the level must still be running.
			Hold("Right", 2500);
			Assert.False(run.IsCompleted);
			Xdotool("keydown Left");
			bool ended = run.Wait(5000);
			Xdotool("keyup Left");
			Assert.True(ended);
			Assert.Equal(Game.LevelEndType.PlayerWin, run.Result);
			Assert.Equal(50, game.Score());
			Assert.Equal(50, Punker(game).C2H5OH);
			var hud = Drawn(game).Select(t => t.Text).ToList();
			Assert.Contains("score: 50", hud);
			Assert.Contains("BTLS: 0", hud);
			Assert.Contains(hud, t => t.StartsWith("FPS: "));
		}

		[Fact]
		public void AMonsterKillsThePlayerUntilNoLivesAreLeft()
		{
			Game game = NewGame(false);
			// A wall cuts off the exit, so the player cannot win. The monster kills him until his
			// lives reach 0, and he is left back at the start (1,1).
			Task<Game.LevelEndType> run = PlayLevel(game, Level("a.xml", "#######", "#S.M#E#", "#######"));
			Assert.True(run.Wait(15000));
			Assert.Equal(Game.LevelEndType.PlayerLoose, run.Result);
			Assert.Equal(0, Punker(game).Lives);
			Assert.Equal(new Point(1, 1), Punker(game).MapPosition);
			Assert.True(Played(game, SoundFX.SFX.Killed));
		}

		[Fact]
		public void DeliriumKillsMonstersAndWearsOffAfterTenSeconds()
		{
			Game game = NewGame(false);
			string level = Level("a.xml", "#########", "#SRRRM#E#", "#########");
			Player player = null;
			EntityManager entities = null;
			OnUiThread(() =>
			{
				// The game form serves as the stub device's window. The map, player and entities
				// are built here directly, with no game loop.
				Device dev = new Device(0, DeviceType.Hardware, game, CreateFlags.SoftwareVertexProcessing, new PresentParameters());
				Map map = new Map(dev, new TextureManager(dev, Game.GetDataFilePath("textures")), level);
				player = new Player(game, dev, Game.GetDataFilePath("models\\krocpunk.x"));
				entities = new EntityManager(game, player, map, dev);
				player.Map = map;
				// The player steps onto the three rum cells at x 2, 3 and 4. Delirium is off after
				// the first two and on at the third.
				for(int x = 2; x <= 4; x++)
				{
					player.MapPosition = new Point(x, 1);
					player.Render();
					Assert.Equal(x < 4, !player.Delirium);
				}
				player.Render();
				// Three rums at 40 each make 120.
				Assert.Equal(120, player.C2H5OH);
				Assert.True(Played(game, SoundFX.SFX.Blinker));
				// The sparks are drawn from their own quad.
				Assert.Same(Field(Field(player, "blitkomet"), "vb"), Field(dev, "streamSource"));

				player.MapPosition = new Point(5, 1);
				entities.RenderMonsters();
				Assert.True(entities.Monsters[0].Killed);
				// Three rums give 3*40 and the killed monster adds 150, for 270. The kill costs no
				// life.
				Assert.Equal(3 * 40 + 150, player.Score);
				Assert.True(Played(game, SoundFX.SFX.Killing));
				Assert.Equal(5, player.Lives);
			});
			// Checked at about 9.5 s and again at about 10.2 s after the third rum, to bracket the
			// ten seconds of delirium.
			Thread.Sleep(9500);
			OnUiThread(() => player.Render());
			Assert.True(player.Delirium);
			Thread.Sleep(700);
			OnUiThread(() => player.Render());
			Assert.False(player.Delirium);
			Assert.Equal(0, player.C2H5OH);
		}

		[Fact]
		public void APauseStopsTheGameClockWhileTheWindowIsNotActive()
		{
			Game game = NewGame(false);
			float before = Game.Time();
			// OnDeactivate is protected on Form, so it is called by reflection, as a switch to
			// another window would call it.
			OnUiThread(() => typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { EventArgs.Empty }));
			Assert.True(Game.paused);
			Thread.Sleep(500);
			OnUiThread(() => typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { EventArgs.Empty }));
			Assert.False(Game.paused);
			// About 500 ms pass while paused, yet the clock must have moved less than 0.3 s.
			Assert.True(Game.Time() - before < 0.3f);
		}

		[Fact]
		public void AnEffectPlaysThoughTheFirstOneFailedToLoad()
		{
			Game game;
			// rum.wav is held exclusively while the game is made, so loading that effect fails.
			// The absinth effect must still play.
			using(new FileStream(Game.GetDataFilePath("sfx\\rum.wav"), FileMode.Open, FileAccess.Read, FileShare.None))
				game = NewGame(false);
			OnUiThread(() => game.SFXPlay(SoundFX.SFX.Absinth));
			Assert.True(Played(game, SoundFX.SFX.Absinth));
		}

		/// <summary>
		/// Exposes the jukebox's protected item index and player for the checks.
		/// </summary>
		class ShownJukebox : Jukebox
		{
			public int Item => itemNo;
			public bool Playing => playback.Playing;
		}

		[Fact]
		public void TheJukeboxLoopsThePlaylist()
		{
			string music = Directory.CreateDirectory(Path.Combine(dir, "music")).FullName;
			// Empty files are enough, because the stub Audio only opens a file.
			foreach(string name in new[] { "a.wav", "b.wav", "c.wav" })
				File.WriteAllText(Path.Combine(music, name), "");
			ShownJukebox jukebox = new ShownJukebox();
			jukebox.PlaylistFromDirectory(music);
			jukebox.Play();
			Assert.True(jukebox.Playing);
			// Prev from item 0 wraps to the last item, 2. Next from 2 wraps to 0.
			jukebox.Prev();
			Assert.Equal(2, jukebox.Item);
			jukebox.Next();
			Assert.Equal(0, jukebox.Item);
			jukebox.Next();
			Assert.Equal(1, jukebox.Item);
			Assert.True(jukebox.Playing);
		}

		[Fact]
		public void TheMapOptionPlaysThatLevel()
		{
			string level = Level("a.xml", "#####", "#S.E#", "#####");
			// Runs the built game as a separate process under mono, with the level given after
			// -map.
			ProcessStartInfo start = new ProcessStartInfo("mono", "PunkManGame.exe -map " + level);
			start.WorkingDirectory = Application.StartupPath;
			start.UseShellExecute = false;
			using(Process game = Process.Start(start))
			{
				// The game must still be running after 3 s, before any key is pressed.
				Assert.False(game.WaitForExit(3000));
				Xdotool("keydown Right");
				bool ended = game.WaitForExit(5000);
				Xdotool("keyup Right");
				// A game that did not end is killed so that no process outlives the test.
				if(!ended)
					game.Kill();
				Assert.True(ended);
				Assert.Equal(0, game.ExitCode);
			}
			// The game writes its own log in the data folder, and it must name the level played.
			Assert.Contains("Playing level " + level, File.ReadAllText(Game.GetDataFilePath("Log.txt")));
		}
	}
}
