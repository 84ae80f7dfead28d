/*
 * Poses a unit's skeleton every frame and builds its props and effects once at start. Awake caches
 * rest positions, finds the grips on bones 5 and 11, picks the prop held rigidly in the right
 * hand, and adds particle, vent-wisp or spark-line effects by unitName. Sample must run after
 * Awake: it updates the grips, runs the first matching stance routine, then realigns the rigid
 * prop with the right grip. MarksmanPose sets bone rotations, the weapon transform and hand reach
 * targets for ranged units.
 */
using UnityEngine;

namespace Valrerex {
public sealed partial class CompanyMotion:MonoBehaviour {
 /// <summary>
 /// pose takes the larger of Aim and a clamp of max(-2*swing, swing), so swing -0.3 gives 0.6 and
 /// swing 0.4 gives 0.4. reload is 1 only while Reloading and pose stays under .01, so aiming
 /// cancels reload motion. shin lowers the body: for the sniper at full pose it is .035+.078=.113.
 /// </summary>
 void MarksmanPose(float t,float step,float walk,float swing,float recoil,float sink){var archer=unitName=="Archer";var vespera=unitName=="Vespera the Deadeye";var rowan=unitName=="Rowan the Sniper";var pose=Mathf.Max(Aim,Mathf.Clamp01(Mathf.Max(-2f*swing,swing)));float rise=swing>0f?swing:0f;float reload=Reloading&&pose<.01f?1f:0f;float shin=(rowan?.035f:0f)+(rowan||vespera?.078f:.023f)*pose;
  if(archer)ArcherBody(t,step,pose,recoil,sink);else if(rowan||vespera)ScoutBody(t,step,pose,recoil,sink,reload,rowan);
  else if(unitName=="Musketeer")MusketeerBody(t,step,pose,recoil,sink,reload,rise);
  else{
   // Offsets from the cached pelvis rest position, so repeated frames do not accumulate drift.
   bones[0].localPosition=pelvis+Vector3.up*(.006f*Mathf.Sin(t*2f)+.02f*Mathf.Abs(walk)-shin-.24f*sink);
   Rotate(0,4+8*shin,-8+walk*4);Rotate(1,3+8*recoil+12*sink,19+11*pose,4*recoil);
   Rotate(2,-4+6*recoil+9*reload,-16+5*Mathf.Sin(t*.8f)*(1-pose),-4*pose);
   // b is 3 for the first chain and 9 for the second, and side flips walk's sign so the two chains
   // swing in opposite directions.
   for(int i=0;i<2;i++){int b=3+6*i;float side=(2*i-1)*walk;
    // Resets the first three bones of each chain to identity before the Reach calls below place
    // them.
    Rotate(b,0,0,0);Rotate(b+1,0,0,0);Rotate(b+2,0,0,0);
    Rotate(b+3,22*side-11*pose-32*sink,0,0); Rotate(b+4,22*Mathf.Max(0f,-side)+22*pose+72*sink,0,0); Rotate(b+5,-12*side-14*pose,0,0);}
   Rotate(15,3*walk+2*Mathf.Sin(t*2),0,0);Rotate(16,5*walk+3*Mathf.Sin(t*2-.5f)-5*rise,0,0);}
  Vector3 heldPose=archer?new Vector3(-.121f,.630f+.150f*pose,.190f+.11f*pose):new Vector3(.085f,.669f+(.128f+(rowan?.023f:0f))*pose,.157f);
  // Shifts the held point down by shin and sink so the weapon follows the lowered body.
  heldPose+=Vector3.up*(-shin-.22f*sink+.006f*Mathf.Sin(t*2))+Vector3.back*(rise*.032f);weapon.localPosition=heldPose;
  weapon.localRotation=Quaternion.Euler(archer?3+22*sink:12*(1-pose)-4*rise+32*sink,archer?-51:-32*(1-pose)-3,archer?18*(1-pose):4*(1-pose));
  // The fulcrum offset is applied in the weapon's rotated frame, so for non-Archers the left hand
  // follows the weapon's tilt.
  var fulcrum=archer?heldPose:heldPose+weapon.localRotation*new Vector3(-.009f,-.027f,.132f);Reach(3,fulcrum,new Vector3(-1,-.8f,0));
  // The Archer's draw hand lerps from behind the grip toward a fixed draw point as pose goes 0 to
  // 1. Other units slide along the weapon's z axis only while reload is 1.
  var drawn=archer?Vector3.Lerp(heldPose+weapon.localRotation*new Vector3(0,.008f,-.235f),new Vector3(.136f,.845f-shin,.150f),pose):heldPose+weapon.localRotation*new Vector3(.016f,-.018f,reload*(.065f+.030f*Mathf.Sin(5*t)));
  Reach(9,drawn,new Vector3(1,-.65f,-.2f));
  // Runs after both Reach calls so the bow sees the final draw-hand position.
  if(archer)BowDraw(drawn,rise);
 }
 /// <summary>
 /// Falls back to shield when guard is unassigned or destroyed.
 /// </summary>
 public Transform GuardSocket{get{return guard?guard:shield;}}
 public Transform BladeSocket{get{return sword;}}
  /// <summary>
  /// Captures bone 0 before any pose writes to it, and takes the role of the unit's craft.
  /// </summary>
  void Awake(){pelvis=bones[0].localPosition;
   role=unitName=="Pyromancer"?Craft.Ember:unitName=="Frostweaver"?Craft.Frost:unitName=="Aldous the Archmage"?Craft.Sage:unitName=="Kaelen the Conqueror"?Craft.King:unitName=="Aurelius the Warden"?Craft.Warden:Craft.Plain;
   body=Frame.Try(transform,role)??body;
   // If several grips sit on the same bone, the last one wins.
   if(grips!=null)foreach(var g in grips){if(g.transform==bones[5])leftGrip=g;if(g.transform==bones[11])rightGrip=g;}
   // A carried staff takes precedence. Otherwise unitName selects a named child of bone 11, and
   // mace is the default.
   if(rightGrip){rigidGripProp=carriedStaff?carriedStaff:unitName=="Soldier"?bones[11].Find("Sword"):unitName=="Villager"?bones[11].Find("Club"):unitName=="Valen the Bezerker"?bones[11].Find("Valen Axe"):mace;
   if(carriedStaff){rigidPropContact=staffShaftCenter;}}
   if(carriedStaff)staffPalm=carriedStaff.localPosition+carriedStaff.localRotation*staffShaftCenter;
   // Emission is stopped and cleared before configuration, then restarted by Play at the end.
   // World simulation space leaves particles trailing as the unit moves.
   if(unitName=="Healer"||unitName=="Mist Jelly"||unitName=="Seraphine, Guardian Angel"){bool mist=unitName=="Mist Jelly",angel=unitName.StartsWith("Seraphine");var p=new GameObject(mist?"Mist drift":angel?"Halo dust":"Pollen");p.transform.SetParent(transform,false);p.transform.localPosition=Vector3.up*(angel?.93f:mist?.19f:.24f);var ps=p.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    var main=ps.main;main.maxParticles=18;main.startLifetime=mist?1.1f:.74f;main.startSize=mist?.04f:.012f;main.startSpeed=.06f;main.startColor=mist?new Color(.34f,.95f,.85f,.26f):new Color(1f,.85f,.45f,.66f);main.simulationSpace=ParticleSystemSimulationSpace.World;
    var shape=ps.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=angel?.13f:mist?.24f:.17f;
    var emit=ps.emission;emit.rateOverTime=mist?11:7;var size=ps.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.EaseInOut(0,1,1,0));
    var r=p.GetComponent<ParticleSystemRenderer>();r.renderMode=ParticleSystemRenderMode.Mesh;r.mesh=Forge.Gem;r.sharedMaterial=Forge.Metal(mist?"7FD7D1":"F4CC75",.18f,.55f);ps.Play();}
   if(unitName=="360° Control Cannon"||unitName=="Field Engineer"){glowSkin=GetComponent<SkinnedMeshRenderer>();coreGlow=new MaterialPropertyBlock();}
   // The first idle cue is staggered 4 to 11 seconds using the instance ID's low three bits. The
   // Field Engineer's vent hangs from bone 1, so its rest point is converted from root space into
   // bone-1 space.
   if(glowSkin||unitName=="Control Cannon"){siegeAudio=GetComponentInParent<BattleEffects>();nextIdleCue=Time.time+4+(GetInstanceID()&7);var field=unitName=="Field Engineer";var siege=unitName=="360° Control Cannon";ventRest=field?new Vector3(.14f,.76f,-.12f):siege?new Vector3(.02f,.66f,0):new Vector3(0,.55f,.52f);vent=Forge.Part(field?bones[1]:transform,"Vent wisp",Forge.Gem,Vector3.zero,Vector3.one,Resources.Load<Material>("MetalFade"));if(field)ventRest=bones[1].InverseTransformPoint(transform.TransformPoint(ventRest));ventRenderer=vent.GetComponent<Renderer>();ventRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;vapor=new MaterialPropertyBlock();}
   if(unitName=="360° Control Cannon"||unitName=="Control Cannon")housingRest=bones[1].localPosition;
   if(beam)restingBeam=beam.localPosition;
   if(unitName=="Soldier"){sword=bones[11].Find("Sword");shield=bones[5].Find("Shield");}
   if(unitName=="Valen the Bezerker"){sword=bones[11].Find("Valen Axe");}
   // Every other unit stops here; only the Spark Hare gets the line renderer.
   if(unitName!="Spark Hare")return;
   sparkMaterial=new Material(Resources.Load<Shader>("ArcLight"));sparkMaterial.SetColor("_Tint",new Color(.26f,1.15f,2.9f,.92f));
   spark=gameObject.AddComponent<LineRenderer>();spark.sharedMaterial=sparkMaterial;spark.useWorldSpace=false;spark.positionCount=11;
   spark.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;spark.receiveShadows=false;spark.textureMode=LineTextureMode.Stretch;}
  void Rotate(int index,float pitch,float yaw=0,float roll=0){bones[index].localRotation=Quaternion.Euler(pitch,yaw,roll);}
  public void Signal() { signalAt=Time.time; }
  public void Sample(float t,float step,float swing,float recoil,float arrival,float fall){
   float pose=Mathf.Clamp01(Mathf.Abs(swing)*2f);
   // Grips receive only the forward part of swing.
   if(grips!=null)foreach(var g in grips)g.Pose(pose,Mathf.Max(0f,swing));
   // Enhanced overrides the name checks. After that, the first matching branch wins.
   if(Enhanced){LivePose(t,step,swing,recoil,arrival,fall);}
   else if(unitName=="Soldier"){SoldierPose(t,step,swing,recoil,arrival,fall);}
   else if(unitName=="Pit Fighter"){PitPose(t,step,swing,recoil,arrival,fall);}
   else if(unitName=="Bastion"){BastionPose(t,step,swing,recoil,arrival,fall);}
   else if(unitName=="Street Fighter"||GroundCaster(unitName)){CompanyStance(t,step,swing,recoil,arrival,fall,unitName=="Street Fighter");}
   else if(unitName=="Aurelius the Warden"){WardenPose(t,step,swing,recoil,arrival,fall);}
   else if(FrontLine(unitName)){FrontPose(t,step,swing,recoil,arrival,fall);}
   else if(Winged(unitName)){WingPose(t,step,swing,recoil,arrival,fall);}
   else{PoseBody(t,step,swing,recoil,arrival,fall);}
   if(rightGrip&&rigidGripProp){
    // Turns the grip 79% of the way from its shaft direction toward the prop's up axis. The sign
    // of up is chosen to keep the turn under 90°. Props found under bone 11 are its children, so
    // their world rotation is saved and restored.
    if(carriedStaff||unitName=="Valen the Bezerker"||unitName=="Villager"){Vector3 shaft=rightGrip.Across.normalized;
     Vector3 nearUp=Vector3.Dot(shaft,rigidGripProp.up)<0?-rigidGripProp.up:rigidGripProp.up;
     Quaternion before=rigidGripProp.rotation;rightGrip.transform.rotation=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(shaft,nearUp),.79f)*rightGrip.transform.rotation;
     rigidGripProp.rotation=before;}
    // Translates the prop so its palm contact stays aligned with the hand.
    rigidGripProp.position+=rightGrip.GripCenter-rigidGripProp.TransformPoint(rigidPropContact);}
   // Runs after the prop has been placed.
   if(Tracking)MeetGuard();
   if(Enhanced)LightFigure();}
}}
