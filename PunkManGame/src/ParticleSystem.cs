/*
 * Draws a fixed pool of particles that share one texture and one unit quad held in a vertex
 * buffer. Render updates and draws each live particle and refills any empty or dead slot with a
 * fresh one from NewParticle. The pool therefore fills during the first frame, and a refilled slot
 * is first drawn on the next frame. Alpha blending is switched on only for the drawing loop.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace PunkMan.Game
{
	public class ParticleSystem
	{
		Particle[] particle;
		Random randomek;
		Device dev;
		Microsoft.DirectX.Direct3D.Texture blitka;
		Vector3 position;
		Vector3 direction;
		VertexBuffer vb;

		public Vector3 Position 
		{
			get { return position; }
			set { position = value; }
		}
		public Vector3 Direction 
		{
			get { return direction; }
			set { direction = value; }			
		}

		public ParticleSystem(Device dev, int count, Vector3 position, Vector3 direction)
		{
			this.dev = dev;
			this.position = position;
			this.direction = direction;
			particle = new Particle[count];
			randomek = new Random();
			blitka = TextureLoader.FromFile(dev, Game.GetDataFilePath("artwork\\particle.png"));
			vb = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 4, dev, Usage.WriteOnly,
				CustomVertex.PositionNormalTextured.Format, Pool.Default);
			// The buffer lives in the default pool, so its contents are rewritten whenever Created
			// fires; the direct call fills it the first time.
			vb.Created += new EventHandler(this.OnDeviceReset);
			OnDeviceReset(vb, null);
		}

		private void OnDeviceReset(object sender, EventArgs args)
		{
			VertexBuffer buffer = (VertexBuffer)sender;
			CustomVertex.PositionNormalTextured[] vertices = (CustomVertex.PositionNormalTextured[])buffer.Lock(0, 0);
			// The corners are (0,0), (1,0), (0,1) and (1,1) at z = 1, with V flipped so the
			// texture's top row sits at y = 1.
			vertices[0].Position = new Vector3(0.0f, 0.0f, 1.0f);
			vertices[0].Tu = 0;
			vertices[0].Tv = 1;
			vertices[1].Position = new Vector3(1.0f, 0.0f, 1.0f);
			vertices[1].Tu = 1;
			vertices[1].Tv = 1;
			vertices[2].Position = new Vector3(0.0f, 1.0f, 1.0f);
			vertices[2].Tu = 0;
			vertices[2].Tv = 0;
			vertices[3].Position = new Vector3(1.0f, 1.0f, 1.0f);
			vertices[3].Tu = 1;
			vertices[3].Tv = 0;
			for(int i = 0; i < 4; i++)
			{
				vertices[i].Normal = new Vector3(0.0f, 0.0f, -1.0f);
			}
			buffer.Unlock();
		}

		private Particle NewParticle()
		{
			// Next(4) % 2 gives each sign even odds; Y gets no sign, so start points never lie
			// below position.
			float nx = (randomek.Next(4) % 2 == 0) ? (1) : (-1);
			float ny = (randomek.Next(4) % 2 == 0) ? (1) : (-1);
			float dirx = randomek.Next(100) * 0.01f * nx;
			float diry = randomek.Next(100) * 0.01f;
			float dirz = randomek.Next(100) * 0.01f * ny;
			Vector3 newDirection = new Vector3(dirx, diry, dirz);
			newDirection.Normalize();
			newDirection.Add(position);

			Vector3 vecdir = direction;
			vecdir.Normalize();

			// Lifetime ranges from 0 to 0.495 in steps of 0.005.
			float lifeTime = randomek.Next(100) * 0.005f;
			return new Particle(dev, vb, blitka, newDirection, vecdir, randomek.Next(100) * 0.1f, lifeTime);
		}

		public void Render()
		{
			dev.RenderState.AlphaBlendEnable = true;
			for (int i = 0; i < particle.Length; i++)
			{
				Particle p = particle[i];
				if (p != null && p.Dead == false)
				{
					p.Update();
					p.Render();	
				}
				else
				{
					particle[i] = NewParticle();	
				}
			}

			dev.RenderState.AlphaBlendEnable = false;
		}
	}
}
