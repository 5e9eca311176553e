/*
 * Shields owned wolves from damage dealt by their owner, the owner's verified party, or any owned
 * wolf, and also watches damage dealt to wolves and zombies. TargetMethods picks every EntityAlive
 * DamageEntity overload, and the prefix and postfix both attach to it. The prefix resolves an
 * attacker id from the damage source through reflection. It then either sets the result to zero
 * and skips the original method, or lets the damage through; the owner's ranged hits always pass.
 * After real damage, the postfix passes wolf bites on zombies and hits on wolves to other
 * handlers. The static log sets and throttle map are never cleared, so each key logs once, or at a
 * fixed rate, per session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch] public static class WolfPetOwnerFriendlyFirePatch {
 /// <summary>
 /// Keys already logged, so each block or unmatched message prints once per key.
 /// </summary>
 static readonly HashSet<string> Logged = new HashSet<string>();
 /// <summary>
 /// Names are tried in this order as a field, then a property, then a parameterless method.
 /// </summary>
 static readonly string[] SourceIdMembers={"ownerEntityId","CreatorEntityId","creatorEntityId","creatorEntityID","AttackerEntityId","attackerEntityId","SourceEntityId","sourceEntityId","GetCreatorEntityId","getCreatorEntityId","GetAttackerEntityId","GetSourceEntityId","GetEntityId","getEntityId","EntityId","entityId","ownerEntity","Owner","owner","Attacker","attacker","Source","source"};
 static readonly HashSet<int> UnknownSourceLogged=new HashSet<int>();
 /// <summary>
 /// Maps a key to the Time.time it was last stamped, for rate limiting.
 /// </summary>
 static readonly Dictionary<string,float> NextDamageLog=new Dictionary<string,float>();
 /// <summary>
 /// Returns the entityId when the member holds an Entity, or the int, short or uint value itself.
 /// Any other value, a missing member or an exception gives -1. A uint is cast unchecked, so
 /// 4294967295 becomes -1 and callers treat it as not found.
 /// </summary>
 static int MemberActorId(object obj,string name) {
  if(obj==null)return-1; try {
   Type t=obj.GetType(); BindingFlags f=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
   object val=null; FieldInfo fi=t.GetField(name,f); if(fi!=null) val=fi.GetValue(obj);
   if(val==null){PropertyInfo pi=t.GetProperty(name,f); if(pi!=null&&pi.GetIndexParameters().Length==0)val=pi.GetValue(obj,null);}
   if(val==null){MethodInfo mi=t.GetMethod(name,f,null,Type.EmptyTypes,null); if(mi!=null&&mi.ReturnType!=typeof(void))val=mi.Invoke(obj,null);}
   if(val is Entity)return((Entity)val).entityId;
   if(val is int)return(int)val; if(val is short)return(short)val; if(val is uint)return unchecked((int)(uint)val);
  } catch {} return -1; }
 /// <summary>
 /// The first id that resolves to a player or EntityWolfPetK23G1C is returned at once. For any
 /// other entity, its owner-like members are checked, so a thing credited to a player or wolf
 /// returns that owner. If nothing resolves, or there is no world, the first non-negative id found
 /// is returned; if none was found, the result is -1.
 /// </summary>
 public static int ReadAttackerId(DamageSource damage){if(damage==null)return-1;World w=GameManager.Instance==null?null:GameManager.Instance.World;int first=-1; foreach(string name in SourceIdMembers){int id=MemberActorId(damage,name);if(id>=0){if(first<0)first=id; if(w!=null){Entity actor=w.GetEntity(id); if(actor is EntityPlayer||actor is EntityWolfPetK23G1C)return id; if(actor!=null){string[] links={"ownerEntityId","CreatorEntityId","creatorEntityId","attackerEntityId","Owner","owner","getOwner","GetOwner"};for(int i=0;i<links.Length;i++){string link=links[i];int owner=MemberActorId(actor,link);if(owner>=0){Entity e=w.GetEntity(owner);if(e is EntityPlayer||e is EntityWolfPetK23G1C)return owner;}}}}}} return first; }
 /// <summary>
 /// Logs once per wolf id, listing up to 28 fields whose names contain entity, owner, creator or
 /// attack, each with its type.
 /// </summary>
 public static void AuditUnknownSource(EntityWolfPetK23G1C wolf,DamageSource damage){ if(wolf==null||damage==null||!UnknownSourceLogged.Add(wolf.entityId))return;
  List<string> members=new List<string>(); try {Type t=damage.GetType(); foreach(FieldInfo fi in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)){ if(members.Count>=28)break; string n=fi.Name; if(n.IndexOf("entity",StringComparison.OrdinalIgnoreCase)>=0||n.IndexOf("owner",StringComparison.OrdinalIgnoreCase)>=0||n.IndexOf("creator",StringComparison.OrdinalIgnoreCase)>=0||n.IndexOf("attack",StringComparison.OrdinalIgnoreCase)>=0)members.Add(n+":"+fi.FieldType.Name); } Debug.LogWarning("[WolfPet K16k6] FF_SOURCE_UNKNOWN wolf="+wolf.entityId+" sourceType="+t.FullName+" members="+string.Join(",",members.ToArray()));}catch{}
 }
 /// <summary>
 /// Only runs for damage above zero on local entities. The spawn health guard is told about every
 /// such hit on a wolf. The attacker is then looked up by scanning the world's Entities list
 /// through reflection, and wolfAttacker is set only when that attacker is an EntityWolfPetK23G1C.
 /// Exceptions are logged at most once per 30 seconds for each exception type.
 /// </summary>
 [HarmonyPostfix]public static void DamageAuditPostfix(EntityAlive __instance,DamageSource _damageSource,int __result){if(__instance==null||__result<=0||__instance.isEntityRemote)return;EntityWolfPetK23G1C observedWolf=__instance as EntityWolfPetK23G1C;if(observedWolf!=null)WolfPetSpawnHealthGuard.NotifyGenuineDamage(observedWolf.entityId);bool victimWolf=__instance is EntityWolfPetK23G1C;bool victimZombie=__instance is EntityZombie;if(!victimWolf&&!victimZombie)return;try{int attackerId=ReadAttackerId(_damageSource);bool attackerIsWolf=false;EntityWolfPetK23G1C wolfAttacker=null;World world=GameManager.Instance==null?null:GameManager.Instance.World;if(world!=null){var entitiesField=world.GetType().GetField("Entities",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);var entitiesProperty=entitiesField==null?world.GetType().GetProperty("Entities",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance):null;object entities=entitiesField!=null?entitiesField.GetValue(world):entitiesProperty!=null?entitiesProperty.GetValue(world,null):null;var listField=entities==null?null:entities.GetType().GetField("list",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);var listProp=entities==null||listField!=null?null:entities.GetType().GetProperty("list",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);object list=listField!=null?listField.GetValue(entities):listProp!=null?listProp.GetValue(entities,null):null;var rows=list as System.Collections.IEnumerable;if(rows!=null)foreach(object row in rows){Entity ent=row as Entity;if(ent==null||ent.entityId!=attackerId)continue;wolfAttacker=ent as EntityWolfPetK23G1C;attackerIsWolf=wolfAttacker!=null;break;}}
    // A zombie hit by a wolf goes to the retaliation handler together with the damage dealt.
    if(victimZombie&&wolfAttacker!=null)WolfPetZombieRetaliation.OnWolfBite(__instance as EntityZombie,wolfAttacker,__result);
    if(victimWolf&&attackerId>=0)WolfPetFamily.OnPupDamaged(observedWolf,attackerId,__result);
    // Only wolf victims, zombies hit by a wolf, and hits with no resolved attacker continue past
    // here.
    if(!victimWolf&&!attackerIsWolf&&attackerId>=0)return;
    // Repeats of the same victim:attacker key within 0.6 seconds return before the timestamp is
    // renewed.
    string key=__instance.entityId+":"+attackerId; float at; if(NextDamageLog.TryGetValue(key,out at)&&Time.time-at<0.6f)return; NextDamageLog[key]=Time.time;
   }catch(Exception ex){string fail="exception:"+ex.GetType().Name;float at;if(!NextDamageLog.TryGetValue(fail,out at)||Time.time-at>30f){NextDamageLog[fail]=Time.time;Debug.LogWarning("[WolfPet K2.5R6] DAMAGE_SOURCE_AUDIT_ERROR "+ex.GetType().Name+" "+ex.Message);}}
 }

 [HarmonyTargetMethods] public static IEnumerable<MethodBase> TargetMethods() {
  MethodInfo[] methods=typeof(EntityAlive).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
  // Matches every overload named DamageEntity that returns int and takes at least two parameters,
  // the first being a DamageSource.
  for(int i=0;i<methods.Length;i++){ MethodInfo m=methods[i]; if(m.Name!="DamageEntity"||m.ReturnType!=typeof(int)) continue; ParameterInfo[] ps=m.GetParameters(); if(ps.Length<2||ps[0].ParameterType!=typeof(DamageSource))continue; yield return m; }
 }
 /// <summary>
 /// Returning false skips the original DamageEntity and reports __result as the damage dealt. Only
 /// local wolves with a non-empty owner key are guarded.
 /// </summary>
 [HarmonyPrefix] public static bool Prefix(EntityAlive __instance,DamageSource _damageSource,ref int __result) {
  EntityWolfPetK23G1C victim=__instance as EntityWolfPetK23G1C; if(victim==null||victim.isEntityRemote||string.IsNullOrEmpty(victim.WolfPetOwnerKey)) return true;
  // If no attacker can be resolved, the source is audited once for that wolf and the damage goes
  // through.
  try { int attackerId=ReadAttackerId(_damageSource); if(attackerId<0){AuditUnknownSource(victim,_damageSource);return true;} World w=GameManager.Instance==null?null:GameManager.Instance.World; if(w==null)return true;
   Entity attackEntity=w.GetEntity(attackerId); EntityWolfPetK23G1C wolfAttacker=attackEntity as EntityWolfPetK23G1C;
   // A hit from any owned wolf is blocked, whoever owns it.
   if(wolfAttacker!=null&&!string.IsNullOrEmpty(wolfAttacker.WolfPetOwnerKey)){__result=0;string wolfKey="wolf-wolf:"+victim.entityId+":"+attackerId;if(Logged.Add(wolfKey))Debug.Log("[WolfPet K16k6] PACK_FRIENDLY_FIRE_BLOCKED victim="+victim.entityId+" attacker="+attackerId);return false;}
   if(w.Players==null)return true;
   // Party protection needs another listed player whose key matches the wolf's owner key and who
   // is verified to be in the attacker's party. An owner's ranged hit is audited and allowed. The
   // owner's other hits, and every party hit, are blocked.
   foreach(EntityPlayer player in w.Players.list){ if(player==null||player.entityId!=attackerId)continue; string key=WolfPetK23G1C.PlayerKey(player); if(string.IsNullOrEmpty(key))return true; bool sameOwner=key==victim.WolfPetOwnerKey; bool sameParty=false; if(!sameOwner){foreach(EntityPlayer ap in w.Players.list){if(ap==null||ap.entityId==player.entityId||WolfPetK23G1C.PlayerKey(ap)!=victim.WolfPetOwnerKey)continue;sameParty=WolfPetMpFoundation.VerifiedSameParty(ap,player);if(sameParty)break;}} if(!sameOwner&&!sameParty)return true; string weapon; if(sameOwner&&WolfPetFirearmBond.IsRangedHit(_damageSource,player,out weapon)){WolfPetFirearmBond.AuditAllowed(victim,attackerId,weapon);return true;}__result=0;string fkey=victim.entityId+":"+attackerId;if(Logged.Add(fkey))Debug.Log("[WolfPet K16k6] "+(sameOwner?"OWNER":"PARTY")+"_FF_BLOCKED wolf="+victim.entityId+" attacker="+attackerId);return false; }
   // The attacker resolved, but it is neither an owned wolf nor a listed player, for example an
   // unowned wolf. This is logged once per wolf, and the damage proceeds.
   if(Logged.Add("unmatched:"+victim.entityId))Debug.LogWarning("[WolfPet K16k6] FF_SOURCE_UNMATCHED wolf="+victim.entityId+" resolvedId="+attackerId+" entity="+(w.GetEntity(attackerId)==null?"null":w.GetEntity(attackerId).GetType().Name));
  } catch(Exception ex){ if(Logged.Add("exception:"+ex.GetType().Name))Debug.LogWarning("[WolfPet K2.3H2] FF lookup failed safely: "+ex.GetType().Name+" "+ex.Message); }
  // Damage is allowed by default, including after a caught exception.
  return true;
 }
}
