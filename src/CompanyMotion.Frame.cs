/*
 * Lets a fighter figure's skinned renderer switch between its own mesh and bones and a richer mesh
 * loaded from resources, which gets extra joints created at runtime. Try checks the loaded data
 * against the renderer before the Frame constructor builds the joints, looks up finger, twist, toe
 * and ear bones, and precomputes palm anchors and eye vectors; Show then applies or reverts the
 * swap. Each frame, callers pose joints through Set, Fingers, OpenPalm, RollToe and Ear, then call
 * ResolveTwist to derive the twist joints from the arm rotations, and Surface to push shading
 * state. Warden figures take a separate path: they get ears and four pads, with no collars,
 * fingers, twist joints or eyes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
	public sealed partial class CompanyMotion : MonoBehaviour
	{
		/// <summary>
		/// Creates a weapon part with zero offset and unit scale; the two numbers passed to
		/// Forge.Metal are the same for every part.
		/// </summary>
		private Transform WeaponPart(string name, Mesh shape, string color) =>
			Forge.Part(weapon, name, shape, Vector3.zero, Vector3.one, Forge.Metal(color, 0.08f, 0f));

		/// <summary>
		/// Holds both the original and the enhanced rig of one renderer, so the swap can be undone.
		/// </summary>
		internal sealed class Frame
		{
			internal readonly Craft kind;
			/// <summary>
			/// The renderer's original bones come first, in their own order, followed by the
			/// created joints in label order. Arm chains start at index 3 for the left side and 9
			/// for the right; each hand sits two entries after its chain start.
			/// </summary>
			internal readonly Transform[] all;
			internal readonly SkinnedMeshRenderer skin;
			private readonly Transform[] originalBones;
			private readonly Transform[] ears;
			private readonly Dictionary<string, Transform> extras;
			private readonly Mesh before;
			private readonly Mesh after;
			private readonly Material plain;
			private readonly Material tailored;
			private readonly Vector4 eyeL;
			private readonly Vector4 eyeR;
			/// <summary>
			/// Maps world space into all[2]'s local space, then scales by 1/height and offsets by
			/// all[2]'s rest position, giving height-normalised coordinates for the shader.
			/// </summary>
			private readonly Matrix4x4 measure;
			/// <summary>
			/// For every kind except Commander, this is the enhanced mesh's bounds height, clamped
			/// to at least 0.01 to avoid dividing by zero. Commander always uses 0.55.
			/// </summary>
			private readonly float height;
			internal readonly Transform leftCollar;
			internal readonly Transform rightCollar;
			internal readonly Transform sternum;
			internal readonly Transform neck;

			/// <summary>
			/// Each hand has 5 digits of 3 joints, stored at slot = digit*3 + (joint-1): thumb 0-2,
			/// index 3-5, middle 6-8, ring 9-11, little 12-14.
			/// </summary>
			private readonly Transform[,] fingers = new Transform[2, 15];
			private readonly Transform[] upperTwist = new Transform[2];
			private readonly Transform[] lowerTwist = new Transform[2];
			/// <summary>
			/// Non-Warden figures use only entries 0 and 1 (left and right toe); Warden uses all
			/// four pads.
			/// </summary>
			private readonly Transform[] toe = new Transform[4];
			private readonly Vector3[] palm = new Vector3[2];
			private readonly Quaternion[] backOfHand = new Quaternion[2];
			private readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
			/// <summary>
			/// Per side, the unit rest direction of the bone after the upper arm and of the hand.
			/// These are the twist axes ResolveTwist uses.
			/// </summary>
			private readonly Vector3[] axes = new Vector3[4];

			/// <summary>
			/// Gives the hand origin when no palm was computed, because palm then stays zero.
			/// </summary>
			internal Vector3 Anchor(int side) => all[5 + 6 * side].TransformPoint(palm[side]);

			internal void OpenPalm(int side, Vector3 normal, Vector3 fingersUp, float amount)
			{
				Transform hand = all[5 + side * 6];
				// backOfHand undoes the palm's rest orientation in hand space, so the palm ends up
				// facing normal with the middle finger toward fingersUp; amount 0 keeps the
				// current pose.
				Quaternion target = Quaternion.LookRotation(normal, fingersUp) * backOfHand[side];
				hand.rotation = Quaternion.Slerp(hand.rotation, target, amount);
			}

			/// <summary>
			/// A frame with no skin: the figure stays on its original rig.
			/// </summary>
			internal Frame() { }

			internal static Frame Try(Transform at, Craft kind, bool basic = false)
			{
				// Returning null on any mismatch leaves the figure on its original rig.
				if (!at)
					return null;
				SkinnedMeshRenderer renderer = at.GetComponent<SkinnedMeshRenderer>();
				if (!renderer || !renderer.sharedMesh)
					return null;
				PerformanceSkin data = Resources.Load<PerformanceSkin>("Performances/" + titles[(int)kind]);
				// The data must match this mesh's vertex count, have at least 1000 vertices,
				// provide a bindpose for every original and extra joint, and match the bone count.
				if (!data || !data.geometry
					|| data.originalVertices != renderer.sharedMesh.vertexCount
					|| data.geometry.vertexCount < 1000
					|| data.geometry.bindposeCount != data.count + data.labels.Length
					|| data.count != renderer.bones.Length)
					return null;
				// Sage, or any call with basic set, never gets a tailored material. Among the
				// other kinds, only Warden and Commander may go ahead without one.
				Material material = kind == Craft.Sage || basic ? null : Dress(kind);
				if (kind != Craft.Sage && !material && kind != Craft.Warden && kind != Craft.Commander)
					return null;
				return new Frame(renderer, data, kind, material);
			}

			private Frame(SkinnedMeshRenderer subject, PerformanceSkin data, Craft type, Material material)
			{
				skin = subject;
				kind = type;
				originalBones = skin.bones;
				before = skin.sharedMesh;
				plain = skin.sharedMaterial;
				after = data.geometry;
				tailored = material;
				height = kind != Craft.Commander ? Mathf.Max(0.01f, after.bounds.size.y) : 0.55f;

				all = new Transform[data.count + data.labels.Length];
				extras = new Dictionary<string, Transform>(data.labels.Length, StringComparer.Ordinal);
				// Copying the original bones keeps their indices aligned with the first data.count
				// bindposes.
				Array.Copy(originalBones, all, data.count);
				for (int index = 0; index < data.labels.Length; index++)
				{
					Transform joint = new GameObject(data.labels[index]) { layer = skin.gameObject.layer }.transform;
					// Parents index into all, so each extra joint's parent must be an original
					// bone or an earlier extra. Its world position is then set from its rest point
					// in the skin's space.
					joint.SetParent(all[data.parents[index]], false);
					joint.position = skin.transform.TransformPoint(data.restPoints[index]);
					all[data.count + index] = joint;
					extras.Add(data.labels[index], joint);
				}

				if (kind != Craft.Warden)
				{
					sternum = Bone("Sternum");
					neck = Bone("Neck");
					leftCollar = Bone("Collar.L");
					rightCollar = Bone("Collar.R");
					// worldPositionStays is true, so the pose is unchanged while these bones
					// follow the new neck and collar joints.
					all[2].SetParent(neck, true);
					all[3].SetParent(leftCollar, true);
					all[9].SetParent(rightCollar, true);

					Vector3 origin = skin.transform.InverseTransformPoint(all[2].position) / height;
					measure = Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one / height);

					for (int side = 0; side < 2; side++)
					{
						string suffix = side == 0 ? ".L" : ".R";
						int arm = 3 + 6 * side;
						upperTwist[side] = Bone("Upper twist" + suffix);
						lowerTwist[side] = Bone("Lower twist" + suffix);
						// These directions are taken before any pose is applied, so they are rest
						// axes.
						axes[side * 2] = all[arm + 1].localPosition.normalized;
						axes[side * 2 + 1] = all[arm + 2].localPosition.normalized;
						Transform hand = all[arm + 2];
						toe[side] = Bone("Toe" + suffix);

						int slot = 0;
						foreach (string digit in new[] { "Thumb ", "Index ", "Middle ", "Ring ", "Little " })
						{
							for (int joint = 1; joint <= 3; joint++)
								fingers[side, slot++] = Bone(digit + joint.ToString() + suffix);
						}

						// For example, a left hand with the middle knuckle at m gets its anchor at
						// 0.72*m, lifted 0.009 along the palm normal. The sign mirrors that normal
						// between the two hands.
						if (fingers[side, 6])
						{
							Vector3 middle = hand.InverseTransformPoint(fingers[side, 6].position);
							Vector3 across = hand.InverseTransformPoint(fingers[side, 3].position)
								- hand.InverseTransformPoint(fingers[side, 12].position);
							float sign = side == 0 ? -1 : 1;
							Vector3 facing = sign * Vector3.Cross(middle, across).normalized;
							palm[side] = middle * 0.72f + facing * 0.009f;
							backOfHand[side] = Quaternion.Inverse(Quaternion.LookRotation(facing, middle));
						}
					}

					switch (kind)
					{
						case Craft.Sage:
							eyeL = new Vector4(0.0165f, 0.9347f, 0.0088f, 0.00335f);
							eyeR = new Vector4(-0.0152f, 0.9345f, 0.0085f, 0.0033f);
							break;
						case Craft.King:
							eyeL = new Vector4(0.0136f, 0.9373f, 0.0092f, 0.00338f);
							eyeR = new Vector4(-0.0188f, 0.9372f, 0.0088f, 0.00318f);
							break;
						case Craft.Commander:
							eyeL = new Vector4(0.0135f, 0.935f, 0.0093f, 0.00348f);
							eyeR = new Vector4(-0.0189f, 0.9346f, 0.0087f, 0.00333f);
							break;
						case Craft.Ember:
							eyeL = new Vector4(0.0161f, 0.9297f, 0.0089f, 0.0034f);
							eyeR = new Vector4(-0.0169f, 0.9291f, 0.0087f, 0.0033f);
							break;
						default:
							eyeL = new Vector4(0.0177f, 0.9222f, 0.0104f, 0.00438f);
							eyeR = new Vector4(-0.0201f, 0.9218f, 0.0105f, 0.00428f);
							break;
					}
				}
				else
				{
					// Only Warden fills ears, so Ear applies to Warden alone.
					ears = new[] { Bone("Pinna.L"), Bone("Pinna.R") };
					for (int pad = 0; pad < 4; pad++)
						toe[pad] = Bone("Pad" + (pad + 1).ToString());
				}
				// A new frame starts with the enhanced rig active.
				Show(true);
			}

			internal Transform Joint(string label) =>
				extras.TryGetValue(label, out Transform joint) ? joint : null;

			internal bool Tailored => tailored;

			internal Bounds OriginalBounds => before.bounds;

			/// <summary>
			/// Reverting zeroes the extra joints' rotations and clears the property block. The
			/// material is swapped only when a tailored one exists. An "Edition foil" child is kept
			/// on the same bones and mesh.
			/// </summary>
			internal void Show(bool enhanced)
			{
				if (!skin)
					return;
				if (!enhanced)
				{
					foreach (KeyValuePair<string, Transform> entry in extras)
						entry.Value.localRotation = Quaternion.identity;
					skin.SetPropertyBlock(null);
				}
				skin.bones = enhanced ? all : originalBones;
				skin.sharedMesh = enhanced ? after : before;
				if (tailored)
					skin.sharedMaterial = enhanced ? tailored : plain;
				Transform foil = skin.transform.Find("Edition foil");
				if (foil && foil.TryGetComponent(out SkinnedMeshRenderer foilSkin))
				{
					foilSkin.bones = enhanced ? all : originalBones;
					foilSkin.sharedMesh = skin.sharedMesh;
				}
			}

			/// <summary>
			/// Angles are Euler degrees; unknown labels are ignored.
			/// </summary>
			internal void Set(string label, float x, float y = 0f, float z = 0f)
			{
				if (extras.TryGetValue(label, out Transform joint))
					joint.localRotation = Quaternion.Euler(x, y, z);
			}

			/// <summary>
			/// Index 0-1 selects a toe on standard figures and 0-3 selects a pad on Warden.
			/// </summary>
			internal void RollToe(int index, float angle) =>
				toe[index].localRotation = Quaternion.Euler(angle, 0f, 0f);

			internal void Ear(int index, float x, float z) =>
				ears[index].localRotation = Quaternion.Euler(x, 0f, z);

			/// <summary>
			/// curl blends from open to fully bent. For example, at curl 1 the middle finger's
			/// second joint bends (0.914 + 0.034*2) * 92 = 90.344 degrees. Fan spreads the first
			/// joints from -12.4 degrees (index finger) to 11.6 degrees (little finger), scaled by
			/// spread.
			/// </summary>
			internal void Fingers(int hand, float curl, float spread, float flex)
			{
				if (!fingers[hand, 0])
					return;
				int side = hand == 0 ? -1 : 1;
				Vector3 bind = new Vector3(-side * 0.51f, -0.81f, 0.329f);
				Quaternion thumbBase = Quaternion.FromToRotation(bind, new Vector3(-side * 0.746f, -0.665f, 0.028f));
				Quaternion thumbMid = Quaternion.FromToRotation(bind, new Vector3(-side * 0.318f, -0.678f, -0.659f));
				Quaternion thumbTip = Quaternion.FromToRotation(bind, new Vector3(side * 0.168f, -0.218f, -0.956f));
				// The middle and tip targets are expressed relative to the joint before, so the
				// chained rotations add up to the absolute thumb directions.
				fingers[hand, 0].localRotation = Quaternion.Slerp(Quaternion.Euler(-15f * spread, side * 6 * spread, 0f), thumbBase, curl);
				fingers[hand, 1].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(thumbBase) * thumbMid, curl);
				fingers[hand, 2].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(thumbMid) * thumbTip, curl);
				for (int slot = 3; slot < 15; slot++)
				{
					int digit = slot / 3;
					int joint = slot % 3;
					float bend = curl * (0.914f + 0.034f * digit) * (joint == 1 ? 92 : joint == 0 ? 71 : 58);
					float fan = (digit - 2.55f) * 8f;
					float roll = side * (-bend + flex * (0.5f + joint * 0.25f));
					fingers[hand, slot].localRotation = Quaternion.Euler(
						joint == 0 ? fan * spread : 0f,
						side * spread * (digit - 2.5f) * 2f,
						roll);
				}
			}

			/// <summary>
			/// Keeps only the part of q that turns about axis (swing-twist split) and scales it by
			/// blend; a negative blend reverses it. The identity guard covers a half turn about a
			/// perpendicular axis, where no twist part exists.
			/// </summary>
			private static Quaternion Axial(Quaternion q, Vector3 axis, float blend)
			{
				float along = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis);
				if (Mathf.Abs(along) + Mathf.Abs(q.w) < 0.001f)
					return Quaternion.identity;
				Quaternion twist = new Quaternion(axis.x * along, axis.y * along, axis.z * along, q.w).normalized;
				return Quaternion.SlerpUnclamped(Quaternion.identity, twist, blend);
			}

			/// <summary>
			/// Must run after the arm rotations are set for the frame. Upper twist counters 18% of
			/// the upper arm's twist, and lower twist follows 39% of the hand's twist.
			/// </summary>
			internal void ResolveTwist()
			{
				for (int side = 0; side < 2; side++)
				{
					int arm = 3 + 6 * side;
					upperTwist[side].localRotation = Axial(all[arm].localRotation, axes[side * 2], -0.18f);
					lowerTwist[side].localRotation = Axial(all[arm + 2].localRotation, axes[side * 2 + 1], 0.39f);
				}
			}

			internal void Surface(Vector4 state, Vector4 face, Vector3 leftPalm, Vector3 rightPalm, Vector4 arrival)
			{
				// Reading the current block first keeps any properties set elsewhere.
				skin.GetPropertyBlock(props);
				if (kind != Craft.Warden)
				{
					props.SetMatrix(SkullFrame, measure * all[2].worldToLocalMatrix);
					props.SetVector(LeftEye, eyeL);
					props.SetVector(RightEye, eyeR);
					props.SetVector(Expression, face);
				}
				props.SetMatrix(ModelFrame, skin.transform.worldToLocalMatrix);
				props.SetVector(Dye, state);
				props.SetVector(Threshold, arrival);
				props.SetVector(Left, leftPalm);
				props.SetVector(Right, rightPalm);
				skin.SetPropertyBlock(props);
			}

			private Transform Bone(string label) =>
				extras.TryGetValue(label, out Transform joint) ? joint : null;
		}

		internal enum Craft
		{
			Plain,
			Sage,
			King,
			Warden,
			Commander,
			Ember,
			Frost,
			Crystal,
		}
	}
}
