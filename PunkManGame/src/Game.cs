namespace PunkMan.Game
{
    using global::System;
    using global::System.Collections;
    using global::System.Diagnostics;
    using global::System.Drawing;
    using global::System.IO;
    using global::System.Windows.Forms;
    using global::Microsoft.DirectX;
    using global::Microsoft.DirectX.Direct3D;
    using global::Microsoft.DirectX.DirectInput;
    using PunkMan.Shared;

    using TexMgr = global::PunkMan.Shared.TextureManager;
    using Point = global::System.Drawing.Point;
    using Device = global::Microsoft.DirectX.Direct3D.Device;
    using InputDevice = global::Microsoft.DirectX.DirectInput.Device;
    using Font = global::Microsoft.DirectX.Direct3D.Font;
    using DeviceType = global::Microsoft.DirectX.Direct3D.DeviceType;

    /// <summary>
    /// Main class for game
    /// </summary>
    public partial class Game: Form
    {
        static private bool god         = false;
        static public  bool running     = true;
        static public  bool paused = false;


        private bool fps;

        public void SFXPlay(SoundFX.SFX sfx) { this.sfx.Play(sfx); }

        public delegate void GameEventHandler(object sender, int x, int y);

        private Device display;
        private InputDevice keyboard;
        private VertexBuffer data;

        /// <summary>
        /// Current level
        /// </summary>
        private PunkMan.Shared.Map map;

        /// <summary>
        /// Player
        /// </summary>
        Player punker;

        /// <summary>
        /// Everything except the player and walls
        /// </summary>
        EntityManager entityMgr;

        /// <summary>
        /// Template of HUD for setup entities on game area
        /// </summary>
        Bitmap hudTemplate;


        /// <summary>
        /// Sound FX
        /// </summary>
        SoundFX sfx;

        /// <summary>
        /// Media player
        /// </summary>
        Jukebox jukebox;

        /// <summary>
        /// Display and set the top score
        /// </summary>
        TopScore topscore;

        /// <summary>
        /// Manage textures
        /// </summary>
        TexMgr texMgr;

        public Game(bool fps)
        {
            this.fps = fps;
            // The level stops while the window is not active.
            Deactivate += delegate { Pause(); };
            Activated += delegate { UnPause(); };
            // Behind and above the player; farther off in delirium.
            camDistanceNormal = new Vector3(0, 10, -8);
            camDistanceDelirium = new Vector3(0, 16, -14);
            camLastTime = -1;
            // The HUD is laid out for 800x600.
            ClientSize = new Size(800, 600);

            sfx = new SoundFX(this, GetDataFilePath("sfx"),
                new string[] { "rum.wav", "absinth.wav", "killed.wav", "killing.wav", "blinker.wav" });
            jukebox = new Jukebox();
            jukebox.PlaylistFromDirectory(GetDataFilePath("music"));
            jukebox.Play();
        }

        /// <summary>
        /// Initializes the game
        /// </summary>
        public bool Init()
        {
    
            try
            {
                keyboard = new InputDevice(SystemGuid.Keyboard);
                keyboard.Acquire();

                PresentParameters pParams = new PresentParameters();
                pParams.EnableAutoDepthStencil = true;
                pParams.AutoDepthStencilFormat = DepthFormat.D16;
                pParams.BackBufferFormat = Format.Unknown;
                pParams.Windowed = true; 
                pParams.SwapEffect = SwapEffect.Discard; 
                display = new Device(0, DeviceType.Hardware, this, 
                    CreateFlags.SoftwareVertexProcessing, 
                    pParams);
                display.DeviceReset += new System.EventHandler(this.OnResetDevice);
                OnCreateDevice(display, null);
                OnResetDevice(display, null);
                InitHUD();
            }
            catch(Exception x)
            {
                LogFile.WriteLine("Initialize error: {0}", x.ToString());
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Creates the device and any objects that depend on it.
        /// </summary>
        /// <param name="sender">The device object</param>
        /// <param name="args">Event Arguments</param>
        public void OnCreateDevice(object sender, EventArgs args)
        {
            Device dev = (Device)sender;

            data = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 
                100, dev, 
                Usage.WriteOnly, CustomVertex.PositionNormalTextured.Format, Pool.Default);
            data.Created += new EventHandler(OnCreateData);
            OnCreateData(data, null);
        }

        /// <summary>
        /// Resets the device and things like render states.
        /// </summary>
        /// <param name="sender">The device object</param>
        /// <param name="args">Event Arguments</param>
        public void OnResetDevice(object sender, EventArgs args)
        {
            Device dev = (Device)sender;

            dev.RenderState.CullMode = Cull.None; 
            dev.RenderState.ZBufferEnable = true;
            dev.RenderState.Lighting = true;
            
            //Init the texture manager
            texMgr = new TexMgr(display, GetDataFilePath("textures"));
        }

        /// <summary>
        /// Creates our geometry.
        /// </summary>
        /// <param name="sender">The vertex buffer object</param>
        /// <param name="args">Event Arguments</param>
        public void OnCreateData(object sender, EventArgs args)
        {
            VertexBuffer vb = (VertexBuffer)sender;
            // Lock(0,0) locks the whole buffer; it must be unlocked before the device can draw
            // from it.
            CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0,0);

            for(int i = 0;i < 50; i++)
            {
                // Fifty vertex pairs around a unit cylinder of height 2, one pair per step, so the
                // buffer of 100 vertices is filled exactly. Dividing by 49 rather than 50 makes
                // step 49 land on theta = 2π, so the last pair repeats the first position and the
                // seam closes.
                float theta  = (2*(float)Math.PI*i)/(49);

                verts[2*i + 0].Position = new Vector3((float)Math.Sin(theta), -1.0f, (float)Math.Cos(theta));
                verts[2*i + 0].Normal   = new Vector3((float)Math.Sin(theta),  0.0f, (float)Math.Cos(theta));
                // Tu runs from 0 at i = 0 to 1 at i = 49, so the texture wraps exactly once around
                // the cylinder with no gap at the seam.
                verts[2*i + 0].Tu = ((float)i)/(49);
                verts[2*i + 0].Tv = 1.0f;
                verts[2*i + 1].Position = new Vector3((float)Math.Sin(theta),  1.0f, (float)Math.Cos(theta));
                verts[2*i + 1].Normal   = new Vector3((float)Math.Sin(theta),  0.0f, (float)Math.Cos(theta));
                verts[2*i + 1].Tu = ((float)i)/(49);
                verts[2*i + 1].Tv = 0.0f;
            }

            vb.Unlock();
        }

        #region Camera handling
        /// <summary>
        /// Position of the camera
        /// </summary>
        Vector3 camPos;

        /// <summary>
        /// Last time the camera moved
        /// </summary>
        float   camLastTime;

        /// <summary>
        /// Relative position of the camera to the player
        /// </summary>
        readonly Vector3 camDistanceNormal;

        /// <summary>
        /// Relative position of the camera to the player in delirium
        /// </summary>
        readonly Vector3 camDistanceDelirium;

        /// <summary>
        /// Sets up the camera.
        /// </summary>
        private void SetupMatrices()
        {
            //Calculate the position of the camera based on the players position
            Vector3 camDist = punker.Delirium ? camDistanceDelirium : camDistanceNormal;
            // A negative camLastTime means no earlier frame, so the camera snaps straight to its
            // target; afterwards it follows the player smoothly.
            if(camLastTime < 0)
            {
                camPos = camDist;
                camPos.Add(punker.Position);
            }
            else
            {
                Vector3 newCamPos = camDist;
                newCamPos.Add(punker.Position);
                // dt is the time since the last frame in game seconds, which exclude pauses. It is
                // capped at 1 so Lerp never overshoots: with a 0.25 s frame the camera covers a
                // quarter of the remaining distance.
                float dt = Time() - camLastTime;
                if(dt > 1) dt = 1;
                camPos = Vector3.Lerp(camPos, newCamPos, dt);
            }
            camLastTime = Time();
            Vector3 target = punker.Position;
            display.Transform.View = Matrix.LookAtLH(camPos, target, new Vector3(0,1,0));
            // Divided as floats, so 800x600 gives 1.33. The ternary only guards against division by
            // zero when the window is minimised.
            float aspect = (float)Width / (Height > 0 ? Height : 1);
            // The near plane is 1 and the far plane is 100, so geometry beyond 100 units from the
            // camera is clipped.
            display.Transform.Projection = Matrix.PerspectiveFovLH((float)Math.PI/4, aspect, 1, 100);
        }
        #endregion

        #region Lights handling
        private void SetupLights()
        {
            //Set up a material. The material here just has the diffuse and ambient
            //colors set to white. Note that only one material can be used at a time.
            Material mtrl = new Material();
            Color lightColor = Color.White;
            mtrl.Diffuse = lightColor;
            mtrl.Ambient = lightColor;
            display.Material = mtrl;

            //Set up a white, directional light pointing down.
            //Note that many lights may be active at a time (but each one slows down
            //the rendering of our scene). However, here we are just using one. Also,
            //we need to set the D3DRS_LIGHTING renderstate to enable lighting
            display.RenderState.Ambient = Color.LightGray;
            display.Lights[0].Type = LightType.Directional;
            display.Lights[0].Diffuse = Color.White;
            display.Lights[0].Specular = Color.Yellow;
            // A directional light ignores Position; only Direction (straight down) affects the
            // shading.
            display.Lights[0].Position = punker.Position;
            display.Lights[0].Direction = new Vector3(0,-1,0);
            display.Lights[0].Enabled = true;
        }
        #endregion

        #region Setup texture
        private void SetupTexture()
        {
            // Set texture states. 
            display.TextureState[0].ColorOperation = TextureOperation.Modulate;
            display.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
            display.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            // Alpha is taken from the texture alone, so texture transparency is not mixed with the
            // diffuse alpha.
            display.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;

            //Setup filtering
            display.SamplerState[0].MagFilter = TextureFilter.Linear;
            display.SamplerState[0].MinFilter = TextureFilter.Linear;

            // RenderHUD turns blending on every frame, so it must be switched off here before the
            // 3D scene is drawn again.
            display.RenderState.AlphaBlendEnable = false;
        }
        #endregion

        /// <summary>
        /// Draws the scene.
        /// </summary>
        protected override void OnPaint(PaintEventArgs args)
        {
            Render();
        }

        #region Event handler
        /// <summary>
        /// Handle events in dependence of actual game state.
        /// </summary>
        protected bool HandleEvents()
        {
            KeyboardState keys = keyboard.GetCurrentKeyboardState();
            // Each arrow test checks the tile next to the player and moves only if that tile
            // exists and is walkable. A null tile means the move would leave the map.
            Point playerPos = punker.MapPosition;

            //LEFT ARROW
            if(keys[Key.LeftArrow])
            {
                playerPos.X--;
                if(map[playerPos] != null && map[playerPos].Walkable) punker.MoveTo(Entity.MoveDirection.Left);
            }

            //RIGHT ARROW
            if(keys[Key.RightArrow])
            {
                // playerPos is reloaded from the player here because the left-arrow branch may
                // already have changed it.
                playerPos = punker.MapPosition;
                playerPos.X++;
                if(map[playerPos] != null && map[playerPos].Walkable) punker.MoveTo(Entity.MoveDirection.Right);
            }

            //UP ARROW
            if(keys[Key.UpArrow])
            {
                playerPos = punker.MapPosition;
                // Up increases the map Y coordinate and Down decreases it.
                playerPos.Y++;
                if(map[playerPos] != null && map[playerPos].Walkable) punker.MoveTo(Entity.MoveDirection.Up);
            }

            //DOWN ARROW
            if(keys[Key.DownArrow])
            {
                playerPos = punker.MapPosition;
                playerPos.Y--;
                if(map[playerPos] != null && map[playerPos].Walkable) punker.MoveTo(Entity.MoveDirection.Down);
            }

            //ESC
            if(keys[Key.Escape])
                return false;

            //ALT+ENTER or F: ChangeScreen
            if(keys[Key.Return] && keys[Key.LeftAlt] || keys[Key.F])
            {
                fullscreen = !fullscreen;
                SwitchFullscreen();
            }

            //N: next song, M: previous song
            if(keys[Key.N]) jukebox.Next();
            else if(keys[Key.M]) jukebox.Prev();

            return true;
        }
        #endregion

        /// <summary>
        /// Fullscreen test
        /// </summary>
        private void SwitchFullscreen()
        {
            // __fullscreen holds the mode last applied and fullscreen holds the requested mode;
            // work is done only when they differ.
            if(__fullscreen != fullscreen)
            {
                __fullscreen = fullscreen;
                PresentParameters pParams = new PresentParameters();
                pParams.EnableAutoDepthStencil = true;
                pParams.AutoDepthStencilFormat = DepthFormat.D16;
                pParams.BackBufferFormat = Format.Unknown;
                pParams.Windowed = !fullscreen; 
                pParams.SwapEffect = SwapEffect.Discard; 
                LogFile.WriteLine("fullscreen switch");
                
            }
        }

        /// <summary>
        /// Cleans up the device when the object is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the device is released here; the other resources are released in Run.
            if(disposing && display != null) display.Dispose();
            display = null;
            base.Dispose(disposing);
        }

        #region HUD

        VertexBuffer vbHUD;
        Texture hudPointTex;
        Texture hudLiveTex;
        Font HudFont;
        Texture hudTex; 
        
       private void InitHUD()
       {
            //HUD Vertex buufer
            vbHUD = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 4, display, Usage.WriteOnly, 
                CustomVertex.PositionNormalTextured.Format, Pool.Default);
            // Vertex buffers in Pool.Default are lost on device reset, so the Created handler
            // refills them whenever the buffer is recreated.
            vbHUD.Created += new System.EventHandler(this.OnCreateHUDVertexBuffer);
            OnCreateHUDVertexBuffer(vbHUD, null); 

            //Load hud final file
            hudTex = TextureLoader.FromFile(display, GetDataFilePath("artwork\\hud.png"));

            //Load HUD template file
            // GDI+ under Mono takes only the platform's separator.
            hudTemplate = new Bitmap(GetDataFilePath("artwork\\hud.png").Replace('\\', Path.DirectorySeparatorChar));
            
            //Load points file
            hudPointTex = TextureLoader.FromFile(display, GetDataFilePath("artwork\\hud_point.png"));

            //Load lives file
            hudLiveTex = TextureLoader.FromFile(display, GetDataFilePath("artwork\\hud_live.png"));

            //Load font for score, FPS and BTLS(nbrOfBottles)
            HudFont = new Font(display, new System.Drawing.Font("Arial", 12));
        }

        /// <summary>
        /// Creates our geometry.
        /// </summary>
        /// <param name="sender">The vertex buffer object</param>
        /// <param name="args">Event Arguments</param>
        private void OnCreateHUDVertexBuffer(object sender, EventArgs args)
        {
            VertexBuffer vb = (VertexBuffer)sender;
            CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0, 0);
            // This is a unit quad from (0,0) to (1,1) laid out as a triangle strip. Callers scale
            // and translate it through the world matrix to the size and place they need.
            verts[0].Position = new Vector3(0, 0, 1);
            verts[0].Tu = 0.0f;
            verts[0].Tv = 1.0f;
            verts[1].Position = new Vector3(1, 0, 1);
            verts[1].Tu = 1.0f;
            verts[1].Tv = 1.0f;
            verts[2].Position = new Vector3(0, 1, 1);
            verts[2].Tu = 0.0f;
            verts[2].Tv = 0.0f;
            verts[3].Position = new Vector3(1, 1, 1);
            verts[3].Tu = 1.0f;
            verts[3].Tv = 0.0f;
            for(int i = 0; i < 4; i++) verts[i].Normal = new Vector3(0, 0, -1);
            vb.Unlock();
        }
        #endregion

        #region get path for files
        static public string GetDataFilePath(string name)
        {
            string runDir = Application.StartupPath;
            
            // The data folder is looked for at one, three and then four levels above the exe
            // directory. The last path is returned even if it does not exist.
            string relDataDir = runDir + @"\..\data";
            string embDataDir = runDir + @"\..\..\..\data";
            string outDataDir = runDir + @"\..\..\..\..\data";

            if(Directory.Exists(relDataDir)) return relDataDir + @"\" + name;
            else if(Directory.Exists(embDataDir)) return embDataDir + @"\" + name;
            return outDataDir + @"\" + name;
        }
        #endregion

        #region HUD drawing & gen. scene info

        private int __lastFpsTime;
        private int __frames;
        private float __lastFps;

        private float FPS()
        {
            int curTime = Environment.TickCount;
            // The FPS value is recomputed only every 5 seconds, in frames per second: 250 frames in
            // 5000 ms gives 50.
            if(__lastFpsTime + 5000 < curTime)
            {
                // On the very first call __lastFpsTime is 0 and no frame is counted yet, so the
                // first sample gives 0.
                __lastFps = __frames*1000f/(curTime - __lastFpsTime);
                __lastFpsTime = curTime;
                __frames = 0;
            }
            ++__frames;
            return (float)Math.Round(__lastFps);
        }
        public void RenderHUD()
        {
            // An orthographic projection of Width x Height with an identity view puts the screen
            // centre at the origin, one unit per pixel.
            display.Transform.Projection = Matrix.OrthoLH(Width, Height, 0.0f, 1.0f);
            display.Transform.View = Matrix.Identity;
            // The unit quad is stretched to the full window and then shifted by half the size, so
            // it covers the screen from its bottom-left corner.
            Matrix mat = Matrix.Scaling(Width, Height, 1);
            mat.Multiply( Matrix.Translation(-((float)Width)/2, -((float)Height)/2, 0) );
            display.Transform.World = mat;
            display.SetTexture(0, hudTex);
            display.TextureState[0].ColorOperation = TextureOperation.Modulate;
            display.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
            display.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;

            //Enable alpha blend
            display.RenderState.AlphaBlendEnable = true;
            display.RenderState.SourceBlend = Blend.SourceAlpha;
            display.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            /*The blending process is to take the source (transparent) texture, and the existing scene (display)
             * which are placed into the Source and Destination blend factors. These blend factors are multiplied
             * by the Alpha channels of each piece of geometry and placed back into the blend, which is finally
             * applied to the scene background. So an Alpha of 0 allows all of the background through, 
             * and an Alpha of 1 allows none. */

            //Disable Z-Buffers
            display.RenderState.ZBufferEnable = false;
            display.RenderState.Lighting = false;
            display.SetStreamSource(0, vbHUD, 0);
            // Two triangles from the four-vertex strip make one quad.
            display.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

            //Draw and scale fuel bar
            int fuel = punker.C2H5OH;
                //Nemuze tankovat pres okraj
                if(fuel > 140) fuel = 140;
            // The drink value is capped at 140 and mapped to 0..1, so the bar never draws past its
            // frame.
            float fuelPart = (float)fuel/140;
            // The full bar width is 712*712/800 ≈ 633 pixels, fixed regardless of window width.
            // For example, fuel 70 gives 0.5*633 ≈ 316.
            int width = (int)(fuelPart*712*712/800);
            
            //width/800*712 je to co realne chci + aby se to nepretekalo, odstrih
            mat = Matrix.Scaling(width, (float)5*Height/600, 1.0f);
            // These offsets are given in 800x600 design coordinates and scaled to the current
            // window: at 1024x768, dx = 80 and dy = 23.
            int dx = 63*Width/800;
            int dy = 18*Height/600;
            
            mat.Multiply( Matrix.Translation(-((float)Width)/2+dx, ((float)Height)/2-dy, 0));
            display.Transform.World = mat;
            display.SetTexture(0, hudPointTex);
            display.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

            //Draw Lives
            mat = Matrix.Scaling(64, 64, 1);
            display.SetTexture(0, hudLiveTex);
            for(int i = 0; i < punker.Lives; i++)
            {
                Matrix tm = mat;
                // (-Width)/2 is integer division, so for odd widths the position is off by up to
                // one pixel.
                tm.Multiply(Matrix.Translation((-Width)/2+(i*64+10), -Height/2+10, 0));

                display.Transform.World = tm;
                display.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
            // Text rows start 64 design pixels down and are spaced 20 pixels apart: score,
            // optional FPS, then the remaining bottle count.
            HudFont.DrawText(null, "score: " + punker.Score, new Rectangle(10, 64*Height/600, 100, 100), 
                DrawTextFormat.None, Color.LightGreen);
            if(fps) HudFont.DrawText(null, "FPS: " + FPS(), new Rectangle(10, 64*Height/600+20, 100, 100), 
                DrawTextFormat.None, Color.LightGreen);

            string txt = "BTLS: " + map.PickableItemCount();
            HudFont.DrawText(null, txt, new Rectangle(10, 64*Height/600+40, 100, 100), 
                DrawTextFormat.None, Color.LightGreen);

        }

        #endregion

        /// <summary>
        /// Draws the scene.
        /// </summary>
        public void Render()
        {
            if(display == null) return;

            // Clear the backbuffer and the zbuffer
            display.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);

            // Begin the scene
            display.BeginScene();

            // Setup the world, view, and projection matrices
            display.Transform.World = Matrix.Identity;

            // RenderHUD turns lighting and the Z-buffer off each frame, so both are turned back on
            // here before the 3D scene is drawn.
            display.RenderState.Lighting = true;
            display.RenderState.ZBufferEnable = true;

            SetupLights();
            // Lights must be set up before the camera matrices, because they both read
            // punker.Position for this frame.
            SetupMatrices();

            SetupTexture();
            // Render the scene
            RenderAll();

            // End the scene
            display.EndScene();
            display.Present();
        }

        /// <summary>
        /// Render everything
        /// </summary>
        public void RenderAll()
        {
            // The whole map is drawn every frame, with no culling against the view.
            map.Render(0, 0, map.DataWidth - 1, map.DataHeight - 1);
            punker.Render();
            entityMgr.RenderMonsters();
            entityMgr.RenderBottles();
            entityMgr.RenderEndMark();
            // The HUD must be drawn last because it turns off depth testing and replaces the view
            // and projection matrices.
            RenderHUD();
        }

        #region Loading

        /// <summary>
        /// Loads the map
        /// </summary>
        /// <param name="map">The map to load</param>
        public void LoadMap(string map)
        {
            this.map = new PunkMan.Shared.Map(display, texMgr, map);
            // The player is created in PlayLevel before LoadMap, so the entity manager receives
            // the current player.
            entityMgr = new EntityManager(this, punker, this.map, display);
            punker.Map = this.map;
        }
        /// <summary>
        /// Resets the map after player death.
        /// </summary>
        public void ResetMap()
        {
            // Only entities are reset after a death; the map is not reloaded, so collected bottles
            // stay collected.
            entityMgr.Clear(map.MonsterCount());
        }
        #endregion

        /// <summary>
        /// Called when player has been killed
        /// </summary>
        public void PlayerDeath()
        {
            // In god mode a death has no effect: no life is lost and the entities are not reset.
            if(god) return;
            punker.Killed();
            // The level loop ends only when the player has no lives left; an earlier EndLevel is
            // kept.
            running = running && punker.Alive;
            ResetMap();
        }

        /// <summary>
        /// Called when player colides with end of level.
        /// </summary>
        public void EndLevel()
        {
            running = false;
        }

        #region Pause support
        /// <summary>
        /// Time of last pause start
        /// </summary>
        int    __pauseStart;

        /// <summary>
        /// Total time during pauses
        /// </summary>
        static float   pauseDelta = 0;

        /// <summary>
        /// Start pausing
        /// </summary>
        public void Pause()
        {
            // Calling Pause twice overwrites the start time, so the first part of the pause is not
            // counted.
            __pauseStart = Environment.TickCount;
            paused = true;
        }

        /// <summary>
        /// End pausing
        /// </summary>
        public void UnPause()
        {
            // Without this guard, an UnPause with no Pause before it would add a bogus interval to
            // pauseDelta.
            if(!paused) return;
            float actPause = (Environment.TickCount - __pauseStart)*0.001f;
            // pauseDelta is static and only ever grows, so Time() stays continuous across pauses
            // for every Game instance.
            pauseDelta += actPause;
            paused = false;
        }

        /// <summary>
        /// Game pause supporting time counter
        /// </summary>
        /// <returns></returns>
        static public float Time()
        {
            // TickCount wraps after about 24.9 days of uptime. Going to float in seconds also
            // loses sub-second precision as the uptime grows.
            float t = Environment.TickCount*0.001f;
            return t - Game.pauseDelta;
        }
        #endregion

        #region Level driver functions
        
        public int Score()
        {
            return punker.Score;
        }

        /// <summary>
        /// Types of level end = player victory, loose or chicken - he does not like monsters 
        /// scary monstersa and crazy spiders
        /// </summary>
        public enum LevelEndType
        {
            PlayerWin,
            PlayerLoose,
            PlayerChicken
        }

        /// <summary>
        /// Plays one level and returns LevelEndCondition and sets new model for player.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="playerModel"></param>
        /// <returns></returns>
        public LevelEndType PlayLevel(string map, string playerModel)
        {
            running = true;
            punker = new Player(this, display, playerModel);
            LoadMap(map);
            // Created turns false when the form is destroyed, which also ends the loop.
            while(Created && running) //Simple event loop
            {
                if(!paused)
                {
                    // Escape ends the level at once, before rendering.
                    if(!HandleEvents()) return LevelEndType.PlayerChicken;
                    Render();
                    // SwitchFullscreen itself compares the two flags, so this extra check only
                    // avoids the call.
                    if(__fullscreen != fullscreen) SwitchFullscreen();
                }
                // Window messages are pumped even while paused, so the form stays responsive.
                System.Windows.Forms.Application.DoEvents();
            }

            // A level ended by EndLevel with lives left counts as a win. Running out of lives
            // counts as a loss.
            if(punker.Alive)
                return LevelEndType.PlayerWin;
            return LevelEndType.PlayerLoose;
        }

        /// <summary>
        /// Plays whole level set
        /// </summary>
        /// <returns>Score in result</returns>
        public int RunGame(string levelSetDir)
        {
            LevelEndType retType = LevelEndType.PlayerWin;

            //Read levels to ArrayList
            ArrayList levels = new ArrayList();
            // Levels are played in the order Directory.GetFiles returns them, which is not
            // guaranteed to be sorted.
            foreach(string file in Directory.GetFiles(levelSetDir, "*.xml"))
                levels.Add(file);

            //Run one level after another until player is alive
            int i;
            for(i = 0; i < levels.Count; i++)
            {
                retType = PlayLevel((string)levels[i], GetDataFilePath("models\\krocpunk.x"));
                // The set ends at the first level that is not won, whether lost or quit with
                // Escape.
                if(retType != LevelEndType.PlayerWin) break;
            }

            // punker is created by PlayLevel, so an empty level folder leaves it null here and
            // scores 0.
            return punker == null ? 0 : punker.Score;
        }
        #endregion

        /// <summary>
        /// The application's entry point.
        /// </summary>
        public void Run()
        {
            if(!Init())
            {
                /*I know that i shod just do throw exception to main, but the Run function is used by alternative*/
                MessageBox.Show("Initialization failed. See data/Log.txt for more informations.");
            }
            else
            {
                topscore = new TopScore(this, display, keyboard);

                this.Show();
                string [] menu ={"New Game", "TOP score", "exxiit"};
                
                Menu mn = new Menu(this, display, keyboard);
                bool end = false;
                while(!end)
                {
                    // The menu reads live key state, so a held Escape or Return from the game
                    // would otherwise select an item straight away.
                    System.Threading.Thread.Sleep(250); //to skip menu choice selected by interrupted game end
                    int sel = mn.Execute(menu, true);
                    // -1 means Escape was pressed, and it ends the program just like choosing the
                    // exit item.
                    if(sel == -1) end = true;
                    else if(sel == 0)
                    {
                        int result = RunGame(GetDataFilePath("maps"));
                        // A result is entered only when it is strictly greater than the lowest
                        // stored score.
                        if(result > topscore.MinScore())
                        {
                            string n = topscore.ReadName();
                            topscore.Put(n, result);
                        }
                    }
                    else if(sel == 1)
                    {
                        topscore.Show();
                    }
                    else if(sel == 2)
                    {
                        end = true;
                    }
                }

                // The keyboard is released before the objects that use it are disposed.
                keyboard.Unacquire();

                // Release our objects
                topscore.Store();
                jukebox.Dispose();
                display.Dispose();
                keyboard.Dispose();
                
            }
        }

        bool fullscreen;
        bool __fullscreen;
        public static StreamWriter LogFile;

        /// <summary>
        /// Default entry point for C# app.
        /// </summary>
        /// <param name="args">Command line parameters</param>
        public static void Main(string[] args)
        {
            // The log is created before anything else so that start-up failures can be recorded.
            // GetDataFilePath may fall back to a folder that does not exist.
            LogFile = new StreamWriter(GetDataFilePath("Log.txt"));
            try
            {
                bool fps = false;
                string map = "";
                if(args.Length > 0)
                {
                    // If -map is the last argument, args[i + 1] is out of range; that exception is
                    // caught below and logged.
                    for(int i=0; i<args.Length; i++)
                    {
                        if(args[i].Equals("-fps"))
                            fps = true;
                        else if(args[i].Equals("-map"))
                            map = args[i + 1];
                    }
                }

                // An empty map means the normal menu. Otherwise the game starts with the given
                // level file.
                if(map.Equals("")) new Game(fps).Run(); 
                else
                {
                    LogFile.WriteLine("Playing level {0}", map);
                    Game game = new Game(fps);
                    if(!game.Init())
                    {
                        MessageBox.Show("Initialization failed");
                        LogFile.Close();
                        return;
                    }
                    game.topscore = new TopScore(game, game.display, game.keyboard);
                    game.Show();
                    game.PlayLevel(map, GetDataFilePath("models\\krocpunk.x"));
                }
            }
            catch(Exception e)
            {
                LogFile.WriteLine("Exception: {0}", e.ToString());
                LogFile.WriteLine("Exception stack: {0}", e.StackTrace);
                MessageBox.Show(null, "Exception occures. See Log.txt file for more description on exception.", "Something wrong");
            }
            LogFile.Close();
        }
    }

    /// <summary>
    /// Enable to play sounds in game
    /// </summary>
    public class Jukebox: System.IDisposable
    {
        protected ArrayList playlist;
        private int volume;
        protected int itemNo = 0;

        protected  Microsoft.DirectX.AudioVideoPlayback.Audio  playback = null;

        public Jukebox()
        {
            playlist = new ArrayList();
        }

        public int Volume
        {
            get
            {
                return volume;
            }
            set
            {
                // The volume is stored even before playback exists and is applied on the next Open
                // in Play.
                if(playback != null) playback.Volume = value;
                volume = value;
            }
        }

        public void AddSong(string fileName)
        {
            playlist.Add(fileName);
        }

        public void Play()
        {
            if(playlist.Count < 1) return;
            // itemNo is brought back into range before indexing, because the playlist may have
            // shrunk after Clear.
            if(itemNo < 0) itemNo = 0;
            if(itemNo >= playlist.Count) itemNo = 0;
            if(playback != null)
            {
                if(playback.Playing) playback.Stop();
                playback.Open((string)playlist[itemNo]);
                playback.Volume = volume;
            }
            else
            {
                // The Ending handler is attached only once, when the player is created; later
                // songs reuse the same object through Open.
                playback = new Microsoft.DirectX.AudioVideoPlayback.Audio ((string)playlist[itemNo]);
                playback.Ending += new EventHandler(OnEnding);
                playback.Volume = volume;
            }
            playback.Play();
        }

        public void Prev()
        {
            // Prev, Next, Stop and Dispose all require an earlier Play to have created playback;
            // before that, playback is null.
            if(playback.Playing) playback.Stop();
            itemNo--;
            // Stepping back from the first song wraps to the last. With an empty list, itemNo
            // becomes -1 and Play returns at once.
            if(itemNo < 0) itemNo = playlist.Count - 1;
            Play();
        }

        public void Next()
        {
            if(playback.Playing) playback.Stop();
            itemNo++;
            if(itemNo >= playlist.Count) itemNo = 0;
            Play();
        }

        public void Clear()
        {
            playlist.Clear();
        }

        public void Stop()
        {
            if(playback.Playing) playback.Stop();
        }

        private void OnEnding(object sender, EventArgs args)
        {
            // Moving to the next song when one ends loops the playlist forever.
            Next();
        }

        /// <summary>
        /// Initialize playlist with files contained in dir.
        /// </summary>
        /// <param name="dir"></param>
        public void PlaylistFromDirectory(string dir)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dir);
            // Every file in the folder is added, whatever its type. The order is whatever GetFiles
            // returns.
            FileInfo[] files = dirInfo.GetFiles();
            for(int i = 0; i < files.Length; ++i)
                AddSong(files[i].FullName);
        }

        public void Dispose()
        {
            if(playback.Playing) playback.Stop();
            playback.Dispose();
        }
    }

    /// <summary>
    /// Very small class for menu. Maybe somebody want to write graphical version.
    /// </summary>
    public class Menu
    {
        /// <summary>
        /// Initialize menu execution class.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="dev"></param>
        /// <param name="devi"></param>
        public Menu(Game owner, Device dev, InputDevice devi)
        {
            this.owner = owner;
            this.devInp = devi;
            this.dev = dev;
            this.font = new Font(dev, new System.Drawing.Font("Arial", 32));
            vb = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 4, dev, Usage.WriteOnly, 
                CustomVertex.PositionNormalTextured.Format, Pool.Default);
            vb.Created += new System.EventHandler(this.OnCreateVB);
            OnCreateVB(vb, null);
            tex = TextureLoader.FromFile(dev, Game.GetDataFilePath("artwork\\menu.jpg"));
        }

        private Device      dev;
        private InputDevice devInp;

        private bool        end;
        private bool        esc;

        /// <summary>
        /// Creates our geometry.
        /// </summary>
        /// <param name="sender">The vertex buffer object</param>
        /// <param name="args">Event Arguments</param>
        private void OnCreateVB(object sender, EventArgs args)
        {
            VertexBuffer vb = (VertexBuffer)sender;
            CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0, 0);
            verts[0].Position = new Vector3(0, 0, 1);
            verts[0].Tu = 0.0f;
            verts[0].Tv = 1.0f;
            verts[1].Position = new Vector3(1, 0, 1);
            verts[1].Tu = 1.0f;
            verts[1].Tv = 1.0f;
            verts[2].Position = new Vector3(0, 1, 1);
            verts[2].Tu = 0.0f;
            verts[2].Tv = 0.0f;
            verts[3].Position = new Vector3(1, 1, 1);
            verts[3].Tu = 1.0f;
            verts[3].Tv = 0.0f;
            for(int i = 0; i < 4; ++i) verts[i].Normal = new Vector3(0, 0, -1);
            vb.Unlock();
        }

        /// <summary>
        /// Font for rendering menu items.
        /// </summary>
        private Font        font = null;
        
        /// <summary>
        /// Items in menu
        /// </summary>
        private string[]    items = null;
        
        /// <summary>
        /// Active item, where the menu currently is.
        /// </summary>
        private int         active = 0;

        /// <summary>
        /// Play the game engine
        /// </summary>
        private Game        owner = null;

        /// <summary>
        /// Menu texture
        /// </summary>
        VertexBuffer        vb = null;
        Texture             tex = null;

        /// <summary>
        /// Render menu to screen.
        /// </summary>
        private void Render()
        {
            if(dev == null) return;
            if(items == null) return;
            // Clear the backbuffer and the zbuffer
            dev.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);

            // Begin the scene
            dev.BeginScene();

            // Setup the world, view, and projection matrices
            dev.Transform.World = Matrix.Identity;

            // The menu turns off lighting and depth but does not reset alpha blending or the
            // texture, so it inherits state from the last frame drawn.
            dev.RenderState.Lighting = false;
            dev.RenderState.ZBufferEnable = false;

            dev.Transform.World = Matrix.Identity;
            dev.Transform.View = Matrix.Identity;
            dev.Transform.Projection = Matrix.OrthoLH(owner.Width, owner.Height, 0f, 1f);
            

            for(int i = 0; i < items.Length; ++i)
                font.DrawText(null, items[i], new Rectangle(10, 84*owner.Height/600 + i*80, 800, 100),
                    DrawTextFormat.None, i == active ? Color.Red : Color.LightGreen);

            dev.EndScene();
            dev.Present();
        }

        /// <summary>
        /// Execute menu and return selected item.
        /// </summary>
        /// <param name="items">Items to display.</param>
        /// <param name="canEsc">true when it is possible to cancel menu by escape</param>
        public int Execute(string[] items, bool canEsc)
        {
            end = false;
            esc = false;
            // A null list returns -1, the same result as cancelling with Escape.
            if(items == null) return -1;
            this.items = items;
            
            while(!end)
            {
                // The key state is sampled every 75 ms, so a held arrow moves the selection about
                // 13 items per second.
                System.Threading.Thread.Sleep(75); //slow down application (cpu consumption)
                HandleEvents(canEsc);
                Render();
            }
            // When canEsc is false, Escape is ignored in HandleEvents, so esc stays false and a
            // selection is returned.
            if(esc && canEsc) return -1;
            return active;
        }

        /// <summary>
        /// Handle user events.
        /// </summary>
        /// <param name="canEsc"></param>
        private void HandleEvents(bool canEsc)
        {
            KeyboardState keys = devInp.GetCurrentKeyboardState();
            // Only one key is acted on per poll; the order is up, down, enter, escape.
            if(keys[Key.UpArrow]) active--;
            else if(keys[Key.DownArrow]) active++;
            else if(keys[Key.Return]) end = true;
            else if(keys[Key.Escape])
            {
                if(canEsc)
                {
                    end = true;
                    esc = true;
                }
            }
            // The selection wraps at both ends. active is kept between calls, so the menu reopens
            // on the last item chosen.
            if(active < 0) active = items.Length - 1;
            if(active >= items.Length) active = 0;
        }
    }

}
