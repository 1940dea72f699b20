/*
 * Owns the model data shared by monsters, the rum and absinth bottles and the two end-mark
 * variants, loading each from a data file at construction and again on every DeviceReset. Clear
 * installs a player and a map, places the player on the start cell, and builds one Monster per
 * Monster cell; all of them share the same mesh arrays and are wired to OnAttack. OnAttack settles
 * each contact: the monster dies if the player is in Delirium, otherwise the owner is told the
 * player died. The render methods draw the monsters, a spinning bottle on each item cell, and the
 * end mark, whose model depends on whether any item remains.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using PunkMan.Shared;

namespace PunkMan.Game {
	/// <summary>
	/// ゲーム内エンティティを管理するクラス。
	/// </summary>
	public class EntityManager {
		#region プロパティ
		public Map Map {
			get { return map; }
		}
		public Player Player {
			get { return player; }
		}
		public Monster[] Monsters {
			get { return monsters; }
		}
		#endregion




		/// <summary>
		/// モンスターを作成します。
		/// </summary>
		/// <param name="filename">モンスターモデルのファイル名。</param>
		private void CreateMonster(string filename){
			monsterFileName = filename;
			// The handler is registered for later resets and also called once now; Clear hands the
			// resulting arrays to every Monster it creates, so all monsters share one mesh.
			dev.DeviceReset += new EventHandler(OnResetDeviceMonster);
			OnResetDeviceMonster(dev, null);
		}
		/// <summary>
		/// モデルを作成します。
		/// </summary>
		/// <param name="filename">ファイル名。</param>
		/// <param name="mesh"></param>
		/// <param name="mat"></param>
		/// <param name="tex"></param>
		private void LoadModel(string fileName, out Mesh mesh, out Material[] mat, out Texture[] tex){
			// Same folder split as in Entity.OnResetDevice, so texture names in the model file are
			// resolved against the folder of fileName; here the device is the dev field, not an
			// event sender.
			int length = fileName.Substring(fileName.LastIndexOf('\\') + 1).Length;//fileNameからファイル名を引いた残りの文字数を求める。
			string parentPath = fileName.Substring(0, fileName.Length - length);//の分を引いてrootパスを作るのに使用。

			ExtendedMaterial[] ext_mat;
			//テクスチャ取得
			mesh = Mesh.FromFile(fileName, MeshFlags.Managed, dev, out ext_mat);
			tex = new Texture[ext_mat.Length];
			mat = new Material[ext_mat.Length];
			for (int i = 0; i < ext_mat.Length; i++){
				mat[i] = ext_mat[i].Material3D;
				if(ext_mat[i].TextureFilename != null){
					tex[i] = TextureLoader.FromFile(dev, parentPath + ext_mat[i].TextureFilename);
				}
				else{
					tex[i] = null;
				}
			}
		}
		/// <summary>
		/// モンスターが破棄された場合、モデルを再構築します。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnResetDeviceMonster(object sender, EventArgs args){
			// Overwrites the monster fields; Clear passes whatever they hold at that moment to the
			// monsters it builds.
			LoadModel(monsterFileName, out monsterMesh, out monsterMaterial, out monsterTexture);
		}
		/// <summary>
		/// アイテムを作成します。
		/// </summary>
		/// <param name="rum"></param>
		/// <param name="absinth"></param>
		private void CreateBottles(string rum, string absinth){
			rumFileName = rum;
			absinthFileName = absinth;
			dev.DeviceReset += new EventHandler(OnResetDeviceBottles);
			OnResetDeviceBottles(dev, null);
		}
		/// <summary>
		/// アイテムが破棄された場合、モデルを再構築します。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnResetDeviceBottles(object sender, EventArgs args){
			// The old bottles are released; RenderBottles reads only these fields.
			Entity.DisposeModel(rumMesh, rumTexture);
			Entity.DisposeModel(absinthMesh, absinthTexture);
			//rumモデルをLoadし
			LoadModel(rumFileName, out rumMesh, out rumMaterial, out rumTexture);
			//absinthモデルをLoad
			LoadModel(absinthFileName, out absinthMesh, out absinthMaterial, out absinthTexture);
		}
		/// <summary>
		/// マーカーを作成します。
		/// </summary>
		/// <param name="incompleteFileName">最後のトリガー。</param>
		/// <param name="completeFileName">最後に出現するイベントトリガー。</param>
		private void CreateEndMark(string incompleteFileName, string completeFileName){
			incompleteMarkFileName = incompleteFileName;
			completeMarkFileName = completeFileName;
			dev.DeviceReset += new EventHandler(OnResetDeviceEndMark);
			// Both variants are loaded up front, so RenderEndMark can switch between them each
			// frame without loading anything.
			OnResetDeviceEndMark(dev, null);
		}
		/// <summary>
		/// マーカーが破棄された場合、モデルを再構築します。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnResetDeviceEndMark(object sender, EventArgs args){
			// Both old variants are released before either is reloaded.
			Entity.DisposeModel(incompleteMarkMesh, incompleteMarkTexture);
			Entity.DisposeModel(completeMarkMesh, completeMarkTexture);
			LoadModel(incompleteMarkFileName, out incompleteMarkMesh, out incompleteMarkMaterial, out incompleteMarkTexture);
			LoadModel(completeMarkFileName, out completeMarkMesh, out completeMarkMaterial, out completeMarkTexture);
		}
		#region イベント受取
		/// <summary>
		/// 攻撃した時にプレイヤーがデリリウム状態かどうかを判定します。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="x">x座標。</param>
		/// <param name="y">y座標。</param>
		private void OnAttack(object sender, int x, int y){
			Game.LogFile.WriteLine("Attack");
			// sender is the Monster that raised the event and is cast back so it can be marked
			// Killed; in Delirium the player is also credited through PlayerKillMonster.
			if (player.Delirium){
				((Monster)sender).Killed = true;
				Game.LogFile.WriteLine("Monster killed");
			
				owner.SFXPlay(SoundFX.SFX.Killing);
				player.PlayerKillMonster();
			}else{
				owner.SFXPlay(SoundFX.SFX.Killed);
				//デリリウム状態じゃない場合はゲームオーバーへ遷移させます。
				owner.PlayerDeath();
			}
		}
		#endregion

		/// <summary>
		/// クラスの初期化をします。
		/// </summary>
		/// <param name="owner">gameクラスのポインタ。</param>
		/// <param name="player">プレイヤー。</param>
		/// <param name="map">マップ。</param>
		/// <param name="dev">デバイス。</param>
		public EntityManager(Game owner, Player player, Map map, Device dev) {
			this.owner = owner;
			this.dev = dev;

			// Models are loaded before Clear, because Clear passes monsterMesh and its arrays to
			// each new Monster.
			CreateMonster(Game.GetDataFilePath("models\\benga.x"));
			CreateBottles(Game.GetDataFilePath("models\\rum.x"), Game.GetDataFilePath("models\\absinth.x"));
			CreateEndMark(Game.GetDataFilePath("models\\incompleteMark.x"), Game.GetDataFilePath("models\\completeMark.x"));

			// The player argument is stored only through Clear.
			Clear(player,map);
		}
		/// <summary>
		/// プレイヤーを作成します。
		/// </summary>
		/// <param name="player">プレイヤー。</param>
		/// <param name="map">マップ。</param>
		public void Clear(Player player, Map map) {
			// Order matters: Clear(uint) reads this.player and this.map, so both are set first.
			Clear(player);
			Clear(map);
			Clear(map.MonsterCount());
		}
		/// <summary>
		/// プレイヤーを作成します。
		/// </summary>
		/// <param name="player"></param>
		public void Clear(Player player) {
			this.player = player;
		}
		/// <summary>
		/// モンスターを作成します。
		/// </summary>
		/// <param name="monster_count">作成するモンスター数。</param>
		public void Clear(uint monsterCount) {

			// The static Map.Convert turns the start cell into a world position, and setting
			// Position also updates the player's map cell.
			player.Position = Map.Convert(map.FindStartPoint());
			//プレイヤーの移動を止めるためfalseを代入
			player.Moving = false;
			//モンスター塗配列領域を確保
			monsters = new Monster[monsterCount];
			//配列初期化
			for(uint i = 0; i < monsterCount; i++)
				monsters[i] = null;
			// j counts placed monsters; map.MonsterCount() must be at least the number of Monster
			// cells, and any extra slots stay null, which RenderMonsters skips.
			int j = 0;
			//モンスターを配置
			for (int x = 0; x < map.DataWidth; x++) {
				for (int y = 0; y < map.DataHeight; y++) {
					if (map.Data[x, y].Entity == Shared.MapCell.EntityType.Monster ) {
						monsters[j] = new Monster(dev, map, monsterMesh, monsterMaterial, monsterTexture, player);
						// Setting MapPosition also moves the monster's world position to that
						// cell's centre.
						monsters[j].MapPosition = new Point(x, y);
						// Each monster's OnAttack is routed to this manager, with the monster as
						// sender.
						monsters[j].OnAttack += new Game.GameEventHandler(OnAttack);
						j++;
					}
				}
			}
		}
		/// <summary>
		/// マップを作成します。
		/// </summary>
		/// <param name="map"></param>
		public void Clear(Map map) {
			this.map = map;
			// Only the end cell's position is cached; which mark model to draw is decided each
			// frame.
			endMarkPosition = Map.Convert(map.FindEndPoint());
		}
		#region 判定
		/// <summary>
		/// プレイヤーが移動可能かどうか。
		/// </summary>
		/// <param name="x">x座標。</param>
		/// <param name="y">y座標。</param>
		/// <returns></returns>
		public bool CanPlayerMove(int x, int y) {
			// The indexer is checked first and || short-circuits, so Data[x, y] is read only when
			// map[...] is non-null; a null cell or a non-walkable cell gives false.
			if ((map[new Point(x, y)] == null) || (!map.Data[x, y].Walkable)) {
				return false;
			}
			else {
				return true;
			}
		}
		#endregion

		#region 描画処理
		//モンスター
		public void RenderMonsters() {
			// Null slots are skipped, and each Render also advances that monster's movement.
			foreach (Monster monster in monsters) {
				if(monster != null)
					monster.Render();
			}
		}
		//アイテム
		public void RenderBottles() {
			Matrix worldback = dev.Transform.World;
			// One rotation built from the current Game.Time() is reused for every bottle, so all
			// bottles spin in step, by one radian per unit of Game.Time().
			Matrix worldMatrix = Matrix.RotationY(Game.Time());

			for (int i = 0; i < map.DataWidth; i++) {
				for (int j = 0; j < map.DataHeight; j++) {
					Mesh mesh = null;
					Material[] materials = null;
					Texture[] textures = null;
					bool isItem = false;
					//マップ情報を元にどのモデルを配置するか決める。
					if (this.map.Data[i, j].Entity == Shared.MapCell.EntityType.Absinth) {
						mesh = absinthMesh;
						materials = absinthMaterial;
						textures = absinthTexture;
						isItem = true;
					}
					else if (this.map.Data[i, j].Entity == Shared.MapCell.EntityType.Rum) {
						mesh = rumMesh;
						materials = rumMaterial;
						textures = rumTexture;
						isItem = true;
					}
						
					// Cells holding any other entity type draw nothing; a bottle is rotated about
					// its own origin, then moved to its cell centre.
					if (isItem) {
						this.dev.Transform.World = Matrix.Multiply(worldMatrix, Matrix.Translation(Shared.Map.Convert(new Point(i, j))));

						//マテリアル数だけループを回してテクスチャを設定し、描画します。
						for (int k = 0; k < materials.Length; k++) {
							dev.SetTexture(0, textures[k]);
							mesh.DrawSubset(k);
						}
					}
				}
			}
			// The world transform saved before the loops is restored once, after all cells.
			dev.Transform.World = worldback;
		}
		//マーカー
		public void RenderEndMark() {
			Matrix worldback = dev.Transform.World;
			// The end mark is placed without rotation.
			this.dev.Transform.World = Matrix.Translation(endMarkPosition);
			// While any item remains, incompleteMarkMesh is drawn; once none are left,
			// completeMarkMesh is drawn.
			bool itemsLeft = map.HasItem();
			Mesh mesh = itemsLeft ? incompleteMarkMesh : completeMarkMesh;
			Material[] materials = itemsLeft ? incompleteMarkMaterial : completeMarkMaterial;
			Texture[] textures = itemsLeft ? incompleteMarkTexture : completeMarkTexture;

			//マテリアル数だけループを回してテクスチャを設定し、描画します。
			for (int k = 0; k < materials.Length; k++) {
				// A null texture is set too, so a subset without one is drawn untextured.
				dev.SetTexture(0, textures[k]);
				mesh.DrawSubset(k);
			}
			dev.Transform.World = worldback;
		}
		#endregion
		


		/// <summary>ゲームクラスへのポインタ</summary>
		private Game owner;
		/// <summary>Directxデバイス</summary>
		private Device dev;
		/// <summary>プレイヤー</summary>
		private Player player;
		//モンスターの配列
		private Monster[] monsters;
		/// <summary>ゲーム上で利用しているマップ</summary>
		private Map map;
		//以下、モンスターモデルのデータ
		private Mesh monsterMesh;
		private Material[] monsterMaterial;
		private Texture[] monsterTexture;
		private string monsterFileName;
		//以下、アイテムモデルのデータ
		private Mesh rumMesh;
		private Material[] rumMaterial;
		private Texture[] rumTexture;
		/// <summary>
		/// File names are kept so the DeviceReset handlers can reload the same models.
		/// </summary>
		private string rumFileName;
		private Mesh absinthMesh;
		private Material[] absinthMaterial;
		private Texture[] absinthTexture;
		private string absinthFileName;
		//以下、移動可マーカーデータ
		private Mesh incompleteMarkMesh;
		private Material[] incompleteMarkMaterial;
		private Texture[] incompleteMarkTexture;
		private string incompleteMarkFileName;
		//以下、移動不可マーカーデータ
		private Mesh completeMarkMesh;
		private Material[] completeMarkMaterial;
		private Texture[] completeMarkTexture;
		private string completeMarkFileName;
		//イベントトリガーポジション
		private Vector3 endMarkPosition;
	}
}
