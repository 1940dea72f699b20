/*
 * Holds a mesh with its per-subset materials and textures, a world position kept in step with a
 * map cell, and movement of one cell at a time. MoveTo picks the target cell and direction. Each
 * Render call first runs Update, which advances the position by elapsed Game.Time() times speed
 * and snaps onto the target cell centre once it is within one step. Render then draws every
 * subset, rotated to face the last move direction. An entity built from a file reloads its mesh
 * and textures on every DeviceReset, while one built from ready-made arrays uses them as given.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using Microsoft.DirectX.AudioVideoPlayback;

namespace PunkMan.Game {
	/// <summary>
	/// ゲーム上に出現するオブジェクトのクラス。
	/// </summary>
	public class Entity {
		/// <summary> モデルのファイル名 </summary>
		private string fileName; 
		#region プロパティ
		/// <summary>
		/// モデルデータ
		/// </summary>
		public Mesh Model {
			get { return model; }
			set { model = value; }
		}
		/// <summary>
		/// 位置
		/// </summary>
		public Vector3 Position {
			get { return position; }
			set { 
				position = value; 
				// Setting the world position also recomputes the map cell through
				// Shared.Map.Convert, so the two stay in sync; Update writes the field directly,
				// so during a step mapPosition stays at the starting cell until the snap.
				mapPosition = Shared.Map.Convert(value);
			}
		}
		/// <summary>
		/// 進行中かどうか。
		/// </summary>
		public bool Moving {
			get { return moving; }
			set { moving = value; }
		}
		/// <summary>
		/// 進行方向を取得します。
		/// </summary>
		public Vector3 Direction {
			get { return direction; }
		}
		/// <summary>
		/// マップ上の位置
		/// </summary>
		public Point MapPosition {
			get { return mapPosition; }
			set {
				mapPosition = value;
				position = Shared.Map.Convert(value);
			}
		}
		/// <summary>
		/// 移動速度
		/// </summary>
		public float Speed {
			get { return speed; }
			set {speed = value;}
		}
		#endregion
		#region コンストラクタ
		/// <summary>
		/// クラスのインスタンスを初期化します。
		/// </summary>
		/// <param name="dev">Direct3Dデバイス。</param>
		/// <param name="fileName">モデルのファイル名。</param>
		public Entity(Device dev, string fileName){
			this.dev = dev;
			this.fileName = fileName;
			// The handler is registered so every later reset reloads from fileName; the first load
			// calls it directly with dev as sender, which OnResetDevice casts back to Device.
			dev.DeviceReset +=new EventHandler(OnResetDevice);
			OnResetDevice(dev, null);
		}

		/// <summary>
		/// Uses the given mesh, materials and textures as they are and does not subscribe to
		/// DeviceReset, so this entity never reloads or disposes them itself.
		/// </summary>
		public Entity(Device dev, Mesh mesh, Material[] mats, Texture[] texs){
			this.dev=dev;
			model =mesh;
			materialList=mats;
			textureList=texs;
		}
		#endregion
		#region デバイスの再作成対応処理
		/// <summary>
		/// 前回読み込んだモデルを解放します。
		/// </summary>
		internal static void DisposeModel(Mesh mesh, Texture[] tex){
			// A null mesh, a null array and null entries are all skipped, so this can be called
			// before anything was loaded.
			if(mesh != null) mesh.Dispose();
			if(tex == null) return;
			foreach(Texture t in tex)
				if(t != null) t.Dispose();
		}
		/// <summary>
		/// デバイスが再作成されたときに再度モデルを再構築します。
		/// </summary>
		/// <param name="sender">イベントを発生させたオブジェクト。</param>
		/// <param name="e">イベントの発生時に渡される追加情報。</param>
		public void OnResetDevice(object sender, EventArgs e){
			//fileNameからファイル名を取って来てテクスチャのファイル名に付け加え、ファイルパスに変換
			int length = fileName.Substring(fileName.LastIndexOf('\\') + 1).Length;//fileNameからファイル名を引いた残りの文字数を求める。
			// Example: for data\models\benga.x the last backslash is at index 11, the name benga.x
			// has 7 characters, and parentPath is the first 12 characters, data\models\; with no
			// backslash the whole string counts as the name and parentPath is empty.
			string parentPath = fileName.Substring(0, fileName.Length - length);//の分を引いてrootパスを作るのに使用。

			Device d = (Device)sender;
			ExtendedMaterial[] ext_mat;
			// The model of the last load is released before the new one replaces it.
			DisposeModel(model, textureList);
			//テクスチャ取得
			model = Mesh.FromFile(fileName, MeshFlags.Managed, d, out ext_mat);
			textureList = new Texture[ext_mat.Length];
			materialList = new Material[ext_mat.Length];
			for (int i = 0; i < textureList.Length; i++){
				materialList[i] = ext_mat[i].Material3D;
				if(ext_mat[i].TextureFilename != null){
					// Texture names are resolved relative to the model file's folder; subsets
					// without a texture keep a null slot, so Render unbinds the texture for them.
					textureList[i] = TextureLoader.FromFile(d, parentPath + ext_mat[i].TextureFilename);
				}
				else{
					textureList[i] = null;
				}
			}
		}
		#endregion
		#region メソッド
		/// <summary>
		/// オブジェクトを描画します。
		/// </summary>
		public virtual void Render(){
			Update();
			Matrix worldback = dev.Transform.World;
			float angle = 0.0f;
			// moveDirection defaults to Up (value 0), so an entity that has never moved is drawn
			// turned by π.
			switch(moveDirection){
				case MoveDirection.Down:
					angle = 0 * (float)Math.PI;
					break;
				case MoveDirection.Up:
					angle = 1 * (float)Math.PI;
					break;
				case MoveDirection.Left:
					angle = 1/2f * (float)Math.PI;
					break;
				case MoveDirection.Right:
					angle = 3/2f * (float)Math.PI;
					break;
			}
			// Rotation is applied before translation, so the model turns about its own origin and
			// is then moved to position.
			this.dev.Transform.World = Matrix.Multiply(
				Matrix.RotationY(angle),
				Matrix.Translation(position));
			//マテリアル数だけループを回してテクスチャを設定し、描画します。
			for(int i = 0; i < materialList.Length; i++){
				dev.SetTexture(0, textureList[i]);
				model.DrawSubset(i);
			}
			// Restoring the saved world transform keeps later draws from being offset by this
			// entity.
			dev.Transform.World = worldback;
		}
		/// <summary>
		/// 更新。
		/// </summary>
		protected virtual void Update(){
			if(!moving) return;
			// lastTime is -1 at first and 0 after a finished step, so the first frame of each step
			// only records the time and moves nothing.
			if (lastTime > 0) {
				float dt = Math.Abs(Game.Time() - lastTime);
				Vector3 dx = direction;
				// Example: speed 6 and dt 0.05 give a step of length 0.3 along direction.
				dx.Multiply(dt * speed);
				position.Add(dx);

				Vector3 nextPos = Shared.Map.Convert(nextMapPosition);
				float dist =
					Math.Abs(nextPos.X - position.X) +
					Math.Abs(nextPos.Z - position.Z);
				// The remaining X+Z distance to the target centre is compared with this frame's
				// step; for example 0.2 left against a 0.3 step ends the move, and position is set
				// exactly onto the cell centre so drift never builds up.
				if(dist < dx.Length()){
					mapPosition = nextMapPosition;
					position = Shared.Map.Convert(mapPosition);
					moving = false;
					lastTime = 0;
					return;
				}
			}
			lastTime = Game.Time();

		}
		/// <summary>
		/// 隣のマスへの移動を開始します。Up は Y+1、Down は Y-1。移動中の一歩は最後まで進むので、
		/// 一歩は必ずマスの中心で終わります。
		/// </summary>
		/// <param name="dir">移動方向。</param>
		public void MoveTo(MoveDirection dir){
			// A new move is ignored until the current step has snapped; the target cell is not
			// checked here.
			if(moving) return;
			Point next = mapPosition;
			switch(dir){
				case MoveDirection.Up:
					next.Y++;
					direction = new Vector3(0, 0, 1);
					break;
				case MoveDirection.Down:
					next.Y--;
					direction = new Vector3(0, 0, -1);
					break;
				case MoveDirection.Left:
					next.X--;
					direction = new Vector3(-1, 0, 0);
					break;
				case MoveDirection.Right:
					next.X++;
					direction = new Vector3(1, 0, 0);
					break;
			}
			// moveDirection only drives the model's rotation in Render; direction is the unit
			// vector that Update scales.
			moveDirection = dir;
			nextMapPosition = next;
			moving = true;
		}
		#endregion

		public enum MoveDirection { 
			Up = 0,
			Down = 2,
			Left = 3,
			Right = 1,
		}




		protected Device dev;
		//Meshインスタンス
		protected Mesh model;
		//マテリアルの配列
		protected Material[] materialList;
		//テクスチャの配列
		protected Texture[] textureList;
		/// <summary> 現在位置 </summary>
		protected Vector3 position;
		/// <summary> 現在位置にあるマップ要素 </summary>
		protected Point mapPosition;
		/// <summary> 次にいる位置にあるマップ要素 </summary>
		protected Point nextMapPosition;
		/// <summary> 進行方向 </summary>
		protected Vector3 direction;
		/// <summary> 進行中か </summary>
		protected bool moving = false;
		/// <summary> 移動速度 </summary>
		protected float speed = 6f;
		/// <summary> 移動方向 </summary>
		protected MoveDirection moveDirection;
		/// <summary> 最後に更新した時刻 </summary>
		protected float lastTime =-1;
	}
}
