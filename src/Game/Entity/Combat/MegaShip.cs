#region using

using System.Collections.Generic;
using Game.Params.Combat;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Params;
using UnityEngine;
using Game.Entity.Base;

#endregion

namespace Game.Entity.Combat {
	
	/// <summary>
	/// Special type of mesh-based ship used for Mega Ships.  These are large ships made up
	/// of several mesh pieces that have different skins. (e.g. Supernova with petals etc.)
	/// </summary>
	public class MegaShip : Ship {

		static private Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(MegaShip));

		/// <summary>
		/// Upper bound on submeshes for a mega ship.
		/// </summary>
		public const int MaxNumSubmeshes = 5;


		/// <summary>
		/// Mega ship params contain extra settings for the different "pieces"
		/// </summary>
		private MegaShipParams mMegaShipParams;
		private List<PieceInfo> mPieces;
		private GfxMeshBuilder mMeshBuilder;

		public MegaShip() {
		}

		/// <summary>
		/// Overriden entity params are MegaShipParams.
		/// </summary>
		/// <param name="p"></param>
		public override void Construct(EntityParams p) {
			base.Construct(p);
			// Stays null when the params are not MegaShipParams, and BuildMesh then fails reading
			// its Material.
			mMegaShipParams = p as MegaShipParams;
		}

		/// <summary>
		/// Setup mesh pieces for the mega ship.
		/// </summary>
		public override void Init() {
			// Pieces must exist before base.Init, which may query ShouldUseDummy, and before
			// RebuildMesh, which asserts they are present.
			mPieces = new List<PieceInfo>() {
				new PieceInfo() { MeshName = "body", SkinName = "0"},
				new PieceInfo() { MeshName = "front", SkinName = "0"},
				new PieceInfo() { MeshName = "back", SkinName = "0"},
			};

			base.Init();

			//Need to do this after we setup the pieces.
			RebuildMesh(true);
		}


		/// <summary>
		/// Rebuilds the mesh using the mPieces info.  If singleMesh is true all the pieces are placed under one
		/// object heirarchy otherwise each piece is separate.
		/// </summary>
		private void RebuildMesh(bool singleMesh) {


			// Each piece must have a matching mesh-skin entry in the visual params or the
			// assertion fires.
			DebugUtils.Assert(mPieces != null && mPieces.Count > 0, "No megaship pieces are setup for ", mShipParams.ResourceName);

			List<string> meshPieces = new List<string>();
			GameObject root = null;
			int objectIdx = 0;
			foreach (var piece in mPieces) {

				SkinParams sp = mVisualParams.GetMeshSkinParamsForName(piece.MeshName, piece.SkinName);
				DebugUtils.Assert(sp != null,
				"Megaship ", mShipParams.ResourceName, " doesn't contain requested mesh-skin piece: ", piece.MeshName, "-", piece.SkinName);

				meshPieces.Add(sp.UnityObjectName);

				//If we are not singling meshing then build a mesh per this pieces and then add it to the root or child of root.
				if (!singleMesh) {
					// In per-piece mode each piece gets its own object named by its index, and the
					// list is reset so the next object holds only its own piece.
					var mb = BuildMesh("" + objectIdx, meshPieces);
					meshPieces = new List<string>();

					objectIdx++;

					//First object becomes root for placing all other objects under (for mega ship these are parts of the same ship)
					if (root == null) {
						// The first piece's object is the root; every later piece is parented
						// under it so they move as one ship.
						root = mb.Primitive.GetGameObject;
					} else {
						mb.Primitive.GetGameObject.transform.parent = root.transform;
					}
				}
			}


			if (singleMesh) {
				// Single-mesh mode merges all pieces into one object named "0", as objectIdx never
				// advanced.
				var mb = BuildMesh("" + objectIdx, meshPieces);
				root = mb.Primitive.GetGameObject;
			}

			if (root != null) {
				var meshShip = new GfxMesh();
				meshShip.Init(mVisualParams);
				meshShip.AssignMesh(root, mShipParams.ResourceName, mVisualParams, string.Empty);

				//Assign it as display 3d.
				SetDisplay3D(meshShip);

			} else {
				log.Error("Failed to build mesh ", mShipParams.ResourceName );
			}
		}


		/// <summary>
		/// Called by the visual system to determine if we want the normal
		/// dummy for the mesh name or use a custom one for this mesh type.
		/// </summary>
		/// <param name="dummy"></param>
		/// <returns></returns>
		protected override bool ShouldUseDummy(Dummy dummy) {

			//Only megaship overrides use difference dummies for specific pieces.
			if (!string.IsNullOrEmpty(dummy.MeshName)) {
				var pieceInfo = mPieces.Find(x => x.MeshName == dummy.MeshName);
				if (pieceInfo != null) {
					//If the megaship skin is the default then we always want
					//to use the dummy - or if the dummy skin is matched as well.
					if (string.IsNullOrEmpty(dummy.SkinName) || pieceInfo.SkinName == dummy.SkinName) {
						return true;
					}
				}
				return false;
			}
			return base.ShouldUseDummy(dummy);
		}


		/// <summary>
		/// Builds a mesh using the pieces.  This is usually done once per mega ship type
		/// unless data drivento change pieces... 
		/// </summary>
		/// <param name="gameObjectName"></param>
		/// <param name="pieces"></param>
		/// <returns></returns>
		private GfxMeshBuilder BuildMesh(string gameObjectName, List<string> pieces) {
			var builder = new GfxMeshBuilder();

			//Create a gfx object to hold the result 
			builder.Primitive = new GfxPrimitive(gameObjectName, true, null, GfxPrimitive.RendererType.Mesh);
			// All pieces share the mega ship material, so every piece must use the same UV layout.
			builder.Primitive.SharedMaterial = mMegaShipParams.Material;

			// Create and combine meshes for each piece in mPieces
			// This assumes that each piece is identical in transform, uv, all the usual
			// the bounding box is taken from the biggest bounding box of the pieces.
			foreach (var piece in pieces) {

				var meshPiece = builder.AddMeshPiece(piece);
			}

			// The builder must be updated after all pieces are added for the combined mesh to be
			// produced.
			builder.Update();

			return builder;
		}

		

		/// <summary>
		/// Pairs a mesh name with a skin name, used both to find skin params and to match dummies.
		/// </summary>
		public class PieceInfo {
			public string MeshName;
			public string SkinName;
		}

		
		
	}
}
