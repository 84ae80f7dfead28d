/*
 * Poses one figure each frame from its step, swing, recoil, arrival and fall phases and the clock.
 * LivePose first turns those phases into shared weights (strike drive, reach, command, settle,
 * collapse, breath, tail) and writes faceState and energyState. A Warden figure is then handed to
 * Marshal. Every other role has its hips, spine, neck, legs, arms, hands, staff and cloth posed
 * directly, and body.ResolveTwist runs last. Marshal layers its offsets onto WardenPose's result,
 * steps four legs and poses the rider when a captain is set. PoseArm is the two-bone arm solver
 * used for both arms.
 */
using UnityEngine;

namespace Valrerex
{
    public sealed partial class CompanyMotion : MonoBehaviour
    {
        /// <summary>
        /// t is the clock in seconds. step, swing, recoil, arrival and fall are phase values, each
        /// read as a fraction or a weight further down.
        /// </summary>
        void LivePose(float t,float step,float swing,float recoil,float arrival,float fall)
        {
            // StrikePhase is read once. A negative value means no strike is in flight.
            float strike=StrikePhase;
            ReadHeading(step,strike);
            bool king=role==Craft.King, warden=role==Craft.Warden, inFlight=strike>=0f;
            // During a strike, King and Warden use a wider bell than the other roles. Otherwise
            // only negative swing counts, doubled and clamped: swing -0.3 gives 0.6, and any swing
            // of 0 or above gives 0.
            float drive=inFlight?(king||warden?Bell(0,.315f,.536f,strike):Bell(0,.178f,.335f,strike)):Mathf.Clamp01(-swing*2);
            // During a strike each role samples its own curve at the strike phase. Otherwise swing
            // is used directly. The field ember is qualified because a local bool with that name
            // is declared later in this method.
            float reachAmount=Mathf.Clamp01(inFlight?(king?kingReach:warden?bodyDrive:role==Craft.Sage?astral:role==Craft.Ember?CompanyMotion.ember:chill).Evaluate(strike):swing);
            // King and Warden strikes centre their command bell and energyState's first channel
            // later than the other roles.
            float offset=king||warden?.55f:.34f;
            float command=Bell(offset-.033f,offset+.123f,.965f,strike), settle=Bell(.64f,.822f,1,strike);
            // rest is 1 until arrival starts rising and 0 once arrival reaches 1.
            float collapse=Ramp(.025f,.97f,fall), rest=1-Mathf.Clamp01(arrival);
            // Two sines at unrelated rates, weighted .63 and .37, so the sum stays within ±1
            // without settling into a short repeat.
            float breath=Mathf.Sin(1.136f*t+.33f)*.63f+Mathf.Sin(.571f*t)*.37f;
            float tail=Mathf.Sin(t*(warden?1.23f:king?2.12f:role==Craft.Sage?1.382f:role==Craft.Ember?2.38f:1.66f));
            // ground weakens as drive or reach rise and through the middle of a step. It scales
            // the breath channel of faceState.
            float ground=(1-Mathf.Max(drive,reachAmount))*(1-Ramp(0,.12f,step)*(1-Ramp(.88f,1,step)));
            // hurt takes the larger of scaled impact and collapse, so a falling figure keeps its
            // first two face channels raised even after recoil ends.
            float impact=Mathf.Clamp01(recoil), hurt=Mathf.Max(impact*.89f, collapse);
            float landing=Bell(0,Touchdown+.12f,1,arrival),downed=Bell(.074f,.264f,.68f,fall);
            float hitSide=blow.z*impact, brace=blow.x*impact;
            // Shifts the blink clock by role value times .537, so figures of different roles
            // sample BlinkAt at different times.
            float time=t+(int)role*.537f;
            faceState=new Vector4(Mathf.Max(hurt,BlinkAt(time,.009f)), Mathf.Max(hurt,BlinkAt(time,0)),.113f*breath*ground, -.118f*reachAmount+.052f*tail);
            // Set before the Warden branch, so both paths publish the same channels.
            energyState=new Vector4(Bell(.017f,offset-.022f,offset+.318f,strike),impact,tail,rest);
            // Marshal receives drive as load, command as pass and collapse as down, plus the
            // unclamped recoil. This path returns before body.ResolveTwist.
            if (warden){Marshal(t,step,swing,recoil,arrival,fall,tail,breath,drive,reachAmount,command,settle,collapse);return;}
            // ramp eases the step phase. reachGate is the product of an opening ramp near step 0
            // and a closing ramp near step 1.
            bool ember=role==Craft.Ember,frost=role==Craft.Frost,sage=role==Craft.Sage;float ramp=Mathf.SmoothStep(0,1,step),reachGate=Ramp(0,.138f,step)*(1-Ramp(.869f,1,step));
            // gateTail runs one full sine over the step. gateTailScroll lags it by .115 of a cycle
            // and is gated by reachGate.
            float gateTail=Mathf.Sin(2*Mathf.PI*ramp),gateTailScroll=Mathf.Sin(2*Mathf.PI*(ramp-.115f))*reachGate;
            float halt=Bell(0,.175f,.421f,ramp)-Bell(.32f,.563f,.865f,ramp)+.49f*Bell(.724f,.884f,1,ramp);
            float lean=(king?.024f:.018f)*halt;
            // King's driveLevel samples bodyDrive at no less than 0, so the curve is not read at
            // the negative idle phase.
            float levelS=king?1.2f:ember?1.03f:frost?.79f:.53f,driveLevel=king?bodyDrive.Evaluate(Mathf.Max(0,strike)):reachAmount;
            float apex=king?15:frost?-13:-9;
            float steer=13*turnAccent+impact*(king?7:ember?-11:frost?9:-4)+brace*(king?-9:-15);
            // King pitches with drive and against driveLevel. The other roles invert the drive
            // sign and scale the whole term by levelS.
            float up=king?24*drive-45*driveLevel+7*settle:(-23*drive+33*reachAmount-8*settle)*levelS;
            float weighed=king?.045f:frost?.023f:ember?.028f:.02f,chin=(king?.0058f:.0048f)*tail;
            float hitch=Bell(.1f,.256f,.437f,ramp)+Bell(.58f,.751f,.919f,ramp);
            // Lift is held only inside the step gate. It grows with the hitch bumps and shrinks
            // near the peaks of gateTail².
            float lift=reachGate*((king?.029f:.033f)+.025f*hitch-.009f*gateTail*gateTail);
            lift+=(king?.018f:.036f)*Bell(.581f,.759f,.943f,ramp)+(king?.004f:.02f)*Bell(.142f,.269f,.411f,ramp);
            float push=(king?-.048f:-.026f)*drive+(king?.051f:.027f)*reachAmount;
            // x sums breath, lean, turn, the drive-minus-reach balance, collapse and brace. y
            // sinks with the chin offset, weight, lift, load, cornering, King's extra reach dips,
            // landing and collapse. z is the forward push plus hit and landing terms.
            Vector3 shift=new Vector3(.005f*breath+lean+.017f*turnAccent+(king?.026f:-.024f)*(drive-reachAmount)+(king?.051f:frost?-.021f:ember?.033f:.019f)*collapse+.022f*brace,
                chin-weighed-lift-.029f*drive-.016f*reachAmount*levelS-.023f*impact-.023f*Mathf.Abs(turnAccent)
                -CornerLoad*(steering>0?.036f:.013f)*Bell(.18f,.299f,.399f,step)
                -(king&&extraReach>0?.044f*(Bell(.376f,.488f,.565f,strike)+Bell(.623f,.76f,.922f,strike)):0)
                -(king?.062f:ember?.047f:.031f)*landing-(king?.195f:.16f)*collapse,
                push+.031f*hitSide-.04f*collapse+(king?.03f:.013f)*landing);
            // Written from the pelvis base each frame, so the offset never accumulates across
            // frames.
            bones[0].localPosition=pelvis+shift;
            // Rotate takes a bone index followed by three angles.
            Rotate(0,3*reachGate+4*reachAmount+26*collapse,6*gateTail+.255f*up+.21f*steer,2.5f*halt-3f*turnAccent+(frost?-11:king?16:9)*collapse-3*brace);
            Rotate(1,(king?3:sage?2:0)+tail+reachGate*4+levelS*(6*driveLevel-6*drive)+(king?7:frost?11:14)*hitSide+(king?19:frost?6:12)*collapse+landing*(king?10:ember?7:4)-7*downed,apex*.68f-11*gateTailScroll+.48f*up+.44f*steer,2*breath+(king?3:-4)*drive+3*impact-9*brace-3*command+(frost?-7:king?7:13)*collapse);
            body.sternum.localRotation=Quaternion.Euler(1.34f*tail+levelS*(5.3f*reachAmount-4*drive)+4*command+6*hitSide+2*landing,apex*.32f+.265f*up-4*gateTailScroll+.35f*steer+(ember?11:frost?-8:king?-3:5)*collapse,(king?1:-1)*(3.5f*drive-3*reachAmount)-2*settle-7*brace);
            float head=Bell(.143f,.3f,.605f,strike);
            body.neck.localRotation=Quaternion.Euler(1.2f*tail+2.2f*head-4*settle+3.5f*impact,-.28f*up+3*gateTailScroll-.32f*steer+6*turnAccent,-2*breath+3*brace);
            // Measured on Time.time rather than t, so this bell follows real seconds since
            // signalAt.
            float snapped=Bell(0,.21f,.705f,Time.time-signalAt);
            Rotate(2,(sage?-3:-4)-2*tail+3*drive-4.2f*reachAmount*levelS-3.1f*reachGate+9*impact+(sage?17:frost?18:king?7:13)*collapse-7f*snapped+6*landing-4*downed,-apex+6.1f*breath*ground+4.7f*gateTailScroll-.62f*up-.34f*steer+11*turnAccent,-2.2f*drive+4.4f*command-6*impact+4*brace);
            body.leftCollar.localRotation=Quaternion.Euler(-3*tail,-5*drive+(king?-6:12)*reachAmount,2*drive-(king?5:11)*reachAmount+4*impact);
            body.rightCollar.localRotation=Quaternion.Euler(2*tail,5*drive-(king?15:4)*reachAmount,-5*drive+(king?9:3)*reachAmount-2*impact);
            // Pass 0 poses the side +1 leg on bones 6–8 and pass 1 the side -1 leg on bones 12–14.
            for (int i=0;i<2;i++)
            {
                // The side +1 leg swings once, between .235 and SecondPlant. The other leg swings
                // over 0 to FirstPlant and again over .774 to 1, so the legs alternate.
                int root=6+i*6;float side=i==0?1:-1,stepLift=i==0?SwingHeight(.235f,SecondPlant,ramp):SwingHeight(0,FirstPlant,ramp)+SwingHeight(.774f,1,ramp);
                float kneeLift=king?.062f:.037f;
                // Subtracting ramp carries each planted foot backward relative to the body as the
                // step advances.
                float stepAhead=(i==0?kneeLift+Ramp(.235f,SecondPlant,ramp):-kneeLift+(.511f+kneeLift)*Ramp(0,FirstPlant,ramp)+(.489f-kneeLift)*Ramp(.774f,1,ramp))-ramp;
                // During a King strike the feet follow their own run windows, expressed relative
                // to the root's travel.
                if(king&&inFlight){
                    float rootRun=RootAt(strike);
                    float runTravel=i==0?.159f*Ramp(.468f,.558f,strike)*(1-Ramp(.827f,.963f,strike)):.536f*Ramp(.301f,.531f,strike)*(1-Ramp(.561f,.898f,strike));
                    float runLift=i==1?.68f*(SwingHeight(.301f,.531f,strike)+SwingHeight(.561f,.898f,strike)):.146f*SwingHeight(.468f,.558f,strike)+.197f*SwingHeight(.827f,.963f,strike);
                    // Positive extraReach moves the windows and lengthens the travel by
                    // extraReach.
                    if(extraReach>0){
                        float first=i==0?.454f:.345f,firstLift=i==0?.579f:.534f,second=i==0?.598f:.711f,secondLift=i==0?.815f:.953f;
                        runTravel=((i==0?.159f:.536f)+extraReach)*Ramp(first,firstLift,strike)*(1-Ramp(second,secondLift,strike));
                        runLift=(i==0?.15f:.72f)*(SwingHeight(first,firstLift,strike)+SwingHeight(second,secondLift,strike));
                    }else if(extraReach<0){
                        // Shortens travel. For pass 1, extraReach -0.268 halves it. For pass 0,
                        // the factor is clamped, reaching 0 at extraReach -0.28 or below.
                        runTravel*=i==1?1+extraReach/.536f:Mathf.Clamp01(1+extraReach/.28f);
                    }
                    // RootAt is subtracted so foot travel is measured against the root's own
                    // movement.
                    stepAhead+=runTravel-rootRun;stepLift+=runLift;
                }
                // Collapse pushes one foot forward and the other back.
                stepAhead+=collapse*(i==0?.145f:-.171f);
                float footLift=king?.088f:frost?.064f:.071f,stride=king?.14f:ember?.094f:frost?.075f:.081f,grounded=king?.079f:frost?.086f:sage?.085f:.086f;
                // At full collapse the hip, knee and ankle take -31, 74 and -31 degrees.
                Rotate(root,-31*collapse,0,0);Rotate(root+1,74*collapse,0,0);Rotate(root+2,-31*collapse,0,0);
                // Replant may rewrite pivot and stepLift through ref. It returns the rotation used
                // for the foot while steering.
                Vector3 pivot=new Vector3(-side*(stride-.009f*stepLift),grounded+footLift*stepLift,stepAhead);Quaternion traveled=Replant(ref pivot,new Vector3(-side*stride,grounded,side*kneeLift),i,false,ref stepLift);
                SolveBoot(root,side,transform.TransformPoint(pivot),stepLift,0);
                // Applied after SolveBoot, so steering overrides the foot's solved world rotation.
                if(steering!=0)bones[root+2].rotation=transform.rotation*traveled*Quaternion.Euler(6*stepLift,-side*9,0);
                // Each foot's toe rolls in a bell placed in the ramp range just before that leg's
                // swing window.
                float anticipate=i==0?Bell(.11f,.198f,.322f,ramp):Bell(.58f,.69f,.838f,ramp);
                body.RollToe(i,-14*anticipate+4*stepLift);
            }
            // King's left hand follows leftReach and the right follows rightReach.
            if(king){
                Vector3 leftReach=new Vector3(.037f,-.065f+.009f*tail,.2f-.074f*gateTailScroll)
                    +new Vector3(.029f,.042f,-.026f)*drive+new Vector3(-.082f,-.084f,-.095f)*reachAmount
                    +new Vector3(.016f,.054f,-.078f)*impact,
                    rightReach=new Vector3(.009f,-.061f+.011f*tail,.206f+.058f*gateTailScroll)
                    +new Vector3(.088f,-.071f,-.14f)*drive;
                // Later lerps outweigh earlier ones. snapped is applied after the reach and
                // command blends, so at full weight it pulls toward its own target regardless of
                // them.
                rightReach=Vector3.Lerp(rightReach,new Vector3(-.061f,-.025f,.3f),reachAmount)
                    +new Vector3(-.054f,-.107f,.015f)*command+new Vector3(.047f,-.097f,-.006f)*settle;
                rightReach=Vector3.Lerp(rightReach,new Vector3(.072f,.243f,.125f),snapped)
                    +new Vector3(-.052f,.067f,-.089f)*rest+new Vector3(-.056f,.034f,-.033f)*impact;
                leftReach+=new Vector3(.032f,.066f,-.018f)*rest+new Vector3(-.07f,-.051f,-.041f)*downed;
                // Arm roots are bones 3 and 9, with side -1 and 1. A larger reach narrows the
                // right arm's flare and adds roll.
                PoseArm(3,-1,leftReach,.76f,27+16*reachAmount,collapse);PoseArm(9,1,rightReach,.94f-.41f*reachAmount,7+43*reachAmount-18*command,collapse);
                float fingers=kingCurl.Evaluate(Mathf.Max(0,strike));
                // Both hands curl more with drive and open as collapse rises. The right hand also
                // opens on snapped.
                body.Fingers(0,.66f+.21f*drive-.46f*collapse,.09f,0);body.Fingers(1,.79f+.21f*fingers-.56f*collapse-.54f*snapped,.05f,0);
                Rotate(15,-4+2*tail+8*drive-13*reachAmount-14*reachGate+4*impact+20*collapse-19*rest-13f*landing,-.36f*up+6*gateTail-14*turnAccent,2*breath);
                Rotate(16,3*Mathf.Sin(2.02f*t-.5f)-5*command-9*reachGate-3*snapped,-6*drive+9*command,-4*breath);
                for(int side=0;side<2;side++){
                    float wave=side==0?-1:1;
                    body.Set(side==0?"Mantle.L":"Mantle.R",5*Mathf.Sin(1.85f*t+wave)-10*reachGate-12*command-12*landing,wave*(6+3*breath),4*gateTailScroll);
                    body.Set(side==0?"Tassets.L":"Tassets.R",wave*12*gateTail-6*reachAmount+11*collapse,wave*3*drive,wave*2*halt);
                }
            }
            else
            {
                // Hand targets are offsets in the figure's local space. Each role blends from a
                // rest target toward drive and reach targets, then adds command.
                Vector3 leftReach,rightReach;
                if(ember){
                    leftReach=new Vector3(-.059f,-.1f,.151f+.063f*gateTailScroll);
                    rightReach=new Vector3(.053f,-.125f,.142f-.061f*gateTailScroll);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(.077f,.042f,.128f),drive);
                    rightReach=Vector3.Lerp(rightReach,new Vector3(-.051f,-.085f,.159f),drive);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(.029f,.012f,.246f),reachAmount);
                    rightReach=Vector3.Lerp(rightReach,new Vector3(.139f,-.041f,.103f),reachAmount);
                    rightReach+=new Vector3(.04f,-.102f,-.081f)*command;
                    leftReach+=new Vector3(-.057f,-.073f,0)*command;
                }else if(frost){
                    leftReach=new Vector3(-.05f,-.097f,.14f+.045f*gateTailScroll);
                    rightReach=new Vector3(.081f,-.085f,.123f-.028f*gateTailScroll);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(-.141f,.123f,.078f),drive);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(.057f,.024f,.224f),reachAmount);
                    leftReach+=new Vector3(.054f,.049f,-.027f)*command;
                    rightReach+=new Vector3(-.026f,.103f,.023f)*drive+new Vector3(.036f,-.029f,-.044f)*reachAmount;
                }else{
                    leftReach=new Vector3(-.083f,-.094f,.138f+.042f*gateTailScroll);
                    rightReach=new Vector3(.084f,-.104f,.131f-.022f*gateTailScroll);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(.065f,-.076f,.111f),drive);
                    leftReach=Vector3.Lerp(leftReach,new Vector3(-.019f,.089f,.235f),reachAmount);
                    leftReach+=new Vector3(-.077f,.032f,0)*command;
                    rightReach+=new Vector3(.028f,.126f,.027f)*drive+new Vector3(.069f,.036f,-.022f)*reachAmount;
                }
                // Shared breath, tail, settle and impact terms are added after the role blends, so
                // every non-King role gets them.
                leftReach+=new Vector3(.009f*breath,.008f*tail-.049f*settle,0)+new Vector3(-.012f,.049f,-.055f)*impact;
                rightReach+=new Vector3(.005f*breath,-.009f*tail,0)+new Vector3(.016f,.015f,-.018f)*impact;
                // Arrival and fall offsets differ by role. Frost's right hand reacts to landing
                // instead.
                if(ember){
                    leftReach+=new Vector3(-.063f,.067f,.026f)*rest+new Vector3(-.027f,-.047f,.038f)*downed;
                    rightReach+=new Vector3(.063f,.072f,.016f)*rest+new Vector3(-.071f,.109f,-.031f)*downed;
                }else if(frost){
                    leftReach+=new Vector3(.078f,.059f,-.036f)*rest+new Vector3(-.056f,.087f,.016f)*downed;
                    rightReach+=new Vector3(.031f,.055f,-.012f)*landing;
                }else{
                    leftReach+=new Vector3(-.044f,.108f,.051f)*rest+new Vector3(.094f,.02f,-.048f)*downed;
                    rightReach+=new Vector3(.029f,.056f,.031f)*(rest+downed);
                }
                // Left arm flare grows with drive, and its roll rises with drive and falls with
                // reach.
                PoseArm(3,-1,leftReach,.82f+.47f*drive,24+23*drive-33*reachAmount,collapse);
                PoseArm(9,1,rightReach,.65f+(ember?.3f*reachAmount:0),ember?20-21*drive:9+4*reachAmount,collapse);
                // Palm and arm directions are built in local space and converted to world space
                // for OpenPalm.
                Vector3 palmNormal=transform.TransformDirection(new Vector3(frost?-.07f:.07f,ember?.065f:.26f,1));
                Vector3 raisedArm=transform.TransformDirection(new Vector3(frost?.4f:-.28f,1,.21f));
                if(ember)
                {
                    Vector3 chestArc=transform.TransformDirection(new Vector3(.21f,1,.12f));
                    Vector3 armArc=transform.TransformDirection(new Vector3(-.09f,.18f,1));
                    // Ember's left palm slerps from a chest arc to the raised pose by reach. Its
                    // weight is scaled by 1-collapse, so hand shaping fades as the figure falls.
                    body.OpenPalm(0,Vector3.Slerp(chestArc,palmNormal,reachAmount),Vector3.Slerp(armArc,raisedArm,reachAmount),
                        (.78f+.155f*reachAmount)*(1-collapse));
                    body.OpenPalm(1,transform.TransformDirection(new Vector3(-.34f,.91f,.23f)),
                        transform.TransformDirection(new Vector3(.24f,.15f,1)),(.76f+.14f*drive)*(1-collapse));
                } else
                    body.OpenPalm(0,palmNormal,raisedArm,.9f*reachAmount*(1-collapse));
                // The third argument spreads or turns the fingers: by command on the left hand, by
                // tail on the right.
                body.Fingers(0,.1f+.31f*drive-.134f*reachAmount+.29f*impact+(ember?.14f*(1-reachAmount):0),.18f+.76f*reachAmount,-2.9f*command);
                body.Fingers(1,.17f+.36f*drive-.1f*reachAmount+(ember?.11f:0),.16f+.56f*reachAmount,1.5f*tail);
                // The staff is rotated first, then moved so its shaft centre lands on the grip.
                // TransformPoint must see the new rotation, so these two steps cannot be swapped.
                if(carriedStaff){
                    // Falls back to palm bone 11 when no right grip is assigned.
                    Vector3 gripPoint=rightGrip?rightGrip.GripCenter:Palm(11);
                    carriedStaff.rotation=transform.rotation*Quaternion.Euler(
                        5+6*gateTailScroll-(frost?21:12)*drive+(frost?23:11)*reachAmount-6*command+31*collapse+(frost?-14:10)*rest,
                        2*breath+21*reachAmount,-6+tail-10*drive+6*command);
                    carriedStaff.position+=gripPoint-carriedStaff.TransformPoint(staffShaftCenter);
                }
                // Same lagged step wave as gateTailScroll with a slightly shorter lag.
                float sway=Mathf.Sin(2*Mathf.PI*(ramp-.114f))*reachGate;
                float rearSwing=Bell(.289f,.491f,.933f,strike);
                // back is -1 for left cloth and 1 for right, mirroring each side's roll.
                for(int i=0;i<2;i++){
                    float back=i==0?-1:1;
                    body.Set(i==0?"Cuff.L":"Cuff.R",2*breath-8*command-3*gateTailScroll,3*tail,back*(3+11*reachAmount));
                    body.Set(i==0?"Apron.L":"Apron.R",-2.5f-back*12*gateTail-4*drive-66*collapse,back*3*reachAmount,back*(2+3*reachGate));
                    body.Set(i==0?"Apron.L hem":"Apron.R hem",-4*rearSwing-16*collapse-back*6.5f*sway+1.6f*tail,3*halt-9*turnAccent,back*2*command);
                    body.Set(i==0?"Train.L":"Train.R",1.6f+46*collapse+16*reachGate+back*6*gateTailScroll+9*rearSwing-6f*impact+11*rest,back*3*reachAmount,back*2*reachGate);
                    body.Set(i==0?"Train.L hem":"Train.R hem",2.6f*Mathf.Sin(2*t+back)+8*reachGate+5*command+27*collapse,back*3.5f*rearSwing,3.1f*breath);
                }
                body.Set("Nape",2.4f*tail+12*reachGate+13*rearSwing-8f*impact+9*rest-8*landing,-.24f*up-14*turnAccent,2.1f*breath);
                body.Set("Locks",3.4f*breath+6*command+4*reachGate,-6*settle,2.8f*tail);
                // Only the Sage role has beard bones posed.
                if(sage){body.Set("Beard root",-3*reachAmount+3*impact,.24f*up,breath);body.Set("Beard",2*tail-6*command+5*reachGate,4*breath,3*halt);body.Set("Beard tip",3*breath-3*rearSwing+5*settle,3.1f*tail,-4.4f*gateTail);}
            }
            // Runs after every bone above is set.
            body.ResolveTwist();
        }
        /// <summary>
        /// Parameters arrive renamed from LivePose: load is drive, pass is command, and down is
        /// collapse. hurt is the unclamped recoil.
        /// </summary>
        void Marshal(float t,float step,float swing,float hurt,float arrival,float fall,float tail,float breath,float load,float reachAmount,float pass,float settle,float down)
        {
            // Must run first, because everything after adds to or multiplies its result.
            WardenPose(t,step,swing,hurt,arrival,fall);
            // sway runs two full cycles per step, one for each pair of the four legs.
            float a=Mathf.SmoothStep(0,1,step),reachGate=Ramp(0,.15f,a)*(1-Ramp(.84f,1,a)),sway=Mathf.Sin(a*4*Mathf.PI),landing=Bell(0,Touchdown+.13f,1,arrival);
            // command here is the curve field, not LivePose's local. signal adds .71 while arrival
            // is still below 1. pointing is 1 only while charging.
            float signal=command.Evaluate(Mathf.Max(0,StrikePhase))+.71f*(1-arrival),brace=blow.x*hurt,pointing=Charging?1:0;
            float passing=Bell(.15f,.34f,.54f,a)+Bell(.59f,.79f,.97f,a);
            // fall is squared, so the lift is slight early in the fall and strong near its end.
            bones[0].localPosition+=new Vector3(0,-.004f*load-.019f*reachAmount-.017f*passing+.109f*fall*fall-.016f*landing
                -.013f*Mathf.Abs(turnAccent)-CornerLoad*(.024f*Bell(.025f,.155f,.277f,step)+.028f*Bell(.21f,.307f,.42f,step))
                -(extraReach>0?.045f*(Bell(.395f,.488f,.582f,StrikePhase)+Bell(.648f,.774f,.88f,StrikePhase)):0),
                .021f*reachAmount-.015f*load);
            bones[1].localRotation*=Quaternion.Euler(2.1f*reachAmount-1.8f*load+1.6f*sway*pointing,2.2f*breath,1.5f*pass);
            // Steps all four legs with the eased phase.
            for(int i=0;i<4;i++)MountStep(i,a,0);
            bones[2].localRotation*=Quaternion.Euler(5*reachAmount-6*load-7*pass-10*fall*fall,4*breath-4*pass+8*brace+8*turnAccent,3*sway-5*hurt-4*brace);
            bones[3].localRotation*=Quaternion.Euler(7*load-13*reachAmount+5*settle-6*fall*fall+9*landing,2.9f*breath+7*pass+7*turnAccent,-2*tail);
            bones[4].localRotation*=Quaternion.Euler(7*sway-7*reachAmount,-11*pointing,5*breath);
            bones[20].localRotation*=Quaternion.Euler(-14*load+8*pass-8*pointing-18*down,4*breath,3.6f*tail);
            bones[21].localRotation*=Quaternion.Euler(-11*load+10*pass-10*pointing-9*down,4.8f*breath,4*sway+5*pass);
            bones[22].localRotation*=Quaternion.Euler(-14*signal-9*pass-6*down,6*tail,-7*settle);
            body.Set("Trunk curl",-9-7*breath-19*signal-13*pass-12*down+17*landing,7.7f*breath-7*brace-12*turnAccent,4*sway);
            body.Set("Trunk lip",-7-8*tail-14*pass,-6*breath,6*sway);
            body.Set("Tail brush",-4*tail-11*reachGate,-3*breath,12*Mathf.Sin(2.7f*t-.6f));
            for(int i=0;i<2;i++){
                float side=i==0?-1:1,flop=Mathf.Sin(t*1.97f+i*.6f)+.44f*Mathf.Sin(t*4.7f);
                body.Ear(i,3*breath,side*(7*flop+11*reachAmount-19*pass+8*reachGate+13*landing));
                body.Set(i==0?"Standard.L":"Standard.R",8*reachGate+6*pass+4*sway,2*side*breath,side*3.6f*reachGate);
                body.Set(i==0?"Tassels.L":"Tassels.R",4*tail+11*reachGate+7*pass,2*breath-13*turnAccent,3*sway);
            }
            // Each leg's toe roll is offset by 2.94 radians of phase and only rolls while its sine
            // is positive.
            for(int i=0;i<4;i++)body.RollToe(i,-9*reachGate*Mathf.Max(0,Mathf.Sin(a*4*Mathf.PI+i*2.94f)));
            // Without a captain the rider pose is skipped.
            if(captain==null)return;
            Ride(t,sway*reachGate,reachGate,tail,breath,load,reachAmount,pass,signal,hurt,down,landing);
        }
        /// <summary>
        /// Two-bone solve placing the hand at reach, an offset in figure space from the upper arm's
        /// position. flare sets the elbow's sideways lean, roll twists the hand, and down blends
        /// toward a slumped pose.
        /// </summary>
        void PoseArm(int arm,float side,Vector3 reach,float flare,float roll,float down)
        {
            Transform up=bones[arm],lower=bones[arm+1],hand=bones[arm+2];
            // All three bones are first set through Rotate with zero angles, so the solve starts
            // from that pose rather than from last frame's result.
            Rotate(arm,0,0,0);Rotate(arm+1,0,0,0);Rotate(arm+2,0,0,0);
            // The distance is clamped so a triangle always exists. With segments .3 and .25 it
            // stays between .055 and .547, so a reach of .7 becomes .547. x is the elbow's
            // distance along aim by the law of cosines: for d = .4, (.09 - .0625 + .16)/.8 ≈ .234.
            Vector3 u=lower.position-up.position,f=hand.position-lower.position,ta=transform.TransformVector(reach),
                aim=ta.normalized;float tLen=Mathf.Clamp(ta.magnitude,Mathf.Abs(u.magnitude-f.magnitude)+.005f,u.magnitude+f.magnitude-.003f),
                x=(u.sqrMagnitude-f.sqrMagnitude+tLen*tLen)/(2*tLen);
            // The pole points down, out by side*flare and slightly back, with its component along
            // aim removed. Continuing the example, the elbow sits √(.09 - .234²) ≈ .187 off the
            // aim line, and Max(0) guards against rounding.
            Vector3 pole=Vector3.ProjectOnPlane(transform.TransformDirection(new Vector3(side*flare,-1,-.26f)),aim).normalized,
                elbow=aim*x+pole*Mathf.Sqrt(Mathf.Max(0,u.sqrMagnitude-x*x));
            // The upper arm turns first. The forearm is then measured from its moved position, so
            // the order matters.
            up.rotation=Quaternion.FromToRotation(u,elbow)*up.rotation;
            lower.rotation=Quaternion.FromToRotation(hand.position-lower.position,aim*tLen-elbow)*lower.rotation;
            // Rolls the hand about the forearm, mirrored by side.
            hand.rotation=Quaternion.AngleAxis(side*roll,(hand.position-lower.position).normalized)*hand.rotation;
            // As down rises, local rotations blend toward a fixed slumped pose that replaces the
            // solve at full weight.
            float kneel=Ramp(.02f,.72f,down);
            up.localRotation=Quaternion.Slerp(up.localRotation,Quaternion.Euler(8,0,side*16),kneel);
            lower.localRotation=Quaternion.Slerp(lower.localRotation,Quaternion.Euler(-16,0,0),kneel);
            hand.localRotation=Quaternion.Slerp(hand.localRotation,Quaternion.identity,kneel);
        }
    }
}
