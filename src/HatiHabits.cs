/*
 * Plays idle habits on the companion, namely a moon howl, sniffing and listening, when the dog and
 * its owner are calm, and shares spoken lines through the dog's ZDO. Each LateUpdate every client
 * observes the line stamp, but only the ZDO owner evaluates calm and busy and ticks DogHabitTimer.
 * When a habit starts it records the current facing, plays a sound and writes a line through Say;
 * while it runs it steers the look direction every frame. ObserveLine shows a new line only on the
 * owning player's client, subject to the speech preference. Howl and growl sounds are found by
 * searching scene prefab names.
 */
using System.Reflection;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiHabits : MonoBehaviour
    {
        const string LineKey="aifriend.dog.habitLine";
        const string LineStampKey="aifriend.dog.habitLineAt";
        const string EventKey="aifriend.dog.habitIsEvent";
        CompanionDog dog;
        Character wolf;
        MonsterAI ai;
        ZNetView view;
        /// <summary>
        /// Limits the owner search and calm evaluation to once every 0.5 s; calm keeps its value in
        /// between.
        /// </summary>
        float nextCheck;
        bool calm;
        /// <summary>
        /// Remembered mode and stored points; a change to any of them cancels the running habit.
        /// </summary>
        DogMode lastMode;
        Vector3 lastStay, lastHome, lastKennel, skyDirection;
        EffectList howlSound;
        EffectList growlSound;
        /// <summary>
        /// Growl prefabs are scanned once per component, while the howl search runs again whenever
        /// the ZNetScene instance changes.
        /// </summary>
        bool growlInspected;
        ZNetScene inspectedScene;
        bool fallbackReported;
        readonly DogHabitTimer timer=new DogHabitTimer();
        DogHabit habit;
        Vector3 startForward;
        float habitStartedAt;
        /// <summary>
        /// The first observation only adopts the existing stamp, so a line already stored when the
        /// dog loads is not replayed.
        /// </summary>
        long lastLineStamp;
        bool observedLines;

        void Awake()
        {
            dog=GetComponent<CompanionDog>();
            wolf=GetComponent<Character>();
            ai=GetComponent<MonsterAI>();
            view=GetComponent<ZNetView>();
        }

        void LateUpdate()
        {
            if(dog==null||wolf==null||ai==null||view==null||!view.IsValid()) return;
            ZDO zdo=dog.GetZdo();
            if(zdo==null) return;
            // Runs before the ownership check so that non-owner clients also pick up new lines.
            ObserveLine(zdo);
            if(!view.IsOwner()) return;

            EnvMan environment=EnvMan.instance;
            bool night=environment!=null&&EnvMan.IsNight();
            bool busy=zdo.GetBool("aifriend.dog.waitOutside",false)||dog.LifeState!=DogLifeState.Alive||wolf.IsDead()||
                dog.IsAboard||ai.HaveRider()||wolf.IsSwimming()||wolf.InWater()||wolf.InAttack()||
                ai.HaveTarget()||wolf.GetHealthPercentage()<0.30f||zdo.GetInt("aifriend.dog.restPose",0)==(int)DogRestPose.Sleeping||
                HatiPreferences.Value(zdo,"aifriend.dog.speech",0)!=0||wolf.GetMoveDir().sqrMagnitude>0.01f||
                wolf.GetVelocity().sqrMagnitude>0.12f;

            Vector3 stay=zdo.GetVec3("aifriend.dog.stayPoint",Vector3.zero);
            Vector3 home=zdo.GetVec3("aifriend.dog.home",Vector3.zero);
            Vector3 kennel=zdo.GetVec3("aifriend.dog.kennel",Vector3.zero);
            // Any change to the mode or to the stay, home or kennel points stops the current
            // habit.
            if(lastMode!=dog.Mode||lastStay!=stay||lastHome!=home||lastKennel!=kennel){timer.Cancel(Time.time);lastMode=dog.Mode;lastStay=stay;lastHome=home;lastKennel=kennel;}
            if(Time.time>=nextCheck)
            {
                nextCheck=Time.time+0.5f;
                Player owner=null;
                foreach(Player candidate in Player.GetAllPlayers())
                    if(candidate.GetPlayerID()==dog.OwnerId){owner=candidate;break;}
                // Calm also requires the owner within 20 m and not crouching, no enemy within 20
                // m, and more than 15 s since the wolf's last attack.
                calm=!busy&&owner!=null&&!owner.IsDead()&&!owner.IsTeleporting()&&!owner.InCutscene()&&
                    !owner.IsCrouching()&&!Character.InInterior(transform.position)&&
                    Vector3.Distance(owner.transform.position,transform.position)<=20f&&
                    !BaseAI.HaveEnemyInRange(wolf,transform.position,20f)&&wolf.GetTimeSinceLastAttack()>15f;
            }

            // calm can be up to 0.5 s old, so the current busy value is checked again here.
            habit=timer.Tick(Time.time,calm&&!busy,night,Random.value);
            if(habit==DogHabit.None) return;
            if(timer.Started)
            {
                startForward=transform.forward;
                habitStartedAt=Time.time;
                if(habit==DogHabit.MoonHowl)
                {
                    // Looks opposite to the directional light's direction. Without a light it
                    // looks up and forward.
                    skyDirection=environment!=null&&environment.m_dirLight!=null?
                        -environment.GetSunDirection():(transform.forward+Vector3.up).normalized;
                    PlayHowl();
                    Say(Random.value<0.5f?"Луна опять убегает. Ладно, сегодня пусть живёт.":"Ау-у… Не пугайся. Это я с небом разговариваю.",false);
                }
                else if(habit==DogHabit.Sniff) Say("Здесь столько следов. Нос знает больше карты.",false);
                else Say("Тихо… Слышу лес. Пока ничего страшного.",false);
            }
            // Listen looks 30° to one side for the first 1.5 s and then to the other. Sniff looks
            // forward and down.
            if(habit==DogHabit.MoonHowl) wolf.SetLookDir(skyDirection,0.2f);
            else if(habit==DogHabit.Listen) wolf.SetLookDir(Quaternion.AngleAxis(Time.time-habitStartedAt<1.5f?-30f:30f,Vector3.up)*startForward,0.2f);
            else wolf.SetLookDir((startForward-Vector3.up*0.35f).normalized,0.2f);
        }

        /// <summary>
        /// Only the ZDO owner writes lines; other clients receive them through ObserveLine.
        /// </summary>
        internal void Say(string line,bool eventLine=false)
        {
            ZDO zdo=dog.GetZdo();
            if(zdo==null||view==null||!view.IsOwner()||ZNet.instance==null) return;
            // Sets the baseline before writing, otherwise the call after the write would only
            // adopt the new stamp and this line would never show.
            if(!observedLines) ObserveLine(zdo);
            long now=(long)(ZNet.instance.GetTimeSeconds()*1000d);
            zdo.Set(LineKey,line);
            zdo.Set(EventKey,eventLine);
            // The stamp always increases: with a stored 5000 and now 5000, it becomes 5001.
            zdo.Set(LineStampKey,System.Math.Max(now,zdo.GetLong(LineStampKey,0L)+1L));
            ObserveLine(zdo);
        }

        /// <summary>
        /// The local player must be the owner. A speech preference of 2 silences every line, and
        /// any other non-zero value lets through event lines only.
        /// </summary>
        void ObserveLine(ZDO zdo)
        {
            long stamp=zdo.GetLong(LineStampKey,0L);
            if(!observedLines)
            {
                observedLines=true;
                lastLineStamp=stamp;
                return;
            }
            if(stamp==lastLineStamp||stamp<=0L) return;
            long oldStamp=lastLineStamp;
            lastLineStamp=stamp;

            Player localPlayer=Player.m_localPlayer;
            if(dog.LifeState!=DogLifeState.Alive||wolf.IsDead()||ZNet.instance==null||localPlayer==null||
                localPlayer.InInterior()||localPlayer.GetPlayerID()!=dog.OwnerId||Plugin.Instance==null||
                HatiPreferences.Value(zdo,"aifriend.dog.speech",0)==2||
                (!zdo.GetBool(EventKey,false)&&HatiPreferences.Value(zdo,"aifriend.dog.speech",0)!=0)) return;
            long now=(long)(ZNet.instance.GetTimeSeconds()*1000d);
            // DogHabitTimer.FreshEvent decides from the new stamp, the current time and the
            // previous stamp whether the line is still shown.
            if(!DogHabitTimer.FreshEvent(stamp,now,oldStamp)) return;
            string line=zdo.GetString(LineKey,"");
            if(!string.IsNullOrEmpty(line)) Plugin.Instance.DogSay(dog,line);
        }

        /// <summary>
        /// Uses the first prefab whose lower-cased name contains wolf, howl and sfx. Without one it
        /// plays the AI's idle sound and logs the fallback once.
        /// </summary>
        void PlayHowl()
        {
            ZNetScene scene=ZNetScene.instance;
            if(scene!=null&&scene!=inspectedScene)
            {
                inspectedScene=scene;
                foreach(GameObject prefab in scene.m_prefabs)
                {
                    if(prefab==null) continue;
                    string name=prefab.name.ToLowerInvariant();
                    if(!name.Contains("wolf")||!name.Contains("howl")||!name.Contains("sfx")) continue;
                    howlSound=new EffectList
                    {
                        m_effectPrefabs=new[]
                        {
                            new EffectList.EffectData{m_prefab=prefab,m_enabled=true}
                        }
                    };
                    break;
                }
            }
            if(howlSound!=null) howlSound.Create(HatiHeadPoint.Get(wolf),Quaternion.identity); else
            {
                if(ai.m_idleSound!=null&&ai.m_idleSound.HasEffects()) ai.m_idleSound.Create(HatiHeadPoint.Get(wolf),Quaternion.identity);
                if(!fallbackReported&&Plugin.Instance!=null)
                {
                    fallbackReported=true;
                    Plugin.Instance.LogWarning("Hati howl sound prefab not found; using native wolf idle sound and a short sky remark.");
                }
            }
        }

        /// <summary>
        /// Owner-only and silenced by speech preference 2. If no wolf growl sfx prefab exists,
        /// nothing plays.
        /// </summary>
        internal void Growl()
        {
            ZDO zdo=dog==null?null:dog.GetZdo();
            if(view==null||!view.IsOwner()||zdo==null||HatiPreferences.Value(zdo,"aifriend.dog.speech",0)==2) return;
            if(!growlInspected&&ZNetScene.instance!=null)
            {
                growlInspected=true;
                foreach(GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if(prefab==null) continue;
                    string name=prefab.name.ToLowerInvariant();
                    if(!name.Contains("wolf")||!name.Contains("growl")||!name.Contains("sfx")) continue;
                    growlSound=new EffectList
                    {
                        m_effectPrefabs=new[]
                        {
                            new EffectList.EffectData{m_prefab=prefab,m_enabled=true}
                        }
                    };
                    break;
                }
            }
            if(growlSound!=null) growlSound.Create(HatiHeadPoint.Get(wolf),Quaternion.identity);
        }

        /// <summary>
        /// Cancelling on disable keeps a habit from resuming partway through.
        /// </summary>
        void OnDisable(){timer.Cancel(Time.time);habit=DogHabit.None;}
    }

    /// <summary>
    /// Reads Character.m_head by reflection. It falls back to one unit above the character's
    /// origin, or zero for a null character.
    /// </summary>
    static class HatiHeadPoint
    {
        static readonly FieldInfo Head=typeof(Character).GetField("m_head",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);

        internal static Vector3 Get(Character character)
        {
            if(character==null) return Vector3.zero;
            Transform head=Head==null?null:Head.GetValue(character) as Transform;
            return head!=null?head.position:character.transform.position+Vector3.up;
        }
    }
}
