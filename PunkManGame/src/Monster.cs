/*
 * Moves an enemy across the map by scoring its four neighbouring cells each update and heading for
 * the best one. The score is pulled toward a player seen along a straight walkable line, or away
 * from them during Delirium. Update drives CanSeePlayer and MoveTo, raises OnAttack when monster
 * and player share a cell, then runs the base update.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using PunkMan.Shared;

namespace PunkMan.Game
{
	public class Monster : Entity
	{
		protected Player player;
		protected PunkMan.Shared.Map map;
		protected bool killed = false;
		private Game.GameEventHandler onAttack;

		public Monster(Device dev, PunkMan.Shared.Map map, Mesh mesh, Material[] mat, Microsoft.DirectX.Direct3D.Texture[] tex, Player player)
			: base(dev, mesh, mat, tex)
		{
			moving = false;
			this.map = map;
			this.player = player;
		}

		/// <summary>
		/// Walks from the monster's cell by (dx, dy), checking the player's position before each
		/// step so the starting cell counts too, and stops at a missing or unwalkable cell or at
		/// the map edge.
		/// </summary>
		protected bool CanSeePlayer(int dx, int dy)
		{
			Point pos = Map.Convert(position);
			MapCell cell = map[pos];
			int x = pos.X;
			int y = pos.Y;

			while(cell != null && cell.Walkable)
			{
				if (player.MapPosition.X == x && player.MapPosition.Y == y)
				{
					return true;
				}

				x += dx;
				y += dy;
				if (x < 0 || x >= map.DataWidth || y < 0 || y >= map.DataHeight)
				{
					break;
				}

				cell = map.Data[x, y];
			}

			return false;
		}
		
		public bool Killed
		{
			get { return killed; }
			set { killed = value; }
		}

		public event Game.GameEventHandler OnAttack
		{
			add
			{
				onAttack = (Game.GameEventHandler)
					Game.GameEventHandler.Combine(onAttack, value);
			}
			remove
			{
				if (onAttack != null)
				{
					onAttack = (Game.GameEventHandler)
						Game.GameEventHandler.Remove(onAttack, value);
				}
			}
		}

		protected override void Update()
		{
			bool chase = false;
			int best = 0;
			MoveDirection bestDir = MoveDirection.Up;
			// Adding two modulo four assumes each direction sits two enum values away from its
			// reverse.
			MoveDirection opposite = (MoveDirection)(((int)moveDirection + 2) % 4);
			for (int dir = 0; dir < 4; dir++)
			{
				Point pos = Map.Convert(position);

				MoveDirection newDir = (MoveDirection)dir;
				int dx = 0, dy = 0;
				switch(newDir)
				{
					case MoveDirection.Up:
						pos.Y += 1;
						dy++;
						break;
					case MoveDirection.Down:
						pos.Y -= 1;
						dy--;
						break;
					case MoveDirection.Left:
						pos.X -= 1;
						dx--;
						break;
					case MoveDirection.Right:
						pos.X += 1;
						dx++;
						break;
				}

				MapCell cell = map[pos];
				// A walkable cell scores 100, sighting the player adds or subtracts 10, keeping
				// course adds 2 and reversing costs 5: a walkable reverse cell that sees the
				// player scores 105 and beats a plain forward cell at 102.
				int score = 0;
				if (cell != null && cell.Walkable)
				{
					score = 100;
				}

				if (score > 0 && CanSeePlayer(dx, dy))
				{
					if (player.Delirium)
					{
						score -= 10;
					}
					else
					{
						score += 10;
					}
					chase = true;
				}

				if (newDir == moveDirection)
				{
					// istnieje tendencja do utrzymania kierunku ruchu
					score += 2;
				}

				if (newDir == opposite)
				{
					// istnieje nieznaczna tendencja do unikania zawracania
					score -= 5;
				}

				// The strict comparison keeps the first of tied directions; if nothing scores
				// above zero, bestDir stays Up.
				if (best < score)
				{
					best = score;
					bestDir = newDir;
				}
			}
		
			// Chasing can turn the monster even in the middle of a move.
			if (!moving || chase)
			{
				MoveTo(bestDir);
			}			

			if (player.MapPosition.Equals(mapPosition) && onAttack != null)
			{
				onAttack(this, mapPosition.X, mapPosition.Y);
			}

			base.Update();
		}

		public override void Render()
		{
			if (killed)
			{
				return;
			}

			base.Render();
		}
	}
}
