/*
 * Drives a miniature's per-frame hand effects and body pose, and supplies world-space points and
 * values that attack, reach and blink code reads. ProjectFocus reads role, energyState and
 * focusOwner and writes effect centres into focusState, which it applies to focusFx. BuildFocus
 * makes the static effect meshes, and ReleaseLight destroys the static focusInk and focals.
 * MeasureContact stores extraReach, which AdvanceAtContact and RootAt then read, so it has to run
 * before those for a given attack.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Valrerex
{
	public sealed partial class CompanyMotion : MonoBehaviour
	{
		void ProjectFocus()
		{
			if (!focusFx) return;
			// The effect is drawn only while the owner is visible, accents and leaf rate are on,
			// and the body's skin renderer is enabled and not forced off.
			bool lit=Enhanced && focusOwner && focusOwner.SurfaceOpacity>0.001f && CourtSettings.KeepAccents>0 &&
				CourtSettings.LeafRate>0f && body.skin.enabled && !body.skin.forceRenderingOff;
			focusFx.enabled=lit;
			if (!lit) return;
			// Clamping the scale to at least 0.001 keeps offsets scaled with the miniature and
			// keeps a zero or mirrored scale from collapsing or flipping them.
			float scale=Mathf.Max(0.001f,Mathf.Abs(transform.lossyScale.y)),active=energyState.x;
			// The effect fades out as StormFall goes from 0.05 to 0.68. For example, a StormFall
			// of 0.365 gives 0.5 after InverseLerp and SmoothStep, so intro is 0.5.
			float intro=1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(0.05f,0.68f,focusOwner.StormFall));
			bool frost=role==Craft.Frost;
			// Hover shrinks as energy builds: with active at 0 it is 0.039, and with active at 1
			// it is about 0.0094.
			float hover=(1f-0.76f*active)*0.039f;
			Vector3 charge=Palm(5)+transform.forward*(scale*(frost?0.044f:0.012f+active*0.023f))+Vector3.up*((frost?0.009f:hover)*scale);
			// Frost puts the second centre 0.416 along the carried staff's local up axis, and
			// other roles put it above Palm(11).
			Vector3 staff=frost?carriedStaff.TransformPoint(0f,0.416f,0f):Palm(11)+
				(transform.forward*0.012f+Vector3.up*0.039f)*scale;
			focusState.SetVector(CentreA,new Vector4(charge.x,charge.y,charge.z,scale));
			focusState.SetVector(CentreB,new Vector4(staff.x,staff.y,staff.z,scale));
			focusState.SetMatrix(Tilt,Matrix4x4.Rotate(frost?carriedStaff.rotation:transform.rotation));
			// The four channels hold energy, faded opacity, leaf rate and a per-unit seed of Id
			// times 0.677.
			focusState.SetVector(ChargeInk,new Vector4(active,focusOwner.SurfaceOpacity*intro,
				CourtSettings.LeafRate,focusOwner.Unit.Id*0.677f));
			focusFx.SetPropertyBlock(focusState);
		}
		static void ReleaseLight()
		{
			if (focusInk) Destroy(focusInk);
			for (int i=0;i<2;i++) if (focals[i]) Destroy(focals[i]);
		}
		static Mesh BuildFocus(bool winter)
		{
			var vertices=new List<Vector3>();var normals=new List<Vector3>();
			var code=new List<Vector4>();var faces=new List<int>();
			// Shape builds a lathe of rings+1 rows with slices vertices each. Every row after the
			// first is joined to the row below by two triangles per side, and the modulo wraps the
			// last side back to the first. Each vertex's UV0 records its mode, hand, seed and row
			// fraction.
			void Shape(int mode,int hand,float seed,int slices,int rings)
			{
				for (int row=0;row<=rings;row++)
				{
					float v=row/(float)rings,radius=Mathf.Sin(v*Mathf.PI),height=v-0.5f;
					if (mode==0)
					{
						height=0.5f*Mathf.Sin(Mathf.PI*height);
						radius=Mathf.Cos(Mathf.PI*(v-0.5f));
					}
					if (mode==1)
					{
						radius=Mathf.Pow(1f-v,0.9f)*(0.83f+0.48f*Mathf.Sin(Mathf.PI*v*1.99f));
						height=v;
					}
					// The mode 3 profile rises to a radius of 1 at v=0.25, then falls linearly to
					// 0 at v=1, since (1-0.25)*1.33333 is 1.
					if (mode==3) radius=v<=0.25f?4f*v:(1f-v)*1.33333f;
					for (int side=0;side<slices;side++)
					{
						float a=2f*Mathf.PI*side/slices;
						var ring=new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a));
						// A minimum radius of 0.001 keeps pole rows from collapsing to a single
						// point.
						vertices.Add(ring*Mathf.Max(0.001f,radius)+Vector3.up*height);
						normals.Add(mode==0?(ring*radius+Vector3.up*(2f*height)).normalized:ring);
						code.Add(new Vector4(mode,hand,seed,v));
					}
					if (row!=0)
					{
						// Once the current row is added, the previous row starts 2*slices vertices
						// back from the end.
						int below=vertices.Count-2*slices;
						for (int side=0;side<slices;side++)
						{
							int o=below+side,n=below+(side+1)%slices;
							faces.Add(o);faces.Add(o+slices);faces.Add(n);
							faces.Add(n);faces.Add(o+slices);faces.Add(n+slices);
						}
					}
				}
			}
			for (int hand=0;hand<2;hand++)
			{
				Shape(0,hand,winter?1f:0f,12,7);
				if (winter) for (int point=0;point<6;point++) Shape(3,hand,point*2f*Mathf.PI/6,5,4);
				else for (int tongue=0;tongue<7;tongue++) Shape(1,hand,tongue*2.4f,6,14);
				// Spark seeds step by 0.61803 and wrap into [0,1). The second hand is shifted by
				// 0.22, so spark 1 on hand 0 gets 0.61803.
				for (int spark=0;spark<9;spark++) Shape(winter?4:2,hand,
					Mathf.Repeat(spark*0.61803f+hand*0.22f,1f),4,2);
			}
			var m=new Mesh{name=winter?"Shard rosette":"Flame tongues"};
			m.SetVertices(vertices);m.SetNormals(normals);m.SetUVs(0,code);m.SetTriangles(faces,0);
			m.bounds=new Bounds(Vector3.up*0.67f,new Vector3(2.35f,2.54f,2.35f));
			// Passing true frees the CPU-side copy, so the mesh can't be read or edited
			// afterwards.
			m.UploadMeshData(true);return m;
		}
		void MusketeerBody(float t,float step,float action,float hurt,float down,float load,float kick)
		{
			// Push peaks across 0.06 to 0.51 of the smoothed step and finishing across 0.55 to 1;
			// their sum drives the pelvis dip.
			float c=Mathf.SmoothStep(0f,1f,step);
			float phase=c*Mathf.PI*2f;float cycle=Mathf.Sin(phase),falling=Mathf.Sin(c*Mathf.PI);
			float breath=Mathf.Sin(t*1.83f),drag=Mathf.Sin(t*0.94f+0.6f);
			float idle=1f-action;
			float push=Ramp(0.06f,0.32f,c)*(1f-Ramp(0.32f,0.51f,c));
			float finishing=Ramp(0.55f,0.8f,c)*(1f-Ramp(0.8f,1f,c));
			float surge=push+finishing;
			bones[0].localPosition=pelvis+new Vector3(
				0.01f*drag*idle+0.018f*cycle,
				-0.038f-0.015f*action+0.004f*breath-0.075f*surge+0.009f*falling-0.021f*hurt-0.24f*down,
				-0.012f*idle-0.022f*hurt+0.021f*finishing);			Rotate(0,3f+action+16f*down,-12f+4f*action-9f*push+32f*finishing,
				2f*drag*idle+13f*down);
			Rotate(1,3f+0.8f*breath*idle-8f*hurt+12f*down,
				23f+7f*action+8f*push-29f*finishing+6f*hurt,2f*cycle+6f*hurt);
			Rotate(2,-4f-0.7f*breath*idle+7f*hurt+9f*load,
				-16f+idle*(4f*cycle+4f*Mathf.Sin(t*0.8f)),-4f*action-3f*hurt);
			SpecialistSteps(c,down,0.133f,0.0785f);
			Rotate(15,2f*breath-7f*falling+4f*hurt,3f*cycle,2f*drag);
			Rotate(16,3f*Mathf.Sin(t*1.83f-0.55f)-11f*falling-5f*kick,
				6f*falling*Mathf.Sin(phase-0.48f),3f*drag);		}
		static AnimationCurve Track(params float[] sequence)
		{
			// The sequence is read in triples of time, value and tangent, with the same tangent
			// used in and out. Integer division drops any trailing values that don't form a full
			// triple.
			var keys=new Keyframe[sequence.Length/3];
			for (int i=0;i<keys.Length;i++)
				keys[i]=new Keyframe(sequence[3*i],sequence[3*i+1],sequence[3*i+2],sequence[3*i+2]);
			return new AnimationCurve(keys);
		}
		static float Bell(float enter,float peak,float end,float v)
		{
			return Ramp(enter,peak,v)*(1f-Ramp(peak,end,v));
		}
		static float BlinkAt(float t,float delay)
		{
			// The cycle is 7.09 seconds, with one blink near 0.32 to 0.52 and a double blink near
			// 4.04 to 4.49 whose second closure is 0.65 strength; delay offsets one figure's cycle
			// from another's.
			float local=Mathf.Repeat(t+delay,7.09f);
			return Bell(0.32f,0.386f,0.522f,local)+Bell(4.04f,4.119f,4.24f,local)+
				0.65f*Bell(4.307f,4.361f,4.49f,local);
		}
		static float SwingHeight(float start,float end,float v)
		{
			float p=Mathf.InverseLerp(start,end,v);
			// The curve 16p²(1-p)² is 0 at both ends and peaks at 1 when p is 0.5, since
			// 16*0.25*0.25 is 1.
			return 16f*p*p*(1f-p)*(1f-p);
		}
		internal float LidClose { get { return faceState.x; } }
		internal Vector3 Palm(int i)
		{
			// With Enhanced, index 5 uses anchor 0 and other indices use anchor 1. Ember and King
			// take anchors for any index, other roles only for index 5.
			if (Enhanced && (i==5||role==Craft.Ember||role==Craft.King))
				return body.Anchor(i==5?0:1);
			// Bone 5 mirrors the offset's x with a side of -1.
			var b=bones[i];float side=i==5?-1:1;
			var local=role==Craft.Sage?new Vector3(side*0.032f,-0.047f,0.007f):
				role==Craft.Ember?new Vector3(side*0.035f,-0.039f,0.004f):
				role==Craft.Frost?new Vector3(side*0.018f,-0.034f,-0.013f):
				new Vector3(side*0.005f,-0.056f,0.033f);
			return b.TransformPoint(local);
		}
		internal Vector3 FocusPoint
		{
			get
            {
				if (role==Craft.Warden) return bones[3].TransformPoint(0f,-0.051f,0.207f);
				if (role==Craft.King) return Palm(11);
				return Palm(5);
			}
		}
		internal float AdvanceAtContact
		{
			get
			{
				return (role==Craft.Warden?0.185f:0.382f)+extraReach;
			}
		}
		internal float MeasureContact(float span,Miniature defender)
		{
			bool takesBlow=defender.UsesStormhorn||defender.UsesTimber||
				(defender.Performer&&defender.Performer.role==Craft.Warden);
			// For example, a span of 1.5 against a defender that takes the blow gives a non-Warden
			// 1.5-1-0.234=0.266, which is inside the clamp, so reach becomes 0.382+0.266=0.648.
			extraReach=Mathf.Clamp(span-1f-
				(takesBlow?(role==Craft.Warden?0.16f:0.234f):0f),
				-0.24f,0.4143f);
			return AdvanceAtContact;
		}
		float RootAt(float p)
		{
			// The root retracts to -0.095 by 0.34, lunges quadratically to the contact advance by
			// 0.55, and returns to 0 at 1. At p=0.445 the lerp factor is 0.25.
			if (p<0f) return 0f;
			const float Retract=-0.095f;
			if (p<0.34f) return Retract*Ramp(0f,0.34f,p);
			if (p<0.55f) return Mathf.Lerp(Retract,AdvanceAtContact,Mathf.Pow((p-0.34f)/0.21f,2f));
			return AdvanceAtContact*(1f-Ramp(0.55f,1f,p));
		}
		internal Vector3 MomentOfContact(Vector3 line)
		{
			if (role==Craft.Warden)
				return bones[3].TransformPoint(0f,-0.15f,0.335f)+line*0.096f;
			return Palm(11)+line*0.034f;
		}
		internal Vector3 Sole(bool primary)
		{
			return role==Craft.Warden?bones[primary?11:14].position:bones[primary?14:8].position;
		}
		internal void Struck(Vector3 direction)
		{
			// The blow is flattened to the horizontal and stored in local space; a near-zero
			// direction falls back to Vector3.back.
			direction.y=0f;blow=direction.sqrMagnitude<0.0001f?Vector3.back:
				transform.InverseTransformDirection(direction.normalized);
		}
        internal float Touchdown { get {
				// Roles not listed, Frost among them, take the default value.
				switch (role) { case Craft.King: return 0.317f; case Craft.Warden: return 0.255f;
					case Craft.Sage: return 0.48f; case Craft.Ember: return 0.37f; default: return 0.435f; } } }
        internal float DropHeight { get {
				// Roles not listed take the default drop height of 0.226.
				switch (role) { case Craft.King: return 0.185f; case Craft.Warden: return 0.082f;
					case Craft.Sage: return 0.264f; case Craft.Ember: return 0.209f; default: return 0.226f; } } }
	}
}
