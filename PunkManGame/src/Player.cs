/*
 * Moves particles along a direction until they expire, and runs a player that collects items,
 * tracks lives and score, and builds up a c2h5oh level. Player.Update reads the map cell under the
 * player and raises OnItemPicked for Rum or Absinth. The handler then adds level and score, plays
 * a sound and clears the cell. Reaching the threshold schedules a reset ten time units later. Map
 * must be assigned before Update runs.
 */
using PunkMan.Shared;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace PunkMan.Game {
  public class Particle 
  {
    public bool Dead => dead;
    private bool dead = false;
    VertexBuffer vb = null;
    float lastTime = -1;
    Texture tex;
    Vector3 position;
    Vector3 direction;
    float deathTime;
    float speed;
    Device dev;
    /// <summary>
    /// death is added to Game.Time(), so it is a lifetime counted from construction.
    /// </summary>
    public Particle(Device dev, VertexBuffer vb, Texture tex, Vector3 pos, Vector3 dir, float speed, float death) {
      this.vb = vb;
      this.dev = dev;
      this.tex = tex;
      this.position = pos;
      this.direction = dir;
      this.speed = speed;
      this.deathTime = Game.Time() + death;
    }

    public void Render() {
      #region setup
      if (dead) return;
      // The world matrix gets this particle's translation, then its rotation part is replaced with
      // a uniform 0.25 scale; the original matrix is restored after drawing.
      Matrix m = dev.Transform.World;
      Matrix o = m;
      m.Multiply(Matrix.Translation(position));
      m.M11 = m.M22 = m.M33 = 0.25f;
      m.M12 = m.M13 = 0;
      m.M21 = m.M23 = 0;
      m.M31 = m.M32 = 0;

      dev.Transform.World = m;
      #endregion

      dev.SetTexture(0, tex);
      dev.SetStreamSource(0, vb, 0);

      dev.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

      dev.Transform.World = o;
    }

    public void Update() {
      if (dead) return;
      // lastTime starts at -1, so the first Update only records the time; later ones move by
      // direction times elapsed time times speed.
      if (lastTime > 0) {
        float time = Game.Time() - lastTime;
        Vector3 tmp = direction;
        tmp.Multiply(time * speed);
        position.Add(tmp);
      }
      lastTime = Game.Time();
      // Once dead, Render and Update return immediately.
      if (lastTime > deathTime) dead = true;
    }
  }
  public class Player : Entity {
    protected Map map;
    private Game owner;
    protected int lives;
    public Map Map {
      set { map = value; }
    }
    protected int c2h5oh = 0;
    protected readonly int deliriumThreshold = 100;
    public int C2H5OH => c2h5oh;
    public bool delirium = false;
    public bool Delirium => c2h5oh >= deliriumThreshold;
    protected int score = 0;
    public int Score {
      get { return score; }
      set { score = value; }
    }
    public bool Alive => lives > 0;
    public int Lives => lives;

    public void Killed() 
    {
      // Lives stop at zero, which makes Alive false and skips Render.
      if (lives > 0) lives--;
      Detox();
    
    }

    public Player(Game owner,Device dev, string fileName) : base(dev,fileName) {
      lives = 5;
      this.owner = owner;

 
      OnItemPicked += OnItemPickedHandler;
      blitkomet = new ParticleSystem(dev, 10000, position, direction);
    }

    public void Detox() => c2h5oh = 0;
    float detoxTime = -1;
    float lastSoundPlay = 0;

    public event Game.GameEventHandler OnItemPicked;

    ParticleSystem blitkomet;

    protected override void Update() {
      MapCell mc = map[mapPosition];
      if (mc.Entity == MapCell.EntityType.Rum || 
          mc.Entity == MapCell.EntityType.Absinth) 
        OnItemPicked?.Invoke(this, mapPosition.X, mapPosition.Y);
      // The end cell finishes the level only once the map holds no items.
      if (mc.Entity == MapCell.EntityType.End && !map.HasItem()) owner.EndLevel();

      // A detoxTime of -1 means no reset is pending.
      if (detoxTime>0 && detoxTime < Game.Time()) {
        Detox();
        detoxTime = -1;
      }

      base.Update();
    }

    public override void Render() 
    {
      if (!Alive) return;



      blitkomet.Position = position;

      // Particles get a zero direction while moving and the player's direction while standing
      // still.
      if (moving) blitkomet.Direction = new Vector3(0, 0, 0); else blitkomet.Direction = direction;

      base.Render();

      if (Delirium) blitkomet.Render();

      // lastSoundPlay is set on every Render, so during delirium the sound is requested each frame
      // after the first that follows within one time unit.
      if (Delirium && lastSoundPlay>0 &&Game.Time() < lastSoundPlay + 1)owner.SFXPlay(SoundFX.SFX.Blinker);
      lastSoundPlay = Game.Time();
  
    }
    protected void OnItemPickedHandler(object sender, int x, int y) {

      var item = map.Data[x, y].Entity;

      // While a reset is pending, the level does not rise, but score and sound still apply.
      if (detoxTime <= 0) {
        // Absinth adds 10 and other items 40; for example, three 40 items give 40, 80, 120, and
        // 120 reaches the threshold of 100.
        c2h5oh += (item == MapCell.EntityType.Absinth) ? 10 : 40;
        if (Delirium)  detoxTime = Game.Time() + 10;
        blitkomet = new ParticleSystem(dev, 1000, position, direction);
      }


 
      score += (item == MapCell.EntityType.Absinth) ? 10 : 40;
      owner.SFXPlay((item == MapCell.EntityType.Absinth) ? SoundFX.SFX.Absinth : SoundFX.SFX.Rum);

      // Clearing the cell stops Update from raising the event again on this spot.
      map.Data[x, y].Entity = MapCell.EntityType.None;
    }

    public void PlayerKillMonster() => score += 150;
  }
}
